/*
 * Sends update downloads over HTTPS, accepting only GET and HEAD. Each hop first goes through the
 * proxy-enabled invoker, and is retried once on the direct one when that throws
 * HttpRequestException and fallback is allowed. Redirects are followed here rather than by the
 * handlers, so each target URI is validated again, and at most ten are followed. Every attempt
 * gets its own timeout, and a successful non-HEAD response must declare a length within the
 * package limit.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;

namespace Dordator.Client.Runtime;

internal sealed class UpdateHttpTransport : HttpMessageHandler
{
    private static readonly ProductInfoHeaderValue UserAgent =
        new(baa.dli.r(), typeof(UpdateHttpTransport).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version);
    private readonly HttpMessageInvoker primary;
    private readonly HttpMessageInvoker direct;
    private readonly bool allowDirectFallback;
    private readonly TimeSpan idleTimeout;

    internal UpdateHttpTransport(HttpMessageHandler? handler = null, HttpMessageHandler? fallback = null,
        TimeSpan? idleTimeout = null)
    {
        // Set before the handlers are built, because Create reads it for ConnectTimeout.
        this.idleTimeout = idleTimeout ?? TimeSpan.FromMinutes(15);
        primary = new HttpMessageInvoker(handler ?? Create(true));
        // Fallback applies with the built-in handlers, or when a caller supplies one; a custom
        // handler with no fallback lets its errors propagate.
        allowDirectFallback = handler == null || fallback != null;
        direct = new HttpMessageInvoker(fallback ?? Create(false));
    }

    private HttpMessageHandler Create(bool proxy)
    {
        return new SocketsHttpHandler { UseProxy = proxy, AllowAutoRedirect = false, ConnectTimeout = idleTimeout };
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.Method != HttpMethod.Get && request.Method != HttpMethod.Head)
            throw new InvalidOperationException(baa.dli.BBy());
        var uri = Validate(request.RequestUri);
        // Attempts run from 0 to 10, and a redirect on the last one throws, so at most ten
        // redirects are followed.
        for (var i = 0; i <= 10; i++)
        {
            HttpResponseMessage response;
            try { response = await SendAsync(primary, request.Method, uri, cancellationToken); }
            catch (HttpRequestException) when (allowDirectFallback)
            {
                response = await SendAsync(direct, request.Method, uri, cancellationToken);
            }
            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Found or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect)
            {
                var next = response.Headers.Location;
                response.Dispose();
                if (i == 10 || next == null)
                    throw new InvalidDataException(baa.dli.BBZ());
                uri = Validate(next.IsAbsoluteUri ? next : new Uri(uri, next));
                continue;
            }
            try { response.EnsureSuccessStatusCode(); return response; }
            catch { response.Dispose(); throw; }
        }
        throw new InvalidDataException(baa.dli.BBZ());
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMessageInvoker transport, HttpMethod method, Uri uri, CancellationToken ct)
    {
        // The timer bounds the whole attempt, and the linked token also honours the caller's
        // cancellation.
        using var timer = new CancellationTokenSource(idleTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        // A new request is built for each hop because a sent HttpRequestMessage cannot be reused.
        using var req = new HttpRequestMessage(method, uri);
        req.Headers.UserAgent.Add(UserAgent);
        req.Headers.Authorization = null!;
        req.Headers.Accept.ParseAdd(JnsMVzEEaJWWTiIMTI.odbWfnHhgLCdoS9ewMYN());
        var response = await transport.SendAsync(req, linked.Token);
        // Error and redirect responses go back unchecked so the loop can follow or reject them.
        if (!response.IsSuccessStatusCode) return response;
        var length = response.Content.Headers.ContentLength;
        if (method != HttpMethod.Head && length is null or < 1 or > UpdatePolicy.MaximumPackageBytes)
        {
            response.Dispose();
            throw new InvalidDataException(JnsMVzEEaJWWTiIMTI.odbjeVFCsEKcC4arE0Gi());
        }
        return response;
    }

    private static Uri Validate(Uri? uri)
    {
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0)
            throw new InvalidDataException(baa.dli.aoe());
        return uri;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { primary.Dispose(); direct.Dispose(); }
        base.Dispose(disposing);
    }
}
