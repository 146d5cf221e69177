using System.Text.Json;

namespace Dordator.Client.Backend;

/// <summary>
/// Fields keeps the extra backend data as raw JSON.
/// </summary>
public sealed record PanelAccount(string Email, long TransferLimit, DateTimeOffset? ExpiresAt, bool Banned, JsonElement Fields)
{
    /// <summary>The panel client that read the account.</summary>
    internal ManagedClient? Owner { get; init; }
}
