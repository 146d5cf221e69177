/*
 * Downloads a text template over HTTP or HTTPS, capped at 16 MiB, and returns it as strict UTF-8
 * text. The options overload validates its settings, wraps a ResourceReadHandler in an HttpClient
 * and hands the core overload a send delegate. The core overload checks the address, then applies
 * one linked timeout across redirects, headers and body reads. It maps timeouts, bad encoding and
 * transport errors to InvalidDataException with localized messages.
 */
using Dordator.Client.Localization;
using Dordator.Client.Runtime;

namespace Dordator.Client.UI;

internal static class TemplateDownload
{
    internal const int MaximumBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Writes no BOM and throws on invalid bytes, so malformed input raises
    /// DecoderFallbackException, which FetchAsync turns into TemplateEncoding.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);

    /// <summary>
    /// MaxResponseHeadersLength is measured in kilobytes, so 32 allows about 32 KB of response
    /// headers.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            UseCookies = false,
            Credentials = null,
            DefaultProxyCredentials = null,
            PreAuthenticate = false,
            ActivityHeadersPropagator = null,
            MaxResponseHeadersLength = 32
        };
    }

    internal static Task<string> FetchAsync(string address, CancellationToken ct = default)
    {
        return FetchAsync(address, (SubscriptionDownloadOptions?)null, ct);
    }

    internal static async Task<string> FetchAsync(string address, SubscriptionDownloadOptions? options,
        CancellationToken ct, int? activePort = null, RequestRouteMemory? memory = null)
    {
        options ??= new SubscriptionDownloadOptions();
        options.Validate();
        using var handler = new ResourceReadHandler(() => activePort, options,
            memory == null ? null : () => memory,
            AppOrigins.UserAgent());
        // The client's own timeout is disabled because the core overload enforces the deadline
        // through its linked token; the default 100 seconds would otherwise cut in separately.
        using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        return await FetchAsync(
            address,
            (request, token) => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token),
            ct,
            TimeSpan.FromSeconds(options.TimeoutSeconds)).ConfigureAwait(false);
    }

    internal static async Task<string> FetchAsync(string address,
        Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> send,
        CancellationToken ct,
        TimeSpan? timeout = null)
    {
        var value = address?.Trim();
        if (string.IsNullOrEmpty(value) || value.Any(static c => char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\') ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not (AppOrigins.DefaultHttpScheme or AppOrigins.DefaultHttpsScheme) ||
            uri.UserInfo.Length > 0 || uri.Host.Length == 0)
        {
            throw new InvalidDataException(L.T(L.TemplateInvalidAddress));
        }

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Without a caller timeout, the default TimeoutSeconds of a fresh options object is used.
        timeoutCts.CancelAfter(timeout ?? TimeSpan.FromSeconds(new SubscriptionDownloadOptions().TimeoutSeconds));
        try
        {
            timeoutCts.Token.ThrowIfCancellationRequested();
            using var response =
                await HttpRedirectDownload.SendAsync(uri, send, timeoutCts.Token, null, L.TemplateInvalidAddress)
                    .ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidDataException(L.T(L.TemplateHttpFailed));
            // A declared length rejects early, but bodies without Content-Length are still bounded
            // by the loop below.
            if (response.Content.Headers.ContentLength > MaximumBytes)
                throw new InvalidDataException(L.T(L.TemplateTooLarge));
            await using var stream = await response.Content
                .ReadAsStreamAsync(timeoutCts.Token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                // WaitAsync lets the deadline end the wait even if the stream's read does not
                // honour the token.
                var count = await stream.ReadAsync(buffer, timeoutCts.Token).AsTask()
                    .WaitAsync(timeoutCts.Token).ConfigureAwait(false);
                if (count <= 0)
                    break;
                // Checked before writing, so exactly 16 MiB is accepted while one more byte
                // throws.
                if (body.Length + count > MaximumBytes)
                    throw new InvalidDataException(L.T(L.TemplateTooLarge));
                body.Write(buffer, 0, count);
            }

            timeoutCts.Token.ThrowIfCancellationRequested();
            // GetBuffer avoids a copy; the length cannot exceed MaximumBytes, so the checked cast
            // cannot overflow. Leading BOM characters are removed.
            var decoded = Utf8.GetString(body.GetBuffer(), 0, checked((int)body.Length)).TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(decoded))
                throw new InvalidDataException(L.T(L.TemplateEmpty));
            ResourceReadHandler.Confirm(response);
            return decoded;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidDataException(L.T(L.TemplateTimedOut));
        }
        catch (System.Text.DecoderFallbackException)
        {
            throw new InvalidDataException(L.T(L.TemplateEncoding));
        }
        catch (HttpRequestException)
        {
            throw new InvalidDataException(L.T(L.TemplateHttpFailed));
        }
    }
}
