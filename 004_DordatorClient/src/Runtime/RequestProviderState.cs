using System.Net.Http;
using System.Text.Json.Nodes;

namespace Dordator.Client.Runtime;

/// <summary>A provider's downloaded bytes with the type and file name the server gave them.</summary>
internal sealed class FetchContent
{
    internal byte[]? Bytes { get; private set; }
    internal string? ContentType { get; private set; }
    internal string? FileName { get; private set; }

    internal void SetContent(byte[] bytes, string? contentType, string? fileName)
    {
        Bytes = bytes;
        ContentType = contentType;
        FileName = fileName;
    }
}

/// <summary>
/// A provider fetched straight from the url its source names, redirects followed here (at most
/// ten, http and https only) so each hop goes through the caller's fetcher.
/// </summary>
internal sealed class RequestProviderState(JsonObject source)
{
    private const int MaximumRedirects = 10;

    /// <summary>The body of the final reply, read in full, with its type and file name.</summary>
    internal sealed record Response(Stream? Content, string? ContentType, string? Filename, HttpResponseMessage Message) : IDisposable
    {
        public void Dispose() => Message.Dispose();
    }

    internal async Task<Response> FetchAsync(Func<Uri, Task<HttpResponseMessage>> fetch)
    {
        var text = source["url"]?.GetValue<string>() ?? throw new InvalidDataException("The provider has no url.");
        var address = new Uri(text, UriKind.Absolute);
        for (var hop = 0; ; hop++)
        {
            if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException("The provider url must be http or https.");
            var reply = await fetch(address);
            if ((int)reply.StatusCode is >= 300 and < 400 && reply.Headers.Location is { } next)
            {
                reply.Dispose();
                if (hop >= MaximumRedirects) throw new HttpRequestException("The provider redirected too often.");
                address = next.IsAbsoluteUri ? next : new Uri(address, next);
                continue;
            }
            try
            {
                await reply.Content.LoadIntoBufferAsync();
                var headers = reply.Content.Headers;
                return new(await reply.Content.ReadAsStreamAsync(), headers.ContentType?.MediaType,
                    headers.ContentDisposition?.FileNameStar ?? headers.ContentDisposition?.FileName?.Trim('"'), reply);
            }
            catch
            {
                reply.Dispose();
                throw;
            }
        }
    }
}
