/*
 * Sends managed HTTP requests under a timeout and a byte limit, optionally across alternative
 * routes. SendAsync reads the current network state and passes the planned routes through the
 * route memory's preference. It records each try in the memory's journal and returns the first
 * usable reply, whose ConfirmRoute stores the route only when invoked. SendOnceAsync performs each
 * single exchange, streaming the body under one deadline.
 */
using System.Net.Http;
using System.Text.Json;
using Dordator.Client.Runtime;

namespace Dordator.Client.Backend;

internal sealed record ManagedHttpReply(byte[] Data, int Status, string? MediaType, Action? ConfirmRoute,
    DateTimeOffset? RetryAt = null, DateTimeOffset? ServerDate = null);

internal sealed class ManagedRequestNetwork {
    readonly Func<(int? Revision, RequestRouteMemory Memory)> currentNetwork;
    readonly Func<SubscriptionRoute, HttpClient> newClient;
    public ManagedRequestNetwork(Func<(int? Revision, RequestRouteMemory Memory)> current,
        Func<SubscriptionRoute, HttpClient>? createClient = null) {
        currentNetwork = current;
        newClient = createClient ?? ManagedClient.CreateRouteClient;
    }

    /// <summary>
    /// A JSON object with an object-valued error field, or an ok field that is false, counts as a
    /// business error; bodies that are not JSON, and any other shape, count as no error.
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
    /// <summary>
    /// Sends one request. Without a network it goes through <paramref name="http"/>; with one it
    /// tries the routes of the current network in order, the last one that worked first, and falls
    /// back to the next route on a transport failure or, when <paramref name="fallbackOnBusinessError"/>
    /// is set, on a reply that reports a business error. The caller confirms a route once the
    /// reply proved usable.
    /// </summary>
    internal static async Task<ManagedHttpReply> SendAsync(ManagedRequestNetwork? network, HttpClient http, Uri uri,
        Func<HttpRequestMessage> create, bool fallbackOnBusinessError, TimeSpan timeout, int limit, CancellationToken ct) {
        if (network is null) return await SendOnceAsync(http, create, timeout, limit, ct).ConfigureAwait(false);
        var (port, memory) = network.currentNetwork();
        var routes = memory.Prefer(uri, port, SubscriptionRoute.Plan(new UI.SubscriptionDownloadOptions(), port));
        var id = memory.Journal.NextRequest();
        // The loop has no bound of its own. Each route before the last either returns, moves on or
        // throws, while the last route returns its reply, even one with a business error, or lets
        // its failure propagate.
        for (var index = 0; ; index++) {
            var route = routes[index];
            var attempt = memory.Journal.Begin(id, "request.managed", uri, route, null, index);
            var last = index == routes.Length - 1;
            try {
                using var client = network.newClient(route);
                // Passing a factory rather than one request matters because SendOnceAsync creates
                // and disposes its own message, and every route attempt needs a fresh one tagged
                // with its own journal attempt.
                var reply = await SendOnceAsync(client, () => {
                    var request = create();
                    request.Options.Set(RequestRouteJournal.AttemptKey, attempt);
                    return request;
                }, timeout, limit, ct).ConfigureAwait(false);
                if (!last && fallbackOnBusinessError && HasBusinessError(reply.Data)) {
                    attempt.Finish("route.business_error");
                    continue;
                }
                attempt.Finish(reply.Status.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The route is only remembered through the callback, so a reply the caller later
                // rejects leaves the stored preference unchanged.
                return reply with { ConfirmRoute = () => memory.Remember(uri, port, route) };
            } catch (Exception error) when (!last && !ct.IsCancellationRequested && error is HttpRequestException or BackendException { Kind: BackendErrorKind.Transport }) {
                attempt.Finish("route.failed");
            }
        }
    }

    static async Task<ManagedHttpReply> SendOnceAsync(HttpClient http, Func<HttpRequestMessage> create, TimeSpan timeout, int limit, CancellationToken ct) {
        // One linked deadline covers both the headers and the whole body read, so a slowly
        // trickling body cannot outlast the timeout.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try {
            using var request = create();
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            // A declared length over the limit fails before reading; the running check in the loop
            // still enforces the limit when the header is absent or understates the size.
            if (response.Content.Headers.ContentLength > limit) throw TooLarge();
            await using var body = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await body.ReadAsync(chunk, deadline.Token).ConfigureAwait(false)) > 0) {
                if (buffer.Length + read > limit) throw TooLarge();
                buffer.Write(chunk, 0, read);
            }
            // Retry-After is either an absolute date or a delay; a delay of 30 seconds becomes the
            // current UTC time plus 30 seconds.
            DateTimeOffset? retryAt = response.Headers.RetryAfter switch {
                { Date: { } date } => date,
                { Delta: { } delta } => DateTimeOffset.UtcNow + delta,
                _ => null,
            };
            return new ManagedHttpReply(buffer.ToArray(), (int)response.StatusCode, response.Content.Headers.ContentType?.MediaType, null, retryAt, response.Headers.Date);
        } catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            throw TimedOut();
        }
    }

    static BackendException TimedOut() => new(
        BackendErrorKind.Transport, "transport.timeout");
    static BackendException TooLarge() => new(
        BackendErrorKind.Response, "response.too_large");
}
