using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Text;
using Dordator.Client.UI;
using Dordator.Client.Localization;
using YamlDotNet.Core;
using YamlDotNet.RepresentationModel;
using System;
using System.Net.Http;
using Dordator.Shared;
using System.Security.Cryptography;

namespace Dordator.Client.Runtime;
/// <summary>
/// Normalizes imported profile content before it is persisted and prepares
/// the effective configuration that runs at activation time.
/// </summary>
public static partial class ProfilePreparation
{
    const int MaximumBytes = 16777216;
    const int MaximumProviderBytes = 16777216;

    internal static void CheckSubscriptionSource(JsonObject source)
    {
        if ((source[mark.Proxies] is not JsonArray && source[mark.ProxyProviders] is not JsonObject) ||
            (source.ContainsKey(mark.Proxies) && source[mark.Proxies] is not JsonArray) ||
            (source.ContainsKey(mark.ProxyProviders) && source[mark.ProxyProviders] is not JsonObject))
            throw new InvalidDataException(L.T("Subscriptions must contain an array of provider entries, an object of inline nodes, or both."));
    }

    internal static void CheckManagedSubscriptionSource(JsonObject source)
    {
        CheckSubscriptionSource(source);
        if (HasInlineManagedNodes(source)) return;
        if (source[mark.ProxyProviders] is JsonObject providers && providers.Any(static p => !string.IsNullOrWhiteSpace(p.Key)
            && p.Value is JsonObject provider && HasLocalResource(provider))) return;
        throw new InvalidDataException(L.T("Managed subscription does not contain any importable nodes."));
    }

    internal static bool HasInlineManagedNodes(JsonObject source)
    {
        if (!HasLocalResource(source[mark.Proxies])) return source[mark.ProxyProviders] is JsonObject providers && providers.Any(static p => p.Value is JsonObject provider
            && Text(provider, mark.Type, string.Empty) == mark.File && HasLocalResource(provider[mark.Path]));
        return true;
    }
    /// <summary>Normalizes a profile body, preserving supplied rules and groups.</summary>
    public static string Normalize(string input) => ParseImport(input).ToJsonString();

    /// <summary>Parses a supported profile body or recognized node share link into a configuration.</summary>
    public static JsonObject ParseImport(string input)
    {
        // The 16 MiB limit (16777216 bytes) is measured in UTF-8 bytes of the trimmed text, not in
        // characters, so multi-byte input reaches it with fewer characters.
        if (string.IsNullOrWhiteSpace(input) || Encoding.UTF8.GetByteCount(input.Trim()) > MaximumBytes) throw new InvalidDataException(L.T("Profile is empty or too large"));
        var text = input.Trim();
        // Blank lines and lines starting with '#' are dropped before detection, so a commented
        // header above share links does not stop them being read as links.
        var shareLines = text.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith('#')).ToArray();
        // Only the first remaining line decides the format: a scheme followed by "//", or a bare
        // "//", sends every line down the share-link path. The one-second regex timeout bounds
        // matching time on hostile input.
        if (shareLines.Length > 0 && Regex.IsMatch(shareLines[0], @"^(?:[a-z][a-z0-9+.-]*:)?//", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)))
        {
            var imported = new JsonArray();
            // The exported priority and its flag are passed by reference across all lines, so a
            // value set while parsing one line carries into the lines after it.
            long exportedPriority = 0;
            bool hasExportedPriority = false;
            for (var lineIndex = 0; lineIndex < shareLines.Length; lineIndex++)
            {
                try
                {
                    foreach (var node in ParseShareLinks(shareLines[lineIndex], null, ref exportedPriority, ref hasExportedPriority)) imported.Add(node);
                }
                catch (Exception ex) when (ex is InvalidDataException or FormatException or ArgumentException or JsonException)
                {
                    // Line numbers in the message are one-based. The inner message is appended
                    // only for InvalidDataException; other parse failures report just the line
                    // number.
                    throw new InvalidDataException(L.F("Share line {0} is invalid", lineIndex + 1) + (ex is InvalidDataException ? ": " + ex.Message : string.Empty));
                }
            }
            // Share links are the only import that renames duplicate names instead of rejecting
            // them, since separate links often reuse one label.
            var configuration = NodeConfiguration(imported, true);
            // The size is checked again after conversion because the generated configuration can
            // be larger than the link text it came from.
            if (Encoding.UTF8.GetByteCount(configuration.ToJsonString()) > MaximumBytes) throw new InvalidDataException(L.T("Profile is too large"));
            return configuration;
        }
        // Base64 is tried only for text that cannot be JSON and has no colon, because encoded node
        // lists contain no ':' while YAML, JSON and links do.
        if (!text.StartsWith('{') && !text.StartsWith('[') && !text.Contains(':'))
        {
            var decoded = TryBase64(text);
            // The decoded text must contain a newline before it is parsed again, so a single
            // encoded token is not taken for a node list. The recursive call applies the size
            // limit again.
            if (decoded != null && decoded.Contains('\n')) return ParseImport(decoded);
        }
        if (text.StartsWith('['))
        {
            // Inline JSON node arrays are untrusted remote payloads too; keep
            // their nesting depth on the same bounds as provider payloads.
            var nodes = (JsonNode.Parse(text, null, new JsonDocumentOptions { MaxDepth = 40 }) as JsonArray)
                ?? throw new InvalidDataException(L.T("Profile must be a YAML object, node array, base64 node links or share links"));
            return NodeConfiguration(nodes, false);
        }
        if (text.StartsWith("ssd://", StringComparison.Ordinal))
        {
            var document = ProfileRepository.Parse("servers:\n" + string.Join('\n', text.Split('\n').Select(line => "- " + line)));
            return NodeConfiguration(document[mark.Proxies] as JsonArray ?? throw new InvalidDataException(L.T("Profile must be a YAML object, node array, base64 node links or share links")), false);
        }
        var source = ProfileRepository.Parse(text);
        // A lone object that has a name and a type and none of the top-level sections is treated
        // as a single node, not as a profile.
        if (source[mark.Name] is JsonValue && source[mark.Type] is JsonValue && new[] { mark.Proxies, mark.ProxyProviders, mark.ProxyGroups, mark.Rules }.All(name => !source.ContainsKey(name)))
        {
            var servers = source.DeepClone();
            return NodeConfiguration(new JsonArray(servers), false);
        }
        // This runs after the single-node check, so an object that has none of these sections and
        // is not one node is rejected here.
        if (new[] { mark.Proxies, mark.ProxyProviders, mark.ProxyGroups, mark.Rules }.All(name => !source.ContainsKey(name)))
            throw new InvalidDataException(L.T("Profile must define at least one of proxies, proxy-providers, tunnels or listeners"));
        // Only the proxies array is validated here, with duplicates rejected. Providers, groups
        // and rules are passed through as supplied.
        if (source[mark.Proxies] is { } proxies) if (proxies is not JsonArray nodeArray) throw new InvalidDataException(L.T("Profile proxies field must be a node array")); else ValidateNodes(nodeArray, false);
        return source;
    }

    /// <summary>
    /// Wraps bare nodes in a runnable profile: one select group that lists every node followed by
    /// the direct outbound, and one match rule.
    /// </summary>
    static JsonObject NodeConfiguration(JsonArray nodes, bool renameDuplicates)
    {
        // An empty node list is rejected, so the generated group never holds only the direct
        // entry.
        if (nodes.Count == 0) throw new InvalidDataException(L.T("Profile imported no runnable nodes"));
        // Validation renames and rewrites entries in place, so it works on a clone and leaves the
        // caller's array unchanged.
        var proxies = (JsonArray)nodes.DeepClone();
        ValidateNodes(proxies, renameDuplicates);
        // Names are read after validation so the group lists the final names, including any
        // renamed duplicates.
        var names = new JsonArray([.. proxies.Select(x => JsonValue.Create(x[mark.Name]!.GetValue<string>()))])
        {
            mark.Direct
        };
        return new()
        {
            [mark.Proxies] = proxies,
            [mark.ProxyGroups] = new JsonArray(new JsonObject { [mark.Name] = mark.Proxy, [mark.Type] = mark.Select, [mark.Proxies] = names }),
            [mark.Rules] = new JsonArray(mark.Match)
        };
    }

    static void ValidateNodes(JsonArray nodes, bool renameDuplicates)
    {
        // The built-in direct and reject names are reserved from the start, so a node with either
        // name counts as a duplicate.
        var names = new HashSet<string>(StringComparer.Ordinal) { mark.Direct, mark.Reject };
        var renamedNames = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var node in nodes)
        {
            // A non-object entry, or one whose type is missing or not a scalar, stops the whole
            // import.
            if (node is not JsonObject item || item[mark.Type] is not JsonValue) throw new InvalidDataException(L.T("Profile duplicate or unsupported node entry"));
            var nodeName = Text(item, mark.Name, string.Empty);
            // Names are trimmed only in rename mode. In strict mode a name with surrounding spaces
            // is kept exactly as given.
            if (renameDuplicates) nodeName = nodeName.Trim();
            // Names that are blank or contain control characters are rejected, since they cannot
            // be shown or referenced safely in groups.
            if (string.IsNullOrWhiteSpace(nodeName) || nodeName.Any(char.IsControl)) throw new InvalidDataException(L.T("Profile contains incomplete node data"));
            if (!names.Add(nodeName))
            {
                if (!renameDuplicates) throw new InvalidDataException(L.T("Subscription contained duplicate node names"));
                var baseName = nodeName;
                // Numbering starts at 2 and resumes from the last ordinal used for the same base
                // name. Three nodes named "A" become "A", "A 2" and "A 3".
                var nextOrdinal = renamedNames.GetValueOrDefault(baseName, 2);
                // The loop skips ordinals already taken, for example by a node that was originally
                // named "A 2".
                do nodeName = baseName + ' ' + nextOrdinal++;
                while (!names.Add(nodeName));
                renamedNames[baseName] = nextOrdinal;
            }
            // The name is always written back, so trimming and renaming end up in the node itself.
            item[mark.Name] = nodeName;
            // The local port is parsed again as an integer from 1 to 65535, so a quoted port
            // string is stored as a number.
            if (item[mark.SsLocalPort] is { } portValue) item[mark.SsLocalPort] = Integer(portValue.ToString(), mark.SsLocalPort, 1, 65535);
        }
    }

    internal static async Task<string> PrepareBytesAsync(StoredProfile profile, ClientSettings settings, Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> fetch, IMrsRuleConverter converter, CancellationToken ct, ProviderMaterialCache.Batch? cache = null, ProviderRouteFetch? routedFetch = null, bool nodeSourcesOnly = false)
    {
        var root = ParseImport(profile.Content);
        var provider = ManagedConfigurationPolicy.ExtractSubscription(root);
        if (!profile.AutoInjectSubscriptionParameters)
        {
            return RenderMaterialized(
                profile,
                settings,
                ConfigurationEditing.ApplyChains(root, profile.Chains, false, null).Configuration);
        }
        // The subscription URL is checked before any provider container is created or anything is
        // downloaded.
        if (provider != null) ValidateSubscriptionDownload(provider.Url);
        if (root[mark.ProxyProviders] is not JsonObject targetProviders) root[mark.ProxyProviders] = targetProviders = new JsonObject();
        string? sourceText = null;
        JsonObject? sourceConfiguration = null;
        HashSet<string>? owned = null;
        // A local managed update skips the remote download and uses the content already stored.
        // Every other case gets source text here.
        if (!(provider != null && profile.UpdateAction == ManagedUpdateAction.Local))
        {
            sourceText = provider != null
                ? await HttpClientSubscriptionSource.FetchTextAsync(provider.Url, MergeHeaders(provider.Headers, profile.Headers), TimeSpan.FromSeconds(45), false, false, profile.UpdateUserAgent, ct).ConfigureAwait(false)
                : HttpClientSubscriptionSource.Mihomo.NormalizeManagedContentOrThrow(profile.Content) ?? throw new InvalidDataException(L.T("Profile is empty or invalid"));
            // Chains are applied to the fetched source before its providers are attached, so
            // provider names match what the chains refer to.
            sourceConfiguration = ConfigurationEditing.ApplyChains(ParseImport(sourceText), profile.Chains, false, null).Configuration;
        }
        await HttpClientSubscriptionSource.DownloadProviderResourcesAsync(sourceConfiguration, MergeHeaders(provider?.Headers ?? [], profile.Headers), TimeSpan.FromSeconds(45), false, false, profile.UpdateUserAgent, ct).ConfigureAwait(false);
        // This is reached only when a provider exists, and it dereferences cache, so callers with
        // a managed subscription must pass a batch.
        if (provider != null) foreach (var lease in cache!.Values) await HttpClientSubscriptionSource.PermitIntegrityForCacheLeaseAsync(lease, TrustedInputKind.Subscription).ConfigureAwait(false);
        if (!(provider != null && profile.UpdateAction == ManagedUpdateAction.Local))
        {
            await ManagedProviderPreparation.AttachUntrustedProvidersAsync(sourceConfiguration!, async (section, name, resource) =>
            {
                // Providers that the user replaced with a file resource of the same section and
                // name keep the user's file and are not overwritten.
                if (profile.FileResources is { Count: > 0 } resources && resources.Any(r => r.Section == section && r.Name == name)) return;
                // The subscription-provider snapshot is created once on first use and shared by
                // all later merges in this pass.
                var subscription = sourceConfiguration![mark.SubscriptionProvider] as JsonObject ?? new JsonObject { [mark.SnapshotSchema] = "managed.subscriptionProvider/1" };
                sourceConfiguration[mark.SubscriptionProvider] = subscription;
                ManagedProviderPreparation.MergeProvider(section, name, resource, targetProviders, subscription, profile.FileResources);
            }, "prepare.activeProvider", "prepare.workingCachePersist", "prepare.activeProviderUserInfo", ct).ConfigureAwait(false);
            if (profile.FileResources is { Count: > 0 } resourcesForMerge)
                ManagedProviderPreparation.MergeProtected(targetProviders, root, resourcesForMerge, mark.SubscriptionProvider);
        }
        string? refreshedText = provider == null ? null : await SubscriptionService.ConvertToYamlAllowingPreviousProvider(sourceText!);
        // Node-source-only refreshes use a fixed direct-mode base. Otherwise unmanaged profiles
        // use their own normalized content, and managed ones use the converted download.
        string configurationMode = nodeSourcesOnly ? mark.directMode
            : provider == null
            ? profile.IsManaged ? HttpClientSubscriptionSource.Mihomo.NormalizeManagedContentOrThrow(profile.Content)! : HttpClientSubscriptionSource.Mihomo.NormalizeSource(profile.Content)!
            : refreshedText!;
        bool localManaged = provider != null && profile.UpdateAction == ManagedUpdateAction.Local;
        var baseConfiguration = ParseImport(configurationMode);
        if (nodeSourcesOnly)
        {
            // Nodes without a name are left out of the route group.
            var nodes = ((JsonArray?)baseConfiguration[mark.Proxies])?.Select(n => n?[mark.Name]?.GetValue<string>() ?? "").Where(n => n != "").ToArray() ?? [];
            // include-all is switched off only when explicit nodes exist, so groups are not left
            // empty.
            if (nodes.Length > 0) foreach (var group in baseConfiguration[mark.ProxyGroups] as JsonArray ?? [])
                {
                    if (group is JsonObject o && o[mark.IncludeAll] is JsonValue includeAll && includeAll.TryGetValue(out bool value) && value) o[mark.IncludeAll] = false;
                }
            foreach (var group in baseConfiguration[mark.ProxyGroups] as JsonArray ??  [])
                if (group is JsonObject o && o[mark.Type] is JsonValue type && type.ToString() == mark.LoadBalance) o[mark.IncludeAll] = false;
            if (baseConfiguration[mark.ProxyGroups] is not JsonArray) baseConfiguration[mark.ProxyGroups] = new JsonArray();
            ((JsonArray)baseConfiguration[mark.ProxyGroups]!).Add(new JsonObject { [mark.Name] = ProviderRouteFetch.GroupName, [mark.Type] = mark.Select, [mark.Proxies] = new JsonArray(nodes.Select(n => (JsonNode)JsonValue.Create(n)!).ToArray()) });
            ((JsonArray)(baseConfiguration[mark.ProxyGroups] ??= new JsonArray())).Add(new JsonObject { [mark.Name] = ProviderRouteFetch.TrafficGroupName, [mark.Type] = mark.Select, [mark.Proxies] = new JsonArray(JsonValue.Create(ProviderRouteFetch.GroupName), JsonValue.Create(mark.Direct)) });
            baseConfiguration[mark.Rules] = new JsonArray(ProviderRouteFetch.TrafficRule, mark.Match);
        }
        if (!(provider != null && profile.UpdateAction == ManagedUpdateAction.Local))
            await SubscriptionService.ApplyPreviousProviderSnapshotsAsync(refreshedText!, baseConfiguration, ct)!;
        // Rule sets are materialized only for full preparation. A node-source refresh needs no
        // rule resources.
        if (!nodeSourcesOnly) await RuleSetMaterializer.MaterializeAsync(
            baseConfiguration,
            ParseImport(profile.Content),
            settings.RuleGlobalCachePolicy,
            new RuleSetUpdateScope(settings.RuleSetUpdatePolicies) { Me = settings.MeSettings },
            routedFetch.CreateResourceFetch(fetch),
            converter,
            settings.RuleSetFilepath,
            ct,
            (!localManaged
                ? provider?.Headers.FirstOrDefault(header => header.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase)).Value?.FirstOrDefault()
                : refreshedText != null && ManagedConfigurationIntegrity.Verify(refreshedText, out var signedHeaders) ? signedHeaders["User-Agent"] : profile.ManagedUpdateStatus is { Length: > 0 } user && user != "local" && user != "Server default" ? user : null) ?? ProviderRouteFetch.ClientUserAgent,
            profile,
            localManaged ? refreshedText : null)!;
        if (sourceConfiguration != null)
        {
            // Ownership is recorded only when source content was fetched in this pass. Otherwise
            // it stays null and nothing is marked as owned.
            owned = [];
            if (sourceConfiguration[mark.ProxyProviders] is { } ownedProviders)
                ManagedProtectedResources.MergeOwnership(targetProviders, ownedProviders, mark.ProxyProvider, owned);
            if (sourceConfiguration[mark.RuleProviders] is { } ownedRuleProviders)
                ManagedProtectedResources.MergeOwnership(targetProviders, ownedRuleProviders, mark.RuleProvider, owned);
        }
        JsonObject cacheOwnership;
        var configuration = ManagedProviderCacheRetention.ApplyWithOwnership(
            ManagedConfigurationPolicy.AttachSubscription(ManagedConfigurationPolicy.TransformForApplication(
            baseConfiguration,
            settings.ManagedSettingPolicies,
            settings.MeSettings,
            root[mark.SubscriptionProvider]?.GetValue<string>()), null), owned, profile.FileResources, cache?.Entries, provider != null, out cacheOwnership);
        // Cache ownership is written only when at least one entry is owned, so an empty section
        // never appears.
        if (cacheOwnership.Count > 0) configuration[mark.CacheOwnership] = cacheOwnership;
        AttachInlineResultStatuses(configuration, settings.ProxyRateUnit);
        AttachUrlTestSettings(configuration, settings);
        // Chains are applied again on the final configuration because the policy and retention
        // steps above rebuild it from the unchained base.
        var effective = ConfigurationEditing.ApplyChains(configuration, profile.Chains, false, null).Configuration;
        if (localManaged) ManagedProviderPreparation.ConfigureRefresh(effective, profile, ct, cache, nameof(PrepareBytesAsync), nodeSourcesOnly ? TimeSpan.Zero : null, usePreviousProviderSnapshots: false);
        // Providers are recorded only when there is no stored subscription provider. That case is
        // refreshed through the snapshot path instead.
        if (cache != null && provider != null && root[mark.SubscriptionProvider] == null)
            ManagedProviderPreparation.RecordProviders(effective, profile, cache.Entries, nodeSourcesOnly ? TimeSpan.Zero : null, nameof(PrepareBytesAsync));
        if (provider == null)
        {
            AttachRefreshIntervals(configuration, 0, 0);
            ManagedConfigurationPolicy.AttachStatus(configuration, new()
            {
                Handling = profile.LastUpdateUtc == null ? "source" : profile.UpdateAction.ToString().ToLowerInvariant(),
                Result = "source",
                SuccessfulConfigurationSha256 = profile.LastSuccessfulContent == null ? null : ConfigurationDigest.Sha256Nullable(profile.LastSuccessfulContent)
            });
        }
        return RenderMaterialized(profile, settings, effective);
    }

    /// <summary>
    /// Chains are applied once more here before custom routing rules, so rules can refer to nodes
    /// created by chains.
    /// </summary>
    static string RenderMaterialized(
        StoredProfile profile,
        ClientSettings settings,
        JsonObject root)
    {
        var configuration = CustomRoutingRules.ApplyRules(
            ConfigurationEditing.ApplyChains(root, profile.Chains, false, null).Configuration,
            settings.ActiveCustomRules,
            profile.IsManaged);
        return ProfileRepository.Render(
            profile with { Content = configuration.ToJsonString() },
            settings);
    }

    /// <summary>Compares the configuration which is running with a freshly materialized configuration to determine whether the resulting proxies have changed.</summary>
    internal static string? RebuildProviderChains(
        StoredProfile profile,
        ClientSettings settings,
        string runningConfiguration,
        string refreshedConfiguration)
    {
        // Only enabled chains that exit through a provider and have no fixed exit node are
        // affected by a provider refresh.
        var providerChains = profile.Chains
            .Where(r => r.IsEnabled && r.ExitNodeJson is "" && r.ExitProvider != null).ToArray();
        if (providerChains.Length == 0) return null;

        var running = JsonNode.Parse(runningConfiguration)!.AsObject();
        var candidate = JsonNode.Parse(refreshedConfiguration)!.AsObject();
        // A rebuild is needed only if at least one such chain exits through a subscription
        // provider.
        if (!providerChains.Any(rule => rule.ExitProvider!.StartsWith("subscription:"))) return null;
        var resources = PrepareSource(profile, settings).Configuration;
        foreach (var name in new[] { mark.ProxyProviders, mark.RuleProviders })
        {
            var provider = candidate[name];
            if (provider != null) resources[name] = provider.DeepClone();
        }
        var result = RenderMaterialized(profile, settings, resources);
        // Returns null when the rebuilt proxies equal the running ones, so the caller can skip a
        // reload.
        return JsonNode.DeepEquals(running[mark.Proxies], JsonNode.Parse(result)![mark.Proxies]) ? null : result;
    }

    internal static bool HasHttpNodeSources(string content)
    {
        try
        {
            var root = ParseImport(content);
            return root[mark.ProxyProviders] is JsonObject providers && providers.Any(p =>
                p.Value is JsonObject provider && Text(provider, mark.Type, string.Empty) == mark.Http);
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or YamlException or InvalidOperationException) { return false; }
    }

    internal static bool HasHttpNodeSources(StoredProfile profile, ClientSettings settings)
    {
        try
        {
            var owned = OwnedFileSourceIds(profile);
            var root = PrepareSource(profile, settings).Configuration;
            return root[mark.ProxyProviders] is JsonObject providers && providers.Any(p =>
                p.Value is JsonObject provider && Text(provider, mark.Type, string.Empty) == mark.Http
                && !owned.Contains(new(mark.ProxyProviders, p.Key)));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException or YamlException or InvalidOperationException)
        {
            // If preparation fails, the profile still counts as having HTTP sources when it owns
            // file-backed proxy providers.
            try { return OwnedFileSourceIds(profile).Any(id => id.Section == mark.ProxyProviders); }
            catch (Exception fallback) when (fallback is InvalidDataException or JsonException or YamlException or InvalidOperationException) { return false; }
        }
    }

    internal static HashSet<ProviderSourceId> OwnedFileSourceIds(StoredProfile profile)
        => profile.FileResources is { Count: > 0 }
            ? [.. ProfileFileResources.Active(profile, ParseImport(profile.Content)).Select(r => new ProviderSourceId(r.Section, r.Name))]
            : [];

    /// <summary>Re-downloads provider (node) sources only, bypassing TTL cache.</summary>
    internal static Task<string> RefreshNodeSourcesAsync(
        StoredProfile profile,
        string runningConfiguration,
        Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<string>> fetch,
        CancellationToken ct)
        => RefreshNodeSourcesAsync(profile, ClientProfileSettingsMapper.Current(), runningConfiguration, fetch, ct);

    internal static async Task<string> RefreshNodeSourcesAsync(
        StoredProfile profile, ClientSettings settings, string runningConfiguration,
        Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<string>> fetch,
        CancellationToken ct, ProviderMaterialCache.Batch? cache = null, IReadOnlySet<string>? names = null,
        ProviderRouteFetch? routedFetch = null)
    {
        var source = PrepareSource(profile, settings).Configuration;
        var owned = OwnedFileSourceIds(profile);
        if (source[mark.ProxyProviders] is not JsonObject providers) return runningConfiguration;
        // Include TTL-retained overlay-owned files, not just their current provider entries.
        bool rescue = owned.Count > 0;
        var candidates = providers.Where(p => (rescue || p.Value is JsonObject o
            && Text(o, mark.Type, string.Empty) == mark.Http && Text(o, mark.Url, string.Empty).Contains("://"))
            && (new ProviderSourceId(mark.ProxyProviders, p.Key).Equals(ProviderRouteFetch.Current) || (names?.Contains(p.Key) ?? !owned.Contains(new(mark.ProxyProviders, p.Key))))).ToArray();
        if (candidates.Length == 0) return runningConfiguration;
        // The elapsed time passed on is measured from here to the call below, so it covers restore
        // preparation.
        DateTime retentionStarted = DateTime.UtcNow;
        var rescued = await ManagedProviderCacheRetention.RescueAsync(async provider =>
        {
            // Each provider is downloaded on its own in a single-entry object, so one failure does
            // not affect the others.
            var target = new JsonObject((KeyValuePair<string, JsonNode?>[])[KeyValuePair.Create(provider.Key, (JsonNode?)provider.Value!.DeepClone())]);
            if (cache != null) await DownloadProvidersAsync(target, ct, cache, allowCachedFallback: true, configuredTimeout: TimeSpan.FromSeconds(profile.SubscriptionUpdateTimeoutSeconds));
            else await HttpClientSubscriptionSource.DownloadProviderResourcesAsync(
                target, profile.Headers, TimeSpan.FromSeconds(profile.SubscriptionUpdateTimeoutSeconds),
                false, false, profile.UpdateUserAgent, ct, allowCachedFallback: true);
            return target[mark.ProxyProviders] is JsonObject result && result.ContainsKey(provider.Key) ? (JsonNode?)result[provider.Key]!.DeepClone() : null;
        }, providers, candidates.ToDictionary(p => p.Key, SubscriptionService.SourceSha256, StringComparer.Ordinal), await PrepareMihomoRestoreAsync(profile, settings, routedFetch), DateTime.UtcNow - retentionStarted, ct);
        var effectiveProviders = (JsonObject)providers.DeepClone();
        var rebuilt = string.Empty;
        // A rebuild is needed when rescue reports a change or returns a different provider object.
        if (rescued.Changed || !ReferenceEquals(rescued.Value, providers))
        {
            var configuration = source.DeepClone().AsObject();
            configuration[mark.ProxyProviders] = (JsonObject)rescued.Value.DeepClone();
            // Protected providers are put back from the stored profile, so rescued data never
            // replaces user-owned entries.
            ManagedProtectedResources.PreserveProtectedProviders(ParseImport(ProfileRepository.Render(profile.Content)), configuration, owned);
            rebuilt = RenderMaterialized(profile, settings, configuration);
            effectiveProviders = (JsonObject)ParseImport(rebuilt)[mark.ProxyProviders]!;
        }
        foreach (var item in rescued.Removed)
        {
            var resource = item.Value!.AsObject();
            // Removed providers are reset in the running core before their cached material is
            // replaced.
            await NativeMihomoClient.Instance.ResetAsync(mark.ProxyProviders, item.Key, ct, timeout: TimeSpan.FromSeconds(10));
            await ProviderMaterialCache.ReplaceAsync(item.Key, mark.ProxyProviders, resource, ct, routedFetch?.Scope, MaximumProviderBytes);
        }
        bool memberRebuilt = false;
        foreach (var group in rescued.RemovedGroups)
        {
            // Each group starts again from the running configuration, so a rejected restore leaves
            // no partial edits behind.
            var configuration = ParseImport(runningConfiguration);
            if (configuration[mark.ProxyGroups] is not JsonArray groups) continue;
            var index = groups.Select(g => g?[mark.Name]?.GetValue<string>()).ToList().IndexOf(group.Key);
            if (index < 0) continue;
            groups[index] = group.Value.DeepClone();
            string from = ProfileRepository.Render(profile.Content);
            string content = ConfigurationEditing.ApplyChains(ParseImport(from), profile.Chains, false, null).Configuration.ToJsonString();
            var knownProviders = new JsonObject();
            await ProviderRouteFetch.DownloadResolvedAsync(ParseImport(content), knownProviders, settings.MeSettings, (url, headers) => fetch(url, headers, ct)!, ct, routedFetch);
            ManagedProviderCacheRetention.PreserveMembers(ParseImport(content), knownProviders);
            content = CustomRoutingRules.ApplyRules(ParseImport(content), settings.ActiveCustomRules, profile.IsManaged).ToJsonString();
            var rendered = ProfileRepository.Render(profile with { Content = content }, settings);
            // The rebuilt profile is adopted only if it passes core validation. Otherwise the
            // group is reverted and the error is logged in redacted form.
            if (HttpClientSubscriptionSource.Mihomo.TryValidate(rendered, out var error))
            {
                rebuilt = rendered;
                memberRebuilt = true;
            }
            else
            {
                groups[index] = configuration[mark.ProxyGroups]?[index]?.DeepClone();
                Logs.Log("Transient provider group restore rejected: " + Redaction.Redact(error));
            }
        }
        var scanned = FullProfileRefresh.ScanChangedLocalHttpProviders(rebuilt.Length == 0 ? source : ParseImport(rebuilt), owned, providers);
        var verified = await FullProfileRefresh.VerifyNativeManagedContentAsync(scanned!, ct);
        // Without a rescue change, a change still counts when a rebuilt member group kept the same
        // provider object, or when verified content validates.
        var changed = rescued.Changed || ReferenceEquals(rescued.Value, providers) && memberRebuilt || verified.Count > 0 && HttpClientSubscriptionSource.Mihomo.TryValidate(scanned!, out _);
        var after = changed ? ConfigurationEditing.ApplyChains(scanned!, profile.Chains, false, null).Configuration.ToJsonString() : string.Empty;
        foreach (var fetched in verified)
        {
            var (_, resource) = fetched.Value;
            await ProviderMaterialCache.ReplaceAsync(fetched.Url, fetched.Section, resource, ct, fetched.Scope);
        }
        int rulesetCount = verified.Count(fetched => fetched.Section == mark.RuleProviders);
        // The loop runs once per verified rule set and stops when nothing has been rebuilt. A
        // materialized result is kept only if it validates.
        for (int i = 0; i < rulesetCount && rebuilt.Length > 0; i++)
            rebuilt = RuleSetMaterializer.AssignMaterialized(ParseImport(rebuilt), ParseImport(rebuilt)[mark.RuleProviders]!) is { } materialized
                    && HttpClientSubscriptionSource.Mihomo.TryValidate(materialized, out _) ? ProfileRepository.Render(profile with { Content = materialized.ToJsonString() }, settings) : rebuilt;
        // The empty fetch delegate marks a providers-only refresh. Only a full fetch may switch to
        // an exact configuration.
        bool fullConfiguration = fetch != ProviderRouteFetch.EmptyAsync;
        var mode = fullConfiguration && changed && memberRebuilt
            ? PatchMode.ExactConfiguration
            : ConfigurationEditing.SelectPatchMode(profile.Content, owned);
        if (changed)
        {
            var verification = new JsonObject();
            foreach (var item in verified) ManagedProviderCacheRetention.AddExactConfigurationProof(verification, item.Section ?? ProxyRouteProvider.Section(item.Scope, widen: false), item.Name ?? item.Url, item.Url, item.Bytes);
            if (fullConfiguration && memberRebuilt)
            {
                var exact = ParseImport(rebuilt);
                // The exact configuration takes providers from the rescue and groups from the
                // chained scan, which overrides the running ones.
                exact[mark.ProxyProviders] = effectiveProviders.DeepClone();
                exact[mark.ProxyGroups] = ParseImport(after)[mark.ProxyGroups]?.DeepClone();
                rebuilt = exact.ToJsonString();
            }
            else rebuilt = SubscriptionService.RenderPatchedDocument(ParseImport(rebuilt), rebuilt, after, mode, verification);
        }
        // On the traffic route, with every refresh target present, route providers are rebuilt on
        // top of the running groups. This keeps live selections.
        if (ProviderRouteFetch.IsTraffic(ProxyRoutes.Current) && NodeRefreshTargets(profile, settings).All(id => providers.ContainsKey(id.Name)))
        {
            var configuration = ParseImport(string.IsNullOrWhiteSpace(rebuilt)
                ? runningConfiguration
                : rebuilt);
            configuration[mark.ProxyGroups] = ParseImport(runningConfiguration)[mark.ProxyGroups]?.DeepClone();
            var trafficRoute = new ProxyRoute(ProviderRouteFetch.TrafficGroupName, ReloadSubscriptionFirst: false);
            foreach (var routeSource in ProviderRouteFetch.RouteSources(settings.MeSettings, out bool widen))
                if (ProfileGraph.RemoveProvider(configuration, ProxyRouteProvider.Section(routeSource, widen)))
                    ProviderRouteFetch.AddProvider(configuration, routeSource, settings.MeSettings);
            foreach (var group in FixedProxyRoutes.Means(configuration))
                if (ProfileGraph.RemoveProvider(configuration, ProxyRouteProvider.FixedChainSection(group)))
                    FixedProxyRoutes.AddUnwrappedChainProvider(configuration, group, new(ProviderRouteFetch.DownloadBytesAsync), ProviderRouteFetch.MaximumBytes);
            ProxyRoutes.AddResidentSelections(configuration, ClientProfileSettingsMapper.Current(settings));
            rebuilt = ConfigurationEditing.ApplyChains(configuration, profile.Chains, false, rebuilt).Configuration.ToJsonString();
            trafficRoute.Protect();
        }
        else if (rebuilt.Length > 0 && ProxyRoute.Current.SignificantlyDiffers(ProxyRoute.Saved))
        {
            var configuration = ParseImport(rebuilt);
            ProxyDiagnosticVerification.RemoveTransientRules(configuration);
            string needed = ProxyRouteRuntime.SelectionGroup(configuration) ?? ProxyRoute.RuntimeGroupFor(ProxyRoutes.Current);
            // A direct target never replaces a fixed group that the running configuration already
            // selects.
            if (needed == ProxyRoute.DirectGroupName && JsonNode.Parse(runningConfiguration) is JsonObject directRunning
                && ProxyRouteRuntime.SelectionGroup(directRunning) is { } directRunningGroup)
                // Never regress a live fixed route merely because persistence favors direct.
                needed = directRunningGroup;
            if (needed != (ProxyRouteRuntime.SelectionGroup(configuration) ?? ProxyRouteRuntime.WholeConnectionsGroup))
            {
                var running = JsonNode.Parse(runningConfiguration)!.AsObject();
                configuration[mark.ProxyGroups] = running[mark.ProxyGroups]?.DeepClone();
                try
                {
                    string aligned = ProxyRouteRuntime.AlignConfigurationWithRoute(configuration, ProxyRoutes.Current);
                    after = aligned;
                    rebuilt = SubscriptionService.RenderPatchedDocument(configuration, rebuilt, aligned, mode, null);
                }
                catch (InvalidOperationException ex)
                {
                    bool fixedChain = ProxyRoute.IsFixedChain(ProxyRoutes.Current);
                    Logs.WriteNotice((fixedChain ? "Manual route alignment withheld for a transient provider-selection patch: "
                        : "Manual proxy-route restoration update withheld from a transient provider-selection patch: ")
                        + ex.Message);
                    // If alignment fails, the running configuration is patched instead and the
                    // rebuilt one is dropped.
                    return SubscriptionService.RenderPatchedDocument(ParseImport(runningConfiguration),
                        runningConfiguration, after, mode, null);
                }
            }
        }
        // An empty rebuild means nothing changed, so the running configuration is returned
        // unchanged.
        return rebuilt.Length == 0 ? runningConfiguration : rebuilt;
    }

    internal static HashSet<ProviderSourceId> NodeRefreshTargets(StoredProfile profile, ClientSettings settings)
    {
        var providers = PrepareSource(profile, settings).Configuration[mark.ProxyProviders] as JsonObject;
        var owned = OwnedFileSourceIds(profile);
        return [.. providers != null
            ? providers.Where(pair => pair.Value is JsonObject provider
                && Text(provider, mark.Type, string.Empty) == mark.Http
                && !owned.Contains(new(mark.ProxyProviders, pair.Key)))
                .Select(pair => new ProviderSourceId(mark.ProxyProviders, pair.Key))
            : []];
    }

    /// <summary>
    /// True only when some enabled chain enters through a provider and some chain uses a node from
    /// the refreshed targets.
    /// </summary>
    internal static bool RefreshesProviderEntryChain(StoredProfile profile, IReadOnlySet<ProviderSourceId> targets)
        => profile.Chains.Any(r => r.IsEnabled && r.EntryProvider != null)
            && profile.Chains.Any(r => Chains.RuleNodes(r).Any(id => targets.Contains(id)));

    internal static bool ProviderChainNeedsRestart(StoredProfile profile, string runningConfiguration, string rebuiltConfiguration)
    {
        var before = CoreConfigurationPolicy.Validate(runningConfiguration);
        // A payload change the core policy rejects needs a restart.
        try { CoreConfigurationPolicy.ValidateProviderPayloadChange(before, rebuiltConfiguration); }
        catch (InvalidDataException) { return true; }
        return profile.Chains
            .Where(rule => rule.IsEnabled && rule.EntryProvider != null)
            .Any(rule => !JsonNode.DeepEquals(JsonNode.Parse(runningConfiguration)![mark.ProxyProviders]![rule.EntryProvider!.Split(':')[1]],
                ProfileRepository.Render(profile.Content) is var source && source.Length > 0 ? ParseImport(source)[mark.ProxyProviders]![rule.EntryProvider.Split(':')[1]] : null));
    }

    static async Task<JsonObject> FetchProviderBytesAsync(string section, JsonObject provider, bool managed,
        Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> fetch,
        IMrsRuleConverter converter, CancellationToken ct, string name = "",
        ProviderMaterialCache.Batch? cache = null, bool preferFreshCache = false,
        JsonObject? source = null, ProviderRouteFetch? routedFetch = null)
    {
        var data = await HttpClientSubscriptionSource.FetchProviderMaterialAsync(
            section,
            provider,
            managed,
            MaximumProviderBytes,
            async (url, headers) =>
            {
                var request = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in headers)
                    request[item.Key] = item.Value is JsonArray values
                        ? [.. values.Select(value => value!.ToString())]
                        : [item.Value!.ToString()];
                // A routed download is tried first. The plain fetch runs only when it returns
                // nothing.
                var matched = routedFetch is null ? null : await routedFetch.TryDownloadAsync(new(url), section == mark.ProxyProviders ? mark.ProxyProviders : "resource", name, true, ProxyRoutes.Current, false, null, null, headers, ct);
                var bytes = matched ?? await fetch(new(url), request, ct);
                // Converted material requested through the internal scheme is marked as trusted
                // only for unmanaged profiles that pass a source.
                if (url.StartsWith(HttpClientSubscriptionSource.MaterialRequestScheme, StringComparison.Ordinal)
                    && !managed && source is not null)
                    return HttpClientSubscriptionSource.MarkTrustedConvertedMaterial(url, bytes, section, name, source);
                return bytes;
            },
            converter,
            ct,
            name,
            cache,
            preferFreshCache);
        var result = HttpClientSubscriptionSource.DecodeProviderResource(
            section,
            provider,
            data.Bytes);
        // Decoded resources must not point at an absolute local path. Relative paths are accepted.
        if (result[mark.Path] is JsonValue path
            && path.TryGetValue(out string? value)
            && Path.IsPathRooted(value))
        {
            throw new InvalidDataException(L.T("The subscription provider reads an absolute local file path, which is not supported"));
        }

        return result;
    }
}
