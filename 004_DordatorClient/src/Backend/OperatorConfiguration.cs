using System.Text.Json;

namespace Dordator.Client.Backend;

/// <summary>
/// The operator's facts that the account refresh reads with the account (ClientController.AccountRuntime),
/// taken from the panel's client configuration (/guest/comm/config) by the names the refresh uses.
/// </summary>
public sealed record OperatorConfiguration(OperatorPage Page, OperatorText Defaults, OperatorText Filter,
    IReadOnlyList<string> CanceledVerificationHelpers)
{
    internal static OperatorConfiguration Read(JsonElement configuration) => new(
        new OperatorPage(Protocol.OptionalString(configuration, "score"),
            Protocol.OptionalString(configuration, "subscription_size"),
            Protocol.OptionalString(configuration, "configuration_notice"),
            Strings(configuration, "reachable_helpers")),
        new OperatorText(Protocol.OptionalString(configuration, "defaults")),
        new OperatorText(Protocol.OptionalString(configuration, "filter")),
        Strings(configuration, "canceled_verification_helpers") ?? []);

    private static IReadOnlyList<string>? Strings(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement list) && list.ValueKind == JsonValueKind.Array
            ? [.. list.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!)]
            : null;
}

/// <summary>The operator page shown beside the account: its score, subscription size, notice and reachable helper sites.</summary>
public sealed record OperatorPage(string? Score, string? SubscriptionSize, string? ConfigurationNotice, IReadOnlyList<string>? ReachableHelpers);

/// <summary>An operator text that may be absent.</summary>
public sealed record OperatorText(string? Text);
