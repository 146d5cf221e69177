/*
 * Sends read-only GET and HEAD requests over an ordered list of routes, moving to the next route
 * when one cannot connect, runs out of its share of time, or answers with 5xx or 407. Routes come
 * from SubscriptionRoute.Plan. When the fallback path is active, the shared RequestRouteMemory may
 * move a recently successful route to the front. Each route keeps one cached HttpMessageInvoker
 * for the handler's lifetime. A success enters the memory only after the caller passes the
 * response to Confirm, which runs a callback that SendAsync stored on the original request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>
/// 只读 GET/HEAD 资源请求的处理器：按配置规划本机代理与直连路由，逐条尝试，
/// 在连接失败、5xx 或 407 时回退到下一条路由。
/// </summary>
internal sealed class ResourceReadHandler(Func<int?> activePort,
                                           SubscriptionDownloadOptions? preference = null,
                                           Func<RequestRouteMemory?>? memory = null,
                                           string purpose = "资源", string? named = null) : HttpMessageHandler
{
    /// <summary>
    /// Called on every send, so a changed local port takes effect on the next request.
    /// </summary>
    private readonly Func<int?> portSource = activePort;
    private readonly Func<RequestRouteMemory?>? memorySource = memory;
    private readonly string purposeText = purpose;
    private readonly string? resourceName = named;

    /// <summary>
    /// Holds one invoker per route, created on first use, shared by concurrent sends under a lock
    /// and disposed with the handler.
    /// </summary>
    private readonly Dictionary<SubscriptionRoute, HttpMessageInvoker> transports = [];
    private readonly SubscriptionDownloadOptions options = preference ?? new();
    /// <summary>
    /// Carries the remember-this-route callback on the original request, where Confirm finds it
    /// through response.RequestMessage.
    /// </summary>
    private static readonly HttpRequestOptionsKey<Action> VerifiedKey = new(nameof(VerifiedKey));

    /// <summary>
    /// Does nothing when no callback was stored, as for a failed response or when the memory is not
    /// in use.
    /// </summary>
    internal static void Confirm(HttpResponseMessage response)
    {
        if (response.RequestMessage?.Options.TryGetValue(VerifiedKey, out var verified) == true)
        {
            verified();
        }
    }

    /// <summary>
    /// Direct routes bypass proxies, Local routes use the loopback HTTP proxy on the route's port,
    /// and any other kind keeps UseProxy with no explicit proxy, so the default system proxy
    /// applies. Redirects are not followed, so a 3xx reaches the caller unchanged. No cookies or
    /// credentials are sent, and response headers are capped at 32 KB.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler(SubscriptionRoute route) => new()
    {
        ConnectCallback = RequestRouteJournal.ConnectAsync,
        UseProxy = route.Kind != SubscriptionRouteKind.Direct,
        Proxy = route.Kind == SubscriptionRouteKind.Local ? new WebProxy($"http://127.0.0.1:{route.LocalPort}") : null,
        AllowAutoRedirect = false,
        UseCookies = false,
        Credentials = null,
        DefaultProxyCredentials = null,
        PreAuthenticate = false,
        ActivityHeadersPropagator = null,
        MaxResponseHeadersLength = 32,
        MaxResponseDrainSize = 0,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
    };

    /// <summary>
    /// 在配置的总超时内依次尝试各路由；非最后一条路由只分得总超时按路由数均分的时长。
    /// </summary>
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The request is rebuilt per attempt from method, URI and headers only, so a body could
        // not be carried over.
        if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head || request.Content != null)
        {
            throw new InvalidOperationException();
        }
        int? port = portSource();
        var preferences = memorySource?.Invoke();
        var journal = preferences?.Journal;
        // Without a memory there is no journal, and the request id stays 0.
        long requestId = journal?.NextRequest() ?? 0;
        Uri uri = request.RequestUri ?? throw new InvalidOperationException();
        var routes = SubscriptionRoute.Plan(options, port);
        // Only this transport path with fallback enabled may reorder routes by the last success.
        var compatible = options.EffectivePath == SubscriptionNetworking.Fallback && options.UseFallback ? preferences : null;
        // Prefer reorders only two-route plans, swapping them when the second route succeeded for
        // this origin and port within the last five minutes.
        routes = compatible?.Prefer(uri, port, routes) ?? routes;
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One budget covers all attempts together and is also cancelled by the caller's token.
        budget.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds));
        for (int i = 0; i < routes.Length; i++)
        {
            bool fallback = i + 1 < routes.Length;
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(budget.Token);
            if (fallback)
            {
                // For example, 30 seconds over two routes caps the first attempt at 15 seconds,
                // and the last route gets whatever remains of the 30.
                attempt.CancelAfter(TimeSpan.FromSeconds(options.TimeoutSeconds / routes.Length));
            }

            // Options such as the journal record are set on this copy only, never on the caller's
            // request.
            using var duplicate = new HttpRequestMessage(request.Method, request.RequestUri);
            foreach (var header in request.Headers)
            {
                duplicate.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            var route = routes[i];
            var record = journal?.Begin(requestId, purposeText, uri, route, resourceName, i);
            if (record != null)
            {
                duplicate.Options.Set(RequestRouteJournal.AttemptKey, record);
            }
            HttpMessageInvoker transport;
            lock (transports)
            {
                if (!transports.TryGetValue(routes[i], out transport!))
                {
                    transports[routes[i]] = transport = new HttpMessageInvoker(CreateHandler(routes[i]));
                }
            }
            try
            {
                var response = await transport.SendAsync(duplicate, attempt.Token).ConfigureAwait(false);
                record?.Finish($"已响应:{(int)response.StatusCode}");
                // Only a non-final route falls back here; on the last route a 5xx or 407 is
                // returned to the caller.
                if (fallback && ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired))
                {
                    response.Dispose();
                    continue;
                }
                if (response.IsSuccessStatusCode && compatible != null)
                {
                    // The route is remembered only once the caller confirms the response.
                    request.Options.Set(VerifiedKey, new Action(Confirmer));
                }
                // Points the response at the original request, which holds VerifiedKey, so Confirm
                // can find the callback.
                response.RequestMessage = request;
                return response;
            }
            catch (OperationCanceledException)
            {
                // Caller cancellation or an exhausted overall budget is never retried.
                record?.Finish(ct.IsCancellationRequested ? "调用方取消" : "本尝试超时");
                // If the budget expires without caller cancellation, the record still reads as a
                // per-attempt timeout.
                if (fallback && !budget.IsCancellationRequested)
                {
                    continue;
                }
                throw;
            }
            catch (HttpRequestException ex)
            {
                record?.Finish(ex.HttpRequestError.ToString());
                // Other errors, such as a failed TLS handshake or an invalid response, are thrown
                // even when routes remain.
                if (fallback && !ct.IsCancellationRequested && ex.HttpRequestError is HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.ProxyTunnelError)
                {
                    continue;
                }
                throw;
            }
            // Captures this iteration's route, so Confirm remembers the route that actually
            // answered.
            void Confirmer()
            {
                compatible!.Remember(uri, port, route);
            }
        }
        // Reached only for an empty plan, since the last attempt always returns or throws.
        throw new HttpRequestException();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (transports)
            {
                foreach (var transport in transports.Values)
                {
                    transport.Dispose();
                }
                transports.Clear();
            }
        }
        base.Dispose(disposing);
    }
}
