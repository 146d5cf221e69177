/*
 * Refreshes node sources. For each proxies and proxy-providers entry, target providers are
 * downloaded from the network first and fall back to a cached copy only on failure. Entries
 * outside the target set must not download, and they are rebuilt from their own inline payload.
 * Every materialized entry is rewritten in place as an inline provider carrying a payload, with
 * url and interval dropped. A proxies entry with a url also waits on MaterializeNodeEndpointAsync
 * under a wall-clock limit. Only fully materialized bodies are added to the cache.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// targets set to null means every provider is a target.
    /// </summary>
    internal static async Task<string> RefreshProviderSourcesAsync(StoredProfile profile, ClientSettings settings,
        string runningConfiguration, Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch,
        IMrsRuleConverter? converter, CancellationToken ct, ProviderMaterialCache.Batch? cache,
        IReadOnlySet<ProviderSourceId>? targets, ProviderRouteFetch? routedFetch)
    {
        var root = PrepareSource(profile, settings).Configuration;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timing.NodeLoadInteractionTimeoutMs);
        var visiting = new HashSet<ProviderSourceId>();
        // The cast assumes the section was already checked to be a JSON object by the loop below.
        JsonObject SourceRoot(string section) => (JsonObject)root[section]!;
        try
        {
            foreach (var section in new[] { ConfigurationSections.Proxies, ConfigurationSections.ProxyProviders })
            {
                if (root[section] == null) continue;
                if (root[section] is not JsonObject providers)
                    throw new InvalidDataException(L.T("error.app.configuration"));
                // The keys are copied first because each provider object is cleared and refilled
                // during the loop.
                foreach (var name in providers.Select(p => p.Key).ToArray())
                    await MaterializeProviderAsync(section, name).ConfigureAwait(false);
            }
            // This catches the overall deadline expiring after the last provider, before
            // rendering.
            timeout.Token.ThrowIfCancellationRequested();
            return RenderMaterialized(profile, settings, root);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new InvalidDataException(L.T("error.network.rule_provider_failed"));
        }

        async Task MaterializeProviderAsync(string section, string name)
        {
            // This local root is the section object and shadows the outer configuration root.
            var root = SourceRoot(section);
            if (root[name] is not JsonObject provider)
                throw new InvalidDataException(L.T("error.app.configuration"));

            // The linked source always follows the overall deadline, and its own limit is only set
            // for target providers.
            using var providerCts = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            var source = new ProviderSourceId(section, name);
            // Protect every backend from recursive graphs before deciding whether
            // this provider owns the refresh target.
            if (!visiting.Add(source)) throw new InvalidDataException(L.T("profile_error.provider_cycle"));
            var inTarget = targets == null || targets.Contains(source);
            try
            {
                // Keep refreshing every real entry of a target provider; only child
                // material belonging to a provider outside that set is suppressed.
                if (!inTarget)
                {
                    ValidateProviderFormat(section, provider);
                    // A non-target entry may not trigger a download. An entry carrying a url, or
                    // whose proxies value is the text "proxies", is refused.
                    if (Text(provider, ConfigurationSections.Proxies, string.Empty) == ConfigurationSections.Proxies ||
                        provider.ContainsKey(P.Url))
                        throw new InvalidDataException(L.T("error.network.provider_download_not_allowed"));
                    await MaterializeAndInlineAsync(section, provider, string.Empty).ConfigureAwait(false);
                    return;
                }

                // This per-provider limit covers the fetch and the inline work that follows it.
                providerCts.CancelAfter(Timing.NodeLoadInteractionTimeoutMs);
                ValidateHttpProviderDeclaration(section, provider, profile.IsManaged);
                if (Text(provider, P.Format, string.Empty) == P.Mrs && converter == null)
                    throw MissingMrsConverter();
                var address = ProviderAddress(Text(provider, P.Url, string.Empty), profile.IsManaged);
                var headers = ProviderHeaders(provider["header"]);
                // On this path the network takes priority; a cached copy is only used when the
                // download fails.
                byte[] bytes;
                try
                {
                    // root.Root walks up from the section object to the whole configuration
                    // document, which is what a routed fetch receives.
                    bytes = await AwaitProviderBytesAsync(routedFetch != null
                        ? routedFetch(root.Root.AsObject(), provider["node-source"]?.GetValue<string>(), address, headers, providerCts.Token)
                        : fetch(address, headers, providerCts.Token), providerCts.Token).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpRequestException or HttpIOException or OperationCanceledException)
                {
                    // A cancellation by the caller is never turned into a cache fallback.
                    ct.ThrowIfCancellationRequested();
                    // The ternary binds after the ||, so either condition enables the cache read.
                    // Freshness is discarded through out _ because any cached copy is acceptable
                    // here.
                    var cached = ex is ProviderRouteUnavailable ||
                        ProviderCacheDownloadFailure(ex, providerCts.IsCancellationRequested)
                        ? cache?.Read(section, name, provider, out _) : null;
                    if (cached == null)
                    {
                        // A route failure with no cache becomes a data error keeping the route
                        // message. Other failures become a source failure that records whether the
                        // provider limit fired.
                        if (ex is ProviderRouteUnavailable) throw new InvalidDataException(ex.Message, ex);
                        throw ConnectionRecoveryPolicy.SourceFailure(ex is OperationCanceledException
                            ? L.T("profile_error.load_expired") : L.T("error.network.rule_provider_failed"),
                            ex, providerCts.IsCancellationRequested);
                    }
                    bytes = cached;
                }
                catch (IOException)
                {
                    ct.ThrowIfCancellationRequested();
                    throw new InvalidDataException(L.T("error.network.rule_provider_failed"));
                }
                try
                {
                    // The section name is passed so that a successful body can be cached under it.
                    await MaterializeAndInlineAsync(section, provider, name, bytes).ConfigureAwait(false);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(bytes);
                }
            }
            catch (OperationCanceledException oce) when (providerCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Only the per-provider limit, not the caller, caused this cancellation, so it is
                // reported as an expired load marked as a timeout.
                throw ConnectionRecoveryPolicy.SourceFailure(L.T("profile_error.load_expired"), oce, true);
            }
            finally
            {
                // Removing the entry in finally lets a later, sequential visit to the same
                // provider proceed.
                visiting.Remove(source);
            }
        }

        // Validates the body, builds the payload array and, for proxies with a url, waits for
        // endpoint materialization. It then caches the bytes and replaces the provider's contents
        // in place with an inline declaration.
        async Task MaterializeAndInlineAsync(string section, JsonObject provider, string name, byte[]? bytes = null)
        {
            ValidateProviderFormat(section, provider);
            ct.ThrowIfCancellationRequested();
            // The fixed addon cap is checked before the optional per-provider size-limit, and both
            // only apply when bytes were supplied.
            if (bytes != null && bytes.Length > Limits.AddonMaterializationBytes)
                throw new InvalidDataException(L.T("error.network.provider_size"));
            if (bytes != null && provider[P.SizeLimit] is { } rawLimit && long.TryParse(rawLimit.ToString(), out var providerLimit)
                && providerLimit > 0 && bytes.Length > providerLimit)
                throw new InvalidDataException(L.T("error.network.provider_size"));

            var type = Text(provider, "type", string.Empty);
            JsonArray payload;
            if (type == "http")
            {
                if (bytes == null) throw new InvalidOperationException();
                // Parsing works on a deep clone, so the declaration is only changed by the rewrite
                // at the end of this method.
                var materialized = await MaterializeProviderBytesAsync(section, provider.DeepClone().AsObject(), bytes,
                    converter, ct, false).ConfigureAwait(false);
                payload = materialized["payload"]!.AsArray();
            }
            else if (type == "inline")
            {
                // An inline provider keeps its declared payload after it has passed the bounded
                // conversion.
                payload = ConfigurationSections.ConvertToleratingBoundedLeaves(provider["payload"], -1);
            }
            else throw new InvalidDataException(L.T("profile_error.provider_type_invalid"));

            // Do not replay a body whose provider file, network entry, graph path,
            // or parser failed in this pass. Only a fully materialized body may
            // become the accepted fallback for a later outage.
            ct.ThrowIfCancellationRequested();
            // Only a proxies entry declared with a url waits on endpoint materialization.
            // Non-target entries with a url were already refused earlier.
            if (section == ConfigurationSections.Proxies && provider.ContainsKey(P.Url))
            {
                // This source is not linked to ct. The limit comes from the uncancellable delay
                // raced below, so it holds even if the endpoint task ignores its token.
                var timeoutOnly = new CancellationTokenSource();
                var endpointTask = MaterializeNodeEndpointAsync(provider, payload, timeoutOnly.Token);
                // Whichever task finishes first decides the outcome. If the delay wins, the
                // endpoint work is cancelled and abandoned.
                if (await Task.WhenAny(endpointTask, Task.Delay(Timing.NodeLoadInteractionTimeoutMs, CancellationToken.None)).ConfigureAwait(false) != endpointTask)
                {
                    timeoutOnly.Cancel();
                    // The abandoned task's exception is read so that it does not surface later as
                    // unobserved.
                    _ = endpointTask.ContinueWith(static t => _ = t.Exception, TaskScheduler.Default);
                    throw new OperationCanceledException("node refresh timeout", null, CancellationToken.None);
                }
                try
                {
                    // Awaiting rethrows any failure from endpoint materialization, so a failed
                    // endpoint prevents caching and the rewrite.
                    await endpointTask.ConfigureAwait(false);
                }
                finally
                {
                    timeoutOnly.Dispose();
                }
            }
            ct.ThrowIfCancellationRequested();
            // A clone is stored because the original buffer is zeroed once this method returns.
            if (bytes != null) cache?.Add(section, name, provider, (byte[])bytes.Clone());
            JsonObject replacement;
            if (type == "http")
            {
                // An http provider becomes inline. For example, {type: http, url, interval: 3600,
                // path} turns into {type: inline, path, payload}.
                replacement = new JsonObject();
                foreach (var entry in provider)
                    if (entry.Key is not (P.Url or P.Interval))
                        replacement[entry.Key] = entry.Value?.DeepClone();
                replacement["type"] = "inline";
            }
            else replacement = (JsonObject)provider.DeepClone();
            // The payload is cloned because a JSON node can belong to only one parent.
            replacement["payload"] = payload.DeepClone();
            // The same object is cleared and refilled, so the section entry that references it now
            // holds the inline form. Each value is cloned again because it is still attached to
            // replacement.
            provider.Clear();
            foreach (var entry in replacement) provider[entry.Key] = entry.Value?.DeepClone();
        }
    }
}
