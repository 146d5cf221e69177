using System.Text.Json;

namespace Dordator.Client.Backend;

/// <summary>
/// Fields keeps the extra backend data as raw JSON.
/// </summary>
public sealed record PanelAccount(string Email, long TransferLimit, DateTimeOffset? ExpiresAt, bool Banned, JsonElement Fields)
{
    /// <summary>The panel client that read the account.</summary>
    internal ManagedClient? Owner { get; init; }
    // Read from the reply by the names the account refresh uses for them.
    /// <summary>The account balance in cents (balance).</summary>
    internal long? BalanceCents => Protocol.OptionalInt64(Fields, "balance");
    /// <summary>A message the panel asks the client to show once, and its title.</summary>
    internal string? UserPrompt => Protocol.OptionalString(Fields, "user_prompt");
    internal string? UserPromptTitle => Protocol.OptionalString(Fields, "user_prompt_title");
    internal string? expose => Protocol.OptionalString(Fields, nameof(expose));
    internal string? themeColor => Protocol.OptionalString(Fields, nameof(themeColor));
    internal string? themesJson => Protocol.OptionalString(Fields, nameof(themesJson));
    /// <summary>The account's traffic-record index, which a traffic reset advances.</summary>
    internal long? Traffic => Protocol.OptionalInt64(Fields, "traffic");
}
