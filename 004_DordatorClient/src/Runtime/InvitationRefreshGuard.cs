using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// Decides whether an invitation list read for the commission page may be shown: it belongs to
/// the session it was read for (the CSRF token held for it is the one the client holds now); a
/// record without a code is a malformed reply.
/// </summary>
internal static class InvitationRefreshGuard
{
    internal sealed record Decision(bool ContextReplaced, IReadOnlyList<CommissionCodeItem>? Codes);

    /// <summary>
    /// A changed token means the session was replaced during the read. Codes is the list to show;
    /// null when the page showed no codes before (<paramref name="previous"/> is null), so the
    /// caller builds the list itself.
    /// </summary>
    internal static Decision Decide(IReadOnlyList<string>? previous, string? sessionToken, IReadOnlyList<JsonElement> records, string? currentToken)
    {
        if (!string.Equals(sessionToken, currentToken, StringComparison.Ordinal)) return new(true, null);
        if (previous is null) return new(false, null);
        return new(false, records.Select(record => new CommissionCodeItem(Protocol.RequiredString(record, "code"), record.Clone())).ToList());
    }
}
