/*
 * Finds the site descriptor by querying several discovery sources at once and taking the first
 * usable reply. A JSON cache file is optional: it adds earlier discovery sources to the front of
 * the list, and while unexpired it can stand in when no source answers within five seconds. The
 * winning reply is written back to the cache through a temporary file. A shared linked
 * cancellation source stops the remaining requests once a reply wins or the cache deadline passes.
 * ParseDescriptor and Bootstrap check every descriptor field and address list before any result is
 * returned.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dordator.Client.Backend;

/// <summary>Site descriptor discovery; cache is a hint only.</summary>
public sealed partial class SiteResolver : IDisposable
{
    private readonly DiscoveryOptions options;
    private readonly HttpClient http;
    /// <summary>
    /// True only when the constructor created the client itself, so Dispose never disposes a
    /// caller's HttpClient.
    /// </summary>
    private readonly bool ownsHttp;
    private readonly string? cachePath;
    /// <summary>
    /// Passed unchanged to ManagedRequestNetwork.SendAsync on every fetch; it may stay null.
    /// </summary>
    internal ManagedRequestNetwork? Network { get; init; }

    /// <summary>
    /// Checks everything up front: the identity, 1 to 16 sources, each source as an HTTPS URI, and
    /// the manifest path. The path must have the fixed prefix and no '?', '#' or "//", because
    /// ResolveGatewayAsync appends it directly to a gateway address and then adds its own query.
    /// </summary>
    public SiteResolver(DiscoveryOptions options, HttpClient? http = null, string? cachePath = null)
    {
        options.Identity.Validate();
        if (options.Sources.Count is < 1 or > 16) throw new ArgumentException(ManagedText.Phrase(1766));
        foreach (var source in options.Sources) Protocol.HttpsUri(source.AbsoluteUri, false);
        if (!options.ManifestPath.StartsWith(ManagedText.Phrase(263))
            || options.ManifestPath.Contains('?') || options.ManifestPath.Contains('#') || options.ManifestPath.Contains("//", StringComparison.Ordinal))
            throw new ArgumentException(ManagedText.Phrase(1767));
        this.options = options;
        this.http = http ?? ManagedClient.CreateHttpClient();
        ownsHttp = http is null;
        this.cachePath = cachePath;
    }

    public async Task<SiteResolution> ResolveAsync(bool allowCached = false, CancellationToken ct = default)
    {
        Cache? cached = null;
        if (cachePath is not null)
        {
            // A missing, unreadable or malformed cache file is treated as no cache.
            try { cached = JsonSerializer.Deserialize<Cache>(await File.ReadAllBytesAsync(cachePath, ct)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }
        // Rejecting a cache with a different identity or missing lists here lets the code below
        // dereference Resolution, DiscoverySources and Gateways without further null checks.
        if (cached is not null && (cached.Product != options.Identity.Product || cached.ApplicationId != options.Identity.ApplicationId
            || cached.Resolution is null || cached.Resolution.DiscoverySources is null || cached.Resolution.Gateways is null)) cached = null;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Descriptors built by ParseDescriptor carry DateTimeOffset.MaxValue, so the expiry test
        // only rejects cache records whose ExpiresAt was set lower.
        var useCached = allowCached && cached?.Resolution is { Identifier: var cachedIdentifier, ExpiresAt: var cachedExpiry }
            && cachedIdentifier == ManagedText.Phrase(109) && cachedExpiry > DateTimeOffset.UtcNow;
        // With a usable cache, the network gets five seconds before every outstanding request is
        // cancelled and the cache is used instead.
        if (useCached) stop.CancelAfter(TimeSpan.FromSeconds(5));
        var requests = new ConcurrentDictionary<string, Task<SiteResolution?>>();
        // Cached sources come first; the cap applies before Distinct. Example: 20 cached plus 16
        // configured gives 36, the first 32 are kept, then duplicates are dropped.
        var sources = (cached?.Resolution.DiscoverySources ?? Array.Empty<Uri>()).Concat(options.Sources).Take(32).Distinct().ToArray();
        var tasks = sources.Select(source => ResolveOneAsync(source, requests, stop.Token)).ToList();
        Exception? error = null;
        SiteResolution? result = null;
        try
        {
            while (tasks.Count > 0)
            {
                // Replies are examined in completion order, so the fastest source whose reply is
                // non-null wins.
                var first = await Task.WhenAny(tasks);
                tasks.Remove(first);
                SiteResolution? reply;
                try { reply = await first; }
                catch (OperationCanceledException) when (useCached && stop.IsCancellationRequested && !ct.IsCancellationRequested) { continue; }
                if (reply is null) continue;
                ct.ThrowIfCancellationRequested();
                // Stops the losing requests as soon as a winner exists.
                stop.Cancel();
                if (cachePath is not null)
                {
                    // A unique temporary name keeps concurrent resolvers from writing the same
                    // file, and the move replaces the cache only after a complete write.
                    var tempPath = cachePath + ".tmp-" + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(cachePath))!);
                        await File.WriteAllBytesAsync(tempPath, JsonSerializer.SerializeToUtf8Bytes(new Cache(options.Identity.Product, options.Identity.ApplicationId, reply)), ct);
                        File.Move(tempPath, cachePath, overwrite: true);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    finally { try { File.Delete(tempPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
                }
                // A caller cancellation during the cache write still aborts, even though a reply
                // was obtained.
                ct.ThrowIfCancellationRequested();
                result = reply;
                break;
            }
            if (result is null)
            {
                ct.ThrowIfCancellationRequested();
                // Expiry is checked again here because time has passed since useCached was
                // decided.
                if (!useCached || cached?.Resolution.ExpiresAt <= DateTimeOffset.UtcNow)
                    throw new BackendException(BackendErrorKind.DiscoveryUnavailable, ManagedText.Phrase(1768));
                // Cached gateways pass through Bootstrap again, so the current retired list and
                // the count limits apply to them.
                result = cached!.Resolution with { Gateways = Bootstrap(cached.Resolution.Gateways.Select(x => x.AbsoluteUri)) };
            }
        }
        catch (Exception e) { error = e; }
        stop.Cancel();
        // Waits for the cancelled requests so none is left unobserved; their expected failures are
        // discarded.
        try { await Task.WhenAll(tasks); }
        catch (Exception e) when (e is OperationCanceledException or BackendException or HttpRequestException) { }
        // Rethrows with the original stack trace.
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return result!;
    }

    private sealed record Cache(string Product, string ApplicationId, SiteResolution Resolution);

    /// <summary>
    /// Entries are compared ordinally against addresses with their trailing '/' removed.
    /// </summary>
    private static readonly HashSet<string> RetiredGateways = new(StringComparer.Ordinal)
    {
        Protocol.OfficialBootstrapGateway,
        ManagedText.Phrase(1769),
        ManagedText.Phrase(1770),
    };

    /// <summary>
    /// Returns null for most failures so that another source can still win. Only a BackendException
    /// carrying the code thrown below escapes; caller cancellation also escapes.
    /// </summary>
    private async Task<SiteResolution?> ResolveGatewayAsync(Uri gateway, CancellationToken ct)
    {
        try
        {
            var lookup = new Uri(gateway.AbsoluteUri.TrimEnd('/') + options.ManifestPath + ManagedText.Phrase(1771) + Protocol.QueryComponent(options.Identity.Product));
            var reply = await FetchAsync(lookup, ManagedText.Phrase(1212), 5, ct);
            using var document = JsonDocument.Parse(reply.Data);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // An error body is recognised before the status check, so it surfaces even on a
            // non-200 reply.
            if (root.TryGetProperty(ManagedText.Phrase(124), out var streamOk) && streamOk.ValueKind == JsonValueKind.False
                && root.TryGetProperty(ManagedText.Phrase(2309), out var streamError) && streamError.ValueKind == JsonValueKind.Object)
                throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1772), ManagedText.Phrase(1773));
            if (reply.Status != 200) return null;
            var parsed = ParseDescriptor(root, options.Identity);
            // The route is confirmed only after the descriptor has parsed and passed validation.
            reply.ConfirmRoute?.Invoke();
            return parsed;
        }
        catch (OperationCanceledException) { ct.ThrowIfCancellationRequested(); return null; }
        catch (Exception e) when (e is JsonException or HttpRequestException) { return null; }
        catch (BackendException e) when (e.Code != ManagedText.Phrase(1773)) { return null; }
    }

    /// <summary>
    /// The reply must be an object with exactly one property, and that property must be an array.
    /// Non-string elements are swapped for a fixed phrase, and Bootstrap then passes every element
    /// to Protocol.HttpsUri.
    /// </summary>
    public static IReadOnlyList<Uri> ApiAddresses(byte[] data)
    {
        using var document = JsonDocument.Parse(data);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 1 ||
            !root.TryGetProperty(ManagedText.Phrase(94), out var values) || values.ValueKind != JsonValueKind.Array)
            throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1774));
        return Bootstrap(values.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : ManagedText.Phrase(2)).ToArray());
    }

    private static IReadOnlyList<Uri> Bootstrap(IEnumerable<string?> values)
    {
        var raw = values.ToArray();
        // The count is checked before deduplication, so 17 identical entries are still rejected.
        if (raw.Length is < 1 or > 16) throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1775));
        // Duplicates are removed first, then retired gateways; if nothing remains, the check below
        // throws.
        var uris = raw.Select(x => Protocol.HttpsUri(x!, true)).Distinct()
            .Where(x => !RetiredGateways.Contains(x.AbsoluteUri.TrimEnd('/')))
            .ToArray();
        if (uris.Length == 0) throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1776));
        return uris;
    }

    public static SiteResolution ParseDescriptor(JsonElement root, ClientIdentity identity)
    {
        // Requires an ok flag of literal true, a value object, version 2, and two fixed string
        // fields.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(ManagedText.Phrase(124), out var okValue) || okValue.ValueKind != JsonValueKind.True
            || !root.TryGetProperty(ManagedText.Phrase(1522), out var value) || value.ValueKind != JsonValueKind.Object
            || Protocol.RequiredInt64(value, ManagedText.Phrase(164)) != 2 || Protocol.OptionalString(value, ManagedText.Phrase(1777)) != ManagedText.Phrase(109)
            || Protocol.OptionalString(value, ManagedText.Phrase(1778)) != ManagedText.Phrase(1779))
            throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1780));
        var product = Protocol.OptionalString(value, ManagedText.Phrase(478));
        var app = Protocol.OptionalString(value, ManagedText.Phrase(517));
        if (product != identity.Product || app != identity.ApplicationId)
            throw new BackendException(BackendErrorKind.IdentityMismatch, ManagedText.Phrase(1781));
        // Accepts only the JSON literals true or false; a missing or differently typed field
        // throws.
        bool Boolean(string field) => value.TryGetProperty(field, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1782));
        var notice = Protocol.RequiredString(value, ManagedText.Phrase(1783)).Trim();
        var body = Protocol.OptionalString(value, ManagedText.Phrase(1784))
            ?? throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1785));
        var action = Protocol.RequiredString(value, ManagedText.Phrase(981)).Trim();
        var seconds = Protocol.RequiredInt64(value, ManagedText.Phrase(1786));
        // Notice and action are trimmed and must be 1 to 160 characters with no control
        // characters. The body may be empty but may not exceed 4000 characters. The interval must
        // be 30 to 86,400 seconds, so the checked int cast below cannot overflow.
        if (notice.Length is < 1 or > 160 || notice.Any(char.IsControl) || body.Length > 4000 || action.Length is < 1 or > 160 || action.Any(char.IsControl) || seconds is < 30 or > 86_400)
            throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1787));
        // Only the second array has its own length cap here; the first is limited through
        // Bootstrap.
        if (!value.TryGetProperty(ManagedText.Phrase(100), out var sources) || sources.ValueKind != JsonValueKind.Array
            || !value.TryGetProperty(ManagedText.Phrase(1788), out var gateways) || gateways.ValueKind != JsonValueKind.Array || gateways.GetArrayLength() > 16)
            throw new BackendException(BackendErrorKind.Response, ManagedText.Phrase(1789));
        var discoverySourceUris = gateways.EnumerateArray().Select(x => Protocol.HttpsUri(x.ValueKind == JsonValueKind.String ? x.GetString()! : ManagedText.Phrase(2), false))
            .Distinct().ToArray();
        var update = Protocol.OptionalString(value, ManagedText.Phrase(1790));
        // The identifier is set to the same fixed phrase ResolveAsync tests before it will trust a
        // cached result.
        return new SiteResolution(ManagedText.Phrase(109), notice, Bootstrap(sources.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : ManagedText.Phrase(2))),
            update is null ? null : Protocol.HttpsUri(update, false), DateTimeOffset.MaxValue, checked((int)seconds), action, body, Boolean(ManagedText.Phrase(1791)), Boolean(ManagedText.Phrase(1792)), discoverySourceUris);
    }

    /// <summary>
    /// The request factory builds a new HttpRequestMessage on each call, because a message instance
    /// cannot be sent twice.
    /// </summary>
    private Task<ManagedHttpReply> FetchAsync(Uri uri, string accept, int seconds, CancellationToken ct) =>
        ManagedRequestNetwork.SendAsync(Network, http, uri, () =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.ParseAdd(accept);
            request.Headers.UserAgent.ParseAdd(ManagedText.Phrase(446));
            return request;
        }, true, TimeSpan.FromSeconds(seconds), 1024 * 1024, ct);

    public void Dispose()
    {
        if (ownsHttp) http.Dispose();
    }

    /// <summary>
    /// With verify false, the input bytes are returned as the only item. Otherwise, keys with
    /// algorithm id 16 are collected, and all others are skipped.
    /// </summary>
    private static IEnumerable<byte[]> SignedGatewayKeys(byte[] data, bool verify)
    {
        if (!verify) return new SingleByteEnumerable(data);
        using var document = JsonDocument.Parse(data);
        if (!document.RootElement.TryGetProperty(ManagedText.Phrase(1793), out var keys) || keys.ValueKind != JsonValueKind.Array)
            return Array.Empty<byte[]>();
        var found = new List<byte[]>();
        foreach (var key in keys.EnumerateArray())
        {
            if (!key.TryGetProperty(ManagedText.Phrase(1794), out var algorithm) || !algorithm.TryGetInt32(out var algorithmId) || algorithmId != 16) continue;
            var publicKey = Protocol.OptionalString(key, ManagedText.Phrase(1522));
            if (publicKey is null) continue;
            // Each match is decoded as a JSON string and the pieces are joined. The one-second
            // timeout limits how long the regex may run.
            var matches = Regex.Matches(publicKey, ManagedText.Phrase(1795), RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
            var encoded = matches.Count > 0 ? string.Join(ManagedText.Phrase(2), matches.Select(m => JsonSerializer.Deserialize<string>(m.Value)!)) : publicKey;
            try
            {
                // URL-safe base64 is converted to standard form and padded. Example: length 22
                // gets (4 - 22 % 4) % 4 = 2 '=' characters; length 24 gets none.
                var normalized = encoded.Replace('-', '+').Replace('_', '/');
                found.Add(Convert.FromBase64String(normalized + new string('=', (4 - normalized.Length % 4) % 4)));
            }
            catch (FormatException) { found.Add(Encoding.UTF8.GetBytes(encoded)); }
        }
        return found;
    }

    /// <summary>
    /// Yields the same array reference once.
    /// </summary>
    private sealed class SingleByteEnumerable(byte[] data) : IEnumerable<byte[]>
    {
        public IEnumerator<byte[]> GetEnumerator() { yield return data; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
