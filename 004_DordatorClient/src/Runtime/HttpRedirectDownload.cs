/*
 * Sends a GET through a caller-supplied send delegate. On a 301, 302, 303, 307 or 308 response it
 * resolves the Location header and repeats the request with the new address, until some other
 * status arrives. Every address must be absolute HTTP or HTTPS with no user info. A redirect may
 * not revisit an earlier request URL, go past ten hops, or move from HTTPS to HTTP. Each
 * intermediate response is disposed, and only the final one is handed back for the caller to own.
 */
using System.IO;
using System.Net.Http;

namespace Dordator.Client.Runtime;

/// <summary>
/// Follows a bounded number of already-defined HTTP(S) redirects one at a time.
/// </summary>
internal static class HttpRedirectDownload
{
    /// <summary>
    /// Counts redirects followed, not requests: the check runs while redirects is still 10, so
    /// eleven requests can be sent and a redirect on the eleventh throws.
    /// </summary>
    internal const int MaximumRedirects = 10;

    internal static async Task<HttpResponseMessage> SendAsync(
        Uri address, Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        CancellationToken ct,
        IReadOnlyDictionary<string, string[]>? sourceHeaders = null,
        string userAgent = "RelayDesk/0.1 Mihomo")
    {
        if (!AllowedAddress(address))
        {
            throw InvalidRedirect();
        }
        var current = WithoutFragment(address);
        // The set is seeded with the start URL so that a redirect straight back to it is caught as
        // a loop.
        var requests = new HashSet<string>(StringComparer.Ordinal) { RequestKey(current) };
        for (var redirects = 0; ; ++redirects)
        {
            ct.ThrowIfCancellationRequested();
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            request.Headers.UserAgent.ParseAdd(userAgent);
            // Caller headers are attached only while scheme, host and port still match the first
            // address, so they are left off after a redirect to another origin.
            if (sourceHeaders is not null
                && current.Scheme == address.Scheme
                && current.IdnHost == address.IdnHost
                && current.Port == address.Port)
            {
                foreach (var header in sourceHeaders)
                {
                    // Removing first makes a supplied header replace any existing value, such as
                    // the User-Agent set above, instead of appending to it.
                    request.Headers.Remove(header.Key);
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        throw new InvalidDataException("请求头无效。");
                    }
                }
            }
            // If cancellation wins the race, AwaitOwnedAsync disposes the late response in the
            // background.
            var response = await AwaitOwnedAsync(
                send(request, ct), ct).ConfigureAwait(false);
            var ownsResponse = false;
            try
            {
                ct.ThrowIfCancellationRequested();
                // A handler that followed redirects on its own would report a different
                // RequestUri, so any mismatch is rejected and every hop passes through the checks
                // here.
                var actual = response.RequestMessage?.RequestUri;
                if (actual is not null
                    && (!AllowedAddress(actual) || RequestKey(actual) != RequestKey(current)))
                {
                    throw InvalidRedirect();
                }
                if (response.StatusCode is not (
                    System.Net.HttpStatusCode.Moved
                    or System.Net.HttpStatusCode.Found
                    or System.Net.HttpStatusCode.SeeOther
                    or System.Net.HttpStatusCode.TemporaryRedirect
                    or System.Net.HttpStatusCode.PermanentRedirect))
                {
                    // Setting this before returning stops the finally block from disposing the
                    // response the caller now owns.
                    ownsResponse = true;
                    return response;
                }
                if (redirects == MaximumRedirects)
                {
                    throw InvalidRedirect();
                }
                var next = RedirectAddress(current, response);
                // Add returns false for an already requested URL, so a cycle throws at once
                // instead of running until the limit.
                if (!requests.Add(RequestKey(next)))
                {
                    throw InvalidRedirect();
                }
                ct.ThrowIfCancellationRequested();
                current = next;
            }
            finally
            {
                if (!ownsResponse)
                {
                    response.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Resolves the single value Location value exactly as the client sees it.
    /// Bare CR, LF, TAB, empty values, and embedded control characters are
    /// rejected instead of letting .NET collapse or reject them differently.
    /// </summary>
    private static Uri RedirectAddress(Uri current, HttpResponseMessage response)
    {
        // NonValidated gives the raw header values, so the checks below see exactly what the
        // server sent.
        if (!response.Headers.NonValidated.TryGetValues("Location", out var values))
        {
            throw InvalidRedirect();
        }
        string? raw = null;
        foreach (var value in values)
        {
            // A second Location value throws rather than picking one.
            if (raw is not null)
            {
                throw InvalidRedirect();
            }
            raw = value;
        }
        raw = raw?.Trim(' ', '\t');
        if (string.IsNullOrEmpty(raw)
            || raw.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\')
            || !Uri.TryCreate(current, raw, out var redirect)
            || !AllowedAddress(redirect)
            || (current.Scheme == Uri.UriSchemeHttps
                && redirect.Scheme != Uri.UriSchemeHttps))
        {
            throw InvalidRedirect();
        }
        return WithoutFragment(redirect);
    }

    internal static bool AllowedAddress(Uri address)
    {
        // This refuses relative URIs, any other scheme, an empty host and embedded user info.
        return address.IsAbsoluteUri
            && (address.Scheme == Uri.UriSchemeHttp || address.Scheme == Uri.UriSchemeHttps)
            && address.Host.Length > 0
            && address.UserInfo.Length == 0;
    }

    /// <summary>
    /// Removes only local fragment metadata. Query values are part of the
    /// server request and must not be normalized away by the client.
    /// </summary>
    private static Uri WithoutFragment(Uri address)
    {
        return address.Fragment.Length == 0
            ? address
            : new UriBuilder(address) { Fragment = "" }.Uri;
    }

    private static string RequestKey(Uri address)
    {
        // HttpRequestUrl includes scheme, host, port, path and query but not the fragment or user
        // info.
        return address.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped);
    }

    private static InvalidDataException InvalidRedirect()
    {
        return new InvalidDataException("重定向地址无效。");
    }

    /// <summary>
    /// Owns a caller's cancellation wait. If the caller stops waiting before
    /// HTTP headers arrive, the send task is consumed in the background and
    /// its eventual owned object is disposed on success.
    /// </summary>
    internal static async Task<T> AwaitOwnedAsync<T>(Task<T> pending, CancellationToken ct)
        where T : IDisposable
    {
        try
        {
            // WaitAsync stops waiting on cancellation but does not cancel the pending send itself.
            return await pending.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _ = pending.ContinueWith(
                done =>
                {
                    if (done.IsCompletedSuccessfully)
                    {
                        done.Result.Dispose();
                    }
                    else
                    {
                        // Reading Exception marks a faulted task's error as observed.
                        _ = done.Exception;
                    }
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            throw;
        }
    }
}
