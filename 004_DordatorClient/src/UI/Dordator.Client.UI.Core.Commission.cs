/*
 * Immutable record reporting a commission mutation's kind, outcome, refresh flag and message.
 */
using System.Net.Http;
using System.Text.Json;

namespace Dordator.Client.UI;
public sealed record CommissionMutationResult(
    CommissionMutationKind Kind,
    CommissionMutationOutcome Outcome,
    bool NeedsRefresh,
    string Message
)
{
    /// <summary>
    /// Prints only Kind and Outcome; NeedsRefresh and Message are left out.
    /// </summary>
    public override string ToString() => $"Commission mutation: {Kind}/{Outcome}";
}
