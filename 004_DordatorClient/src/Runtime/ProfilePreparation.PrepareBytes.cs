/*
 * Downloads every proxy and proxy-provider entry of the prepared source configuration and replaces
 * each entry, in place, with its materialized form. The result is then rendered, or returned as
 * raw JSON in node-sources-only mode. A 60-second deadline linked to the caller's token covers the
 * whole pass, and each provider gets a 20-second deadline of its own inside it. For unmanaged
 * profiles with a cache batch, a fresh cached copy is used first. Any cached copy serves as a
 * fallback on qualifying download failures, and the batch records what was consumed or newly
 * downloaded.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using System.Threading;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// fetch is dereferenced with the null-forgiving operator whenever a provider is materialized,
    /// so null is only workable when there are no providers. nodeSourcesOnly restricts the work to
    /// the proxies section and skips rendering.
    /// </summary>
    internal static async Task<string> PrepareBytesAsync(StoredProfile profile, ClientSettings settings,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>>? fetch,
        IMrsRuleConverter? converter, CancellationToken ct,
        ProviderMaterialCache.Batch? cache, IReadOnlySet<ProviderSourceId>? nodeRefreshTargets,
        bool nodeSourcesOnly, ProviderRouteFetch? routedFetch = null)
    {
        // Each call builds its own configuration tree, and the loop below mutates it by replacing
        // provider entries.
        var root = PrepareSource(profile, settings).Configuration;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A single 60-second budget is shared by all providers together, not applied to each one.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        // visiting holds the providers currently being materialized. An entry is removed in the
        // finally block, so processing the same section and name again in sequence is not reported
        // as a cycle.
        var visiting = new HashSet<ProviderSourceId>();
        try
        {
            // Node-source providers are processed before rule providers; with nodeSourcesOnly, only
            // node-source providers are processed.
            foreach (var section in new[] { ConfigurationSections.Proxies, ConfigurationSections.ProxyProviders })
            {
                // In node-sources-only mode, only the proxies section is materialized.
                if (nodeSourcesOnly && section != ConfigurationSections.Proxies) continue;
                // A missing section is skipped, but a section that is present and not a JSON
                // object is a configuration error.
                if (root[section] == null) continue;
                if (root[section] is not JsonObject providers)
                    throw new InvalidDataException(L.T("error.app.configuration"));
                // The keys are copied with ToArray because each iteration assigns
                // root[section][name], and changing the object while enumerating it would throw.
                foreach (var name in providers.Select(p => p.Key).ToArray())
                    await MaterializeProviderAsync(section, name, timeout.Token);
            }
        }
        catch (OperationCanceledException oce) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // This only applies when the 60-second deadline fired and the caller did not cancel. A
            // caller's cancellation propagates as a plain OperationCanceledException.
            throw ConnectionRecoveryPolicy.SourceFailure(L.T("profile_error.load_expired"), oce, true);
        }
        // This catches a deadline that expired after the last provider finished, before any
        // rendering work begins.
        timeout.Token.ThrowIfCancellationRequested();
        return nodeSourcesOnly ? root.ToJsonString() : RenderMaterialized(profile, settings, root);

        async Task MaterializeProviderAsync(string section, string name, CancellationToken token)
        {
            // A provider entry that is null, a scalar or an array is rejected.
            if (root[section]![name] is not JsonObject provider)
                throw new InvalidDataException(L.T("profile_error.provider_not_map"));

            var source = new ProviderSourceId(section, name);
            if (!visiting.Add(source)) throw new InvalidDataException(L.T("profile_error.provider_cycle"));
            try
            {
                // Fresh cache is preferred here. The materialized object replaces the declaration
                // under the same section and name.
                root[section]![name] = await DownloadAndMaterializeProviderAsync(section, name, provider, root, profile.IsManaged, true,
                    converter, cache, routedFetch, fetch!, token);
            }
            finally
            {
                visiting.Remove(source);
            }
        }
    }

    /// <summary>
    /// Downloads or reads one provider's body from the cache, checks its size and materializes it.
    /// The caller's token guards the whole method, while providerCts bounds only the network fetch
    /// and the parsing of freshly downloaded bytes.
    /// </summary>
    private static async Task<JsonObject> DownloadAndMaterializeProviderAsync(string section, string name,
        JsonObject provider, JsonObject source, bool managed, bool preferFreshCache, IMrsRuleConverter? converter,
        ProviderMaterialCache.Batch? cache, ProviderRouteFetch? routedFetch,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch, CancellationToken ct)
    {
        // The declaration and the MRS converter requirement are both checked before any cache or
        // network access.
        ValidateHttpProviderDeclaration(section, provider, managed);
        if (Text(provider, P.Format, string.Empty) == P.Mrs && converter == null)
            throw MissingMrsConverter();
        var address = ProviderAddress(Text(provider, P.Url, string.Empty), managed);
        var headers = ProviderHeaders(provider[P.Header]);
        using var providerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20-second per-provider limit is linked to ct, so the overall 60-second deadline
        // still applies on top of it.
        providerCts.CancelAfter(TimeSpan.FromSeconds(20));
        ct.ThrowIfCancellationRequested();

        var freshAt = default(DateTimeOffset);
        // Only unmanaged profiles with a cache batch consult the cache first. Managed profiles
        // always download.
        var bytes = !managed && preferFreshCache && cache != null ? cache.ReadFresh(section, name, provider, out freshAt) : null;
        var fromFreshCache = bytes != null;
        var fromCache = fromFreshCache;
        if (bytes == null)
        {
            try
            {
                var nodeSource = provider["node-source"]?.GetValue<string>();
                // A node-source other than empty or "direct" needs a routed fetch. Inside the
                // catch below, this exception type always allows a cache read and, when nothing is
                // cached, becomes an InvalidDataException carrying its message.
                if (!string.IsNullOrEmpty(nodeSource) && nodeSource != "direct" && routedFetch == null)
                    throw new ProviderRouteUnavailable("Node source route is unavailable.");
                // When a routed fetch exists it handles every provider, including direct ones, and
                // receives the whole source configuration.
                bytes = await AwaitProviderBytesAsync(routedFetch != null
                    ? routedFetch(source, nodeSource, address, headers, providerCts.Token)
                    : fetch(address, headers, providerCts.Token), providerCts.Token);
            }
            catch (Exception ex) when (ex is HttpRequestException or HttpIOException or OperationCanceledException)
            {
                // A cancellation by the caller is never masked by a cache fallback.
                ct.ThrowIfCancellationRequested();
                // Apart from the route case, ProviderCacheDownloadFailure decides from the
                // exception and from whether the 20-second limit fired.
                var useCache = ex is ProviderRouteUnavailable ||
                    ProviderCacheDownloadFailure(ex, providerCts.IsCancellationRequested);
                // The fallback uses Read rather than ReadFresh, so a stale copy is accepted when
                // the network fails.
                bytes = !managed && useCache && cache != null ? cache.Read(section, name, provider, out freshAt) : null;
                if (bytes == null)
                {
                    if (ex is ProviderRouteUnavailable) throw new InvalidDataException(ex.Message, ex);
                    // A cancellation shows the "load expired" text, and any other failure shows
                    // the provider-failed text.
                    throw ConnectionRecoveryPolicy.SourceFailure(ex is OperationCanceledException
                        ? L.T("profile_error.load_expired") : L.T("error.network.rule_provider_failed"), ex, providerCts.IsCancellationRequested);
                }
                // Marking the bytes as cached means the checks below no longer depend on the
                // expired provider deadline.
                fromCache = true;
            }
            catch (IOException)
            {
                // This handles I/O failures that the first filter did not match. They are reported
                // as a data error, with no cache fallback.
                ct.ThrowIfCancellationRequested();
                throw new InvalidDataException(L.T("error.network.rule_provider_failed"));
            }
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            // A fresh download must still fall within its 20-second window. Cached bytes are
            // exempt.
            if (!fromCache) providerCts.Token.ThrowIfCancellationRequested();
            // The fixed cap is 16 × 1024 × 1024 = 16,777,216 bytes.
            if (bytes.Length > 16 * 1024 * 1024)
                throw new InvalidDataException(L.T("profile_error.provider_too_large"));
            // An optional per-provider size-limit, for example "1048576", rejects a 2,000,000-byte
            // body. A zero, negative or unparsable value is ignored.
            if (provider[P.SizeLimit] is { } rawLimit && long.TryParse(rawLimit.ToString(), out var providerLimit)
                && providerLimit > 0 && bytes.Length > providerLimit)
                throw new InvalidDataException(L.T("error.network.provider_size"));

            // Network bytes are decoded as strict UTF-8 because localText is false. Cached bytes
            // are parsed under the caller's token only.
            var provided = await MaterializeProviderBytesAsync(section, provider, bytes, converter,
                fromCache ? ct : providerCts.Token, false);
            ct.ThrowIfCancellationRequested();
            // For managed profiles the batch only records the consumption, timestamped now. The
            // bytes are never added.
            if (managed)
            {
                cache?.Consumed(section, name, provider, DateTimeOffset.UtcNow);
            }
            else if (cache != null)
            {
                // A cached body records its original timestamp, together with whether it came from
                // the fresh read.
                if (fromCache)
                {
                    cache.Consumed(section, name, provider, freshAt);
                    cache.Used(freshAt, fromFreshCache);
                }
                else cache.Add(section, name, provider, bytes);
            }
            return provided;
        }
        finally
        {
            // The buffer is cleared on every exit path, including failures during materialization.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }
}
