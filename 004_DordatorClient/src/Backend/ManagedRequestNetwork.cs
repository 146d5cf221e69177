using System.Net.Http;
using System.Text.Json;
using Dordator.Client.Runtime;

namespace Dordator.Client.Backend;

internal sealed record ManagedHttpReply(byte[] Data, int Status, string? MediaType, Action? ConfirmRoute,
    DateTimeOffset? RetryAt = null);

internal sealed class ManagedRequestNetwork {
    readonly Func<(int? Revision, RequestRouteMemory Memory)> currentNetwork;
    readonly Func<SubscriptionRoute, HttpClient> newClient;
    public ManagedRequestNetwork(Func<(int? Revision, RequestRouteMemory Memory)> current,
        Func<SubscriptionRoute, HttpClient>? createClient = null) {
        currentNetwork = current;
        newClient = createClient ?? ManagedClient.CreateRouteClient;
    }

    /// <summary>
    /// Returns true for an object carrying an "error" object or "ok": false; non-JSON bodies count
    /// as no business error.
    /// </summary>
    static bool HasBusinessError(byte[] data) {
        try {
            using var document = JsonDocument.Parse(data);
            var response = document.RootElement;
            return response.ValueKind == JsonValueKind.Object &&
                ((response.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object) ||
                 (response.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False));
        } catch (JsonException) {
            return false;
        }
    }
    static BackendException TimedOut() => new(
        BackendErrorKind.Transport, "transport.timeout");
    static BackendException TooLarge() => new(
        BackendErrorKind.Response, "response.too_large");
}
