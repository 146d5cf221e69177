/*
 * Refreshes chosen proxy and rule providers of a stored profile against the running core
 * configuration. Targets are checked and, when the entry chain is refreshed, widened. Each
 * targeted running entry is then filled with either a clone of the inline source entry or
 * downloaded content, all under one 60-second budget. The result is a rendered profile or the
 * validated, updated running configuration.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public static partial class ProfilePreparation
{
    /// <summary>
    /// The fetch delegate, converter, cache and routed fetch are only passed on to
    /// DownloadAndMaterializeProviderAsync.
    /// </summary>
    internal static async Task<string> PrepareAsync(
        StoredProfile profile,
        ClientSettings settings,
        IReadOnlySet<ProviderSourceId> targets,
        string runningConfiguration,
        Func<Uri, IReadOnlyDictionary<string, string[]>?, CancellationToken, Task<byte[]>> fetch,
        IMrsRuleConverter converter,
        ProviderMaterialCache.Batch cache,
        ProviderRouteFetch? routedFetch,
        CancellationToken ct)
    {
        var source = PrepareSource(profile, settings).Configuration;
        var owned = OwnedFileSourceIds(profile);
        // An empty target set, or any target backed by a profile-owned file, is rejected before
        // any download.
        if (targets.Count == 0 || targets.Any(owned.Contains))
            throw new InvalidDataException(L.T(nameof(AppStrings.NodeImportNoSources)));
        var refreshesEntryChain = RefreshesProviderEntryChain(profile, targets);
        // Each enabled chain whose entry provider has the HTTP type in the source adds that
        // provider to a copy of the targets, leaving the caller's set unchanged.
        if (refreshesEntryChain)
        {
            var entryTargets = targets.ToHashSet();
            foreach (var chain in profile.Chains.Where(r =>
                         r.IsEnabled && r.EntryProvider is not null))
            {
                if (source[CoreConfigurationPolicy.ProxyProvidersKey]?[chain.EntryProvider!]
                        ?[CoreConfigurationPolicy.TypeKey]?.ToString()
                    == CoreConfigurationPolicy.HttpProxyProviderType)
                {
                    entryTargets.Add(new ProviderSourceId(
                        CoreConfigurationPolicy.ProxyProvidersKey,
                        chain.EntryProvider));
                }
            }
            targets = entryTargets;
        }
        var validatedRunning = CoreConfigurationPolicy.Validate(runningConfiguration);
        using var source_cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 60-second limit, linked to the caller's token, covers all downloads together.
        source_cts.CancelAfter(TimeSpan.FromSeconds(60));
        var completed = 0;
        foreach (var kind in new[] { CoreConfigurationPolicy.ProxyProvidersKey,
            CoreConfigurationPolicy.RuleProvidersKey })
        {
            if (source[kind] is not JsonObject items) continue;
            // Proxy providers go first, then rule providers, each in source order over a snapshot
            // of the entries.
            foreach (var item in items.ToArray())
                if (targets.Contains(new ProviderSourceId(kind, item.Key)))
                {
                    // The counter rises before the work, so it holds the current item's 1-based
                    // position: a failure on the second match gives NodeSourceException(2).
                    ++completed;
                    source_cts.Token.ThrowIfCancellationRequested();
                    // Each target must already exist as an inline entry in the same running
                    // section.
                    if (validatedRunning[kind] is not JsonObject runningKind
                        || runningKind[item.Key] is not JsonObject runningItem
                        || Text(runningItem, CoreConfigurationPolicy.TypeKey, nameof(AppStrings.TypeKey))
                            != CoreConfigurationPolicy.InlineType)
                        throw new InvalidDataException(L.T(nameof(AppStrings.NodeImportRuntimeMissing)));
                    try
                    {
                        // The result replaces the entry in the running configuration.
                        runningKind[item.Key] = Text(item.Value!.AsObject(), CoreConfigurationPolicy.TypeKey, nameof(AppStrings.TypeKey)) == CoreConfigurationPolicy.InlineType
                            ? item.Value.DeepClone()
                            : await DownloadAndMaterializeProviderAsync(
                                kind, item.Key, item.Value.AsObject(), validatedRunning, profile.IsManaged,
                                false, converter, cache, routedFetch, fetch, source_cts.Token);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only cancellation by the caller passes through; a timeout or any other
                        // failure is wrapped with the count.
                        throw;
                    }
                    catch (Exception)
                    {
                        throw new NodeSourceException(completed);
                    }
                }
        }
        // Catches a timeout that fired after the last item.
        source_cts.Token.ThrowIfCancellationRequested();
        if (targets.Any(id => id.Section == CoreConfigurationPolicy.ProxyProvidersKey))
            UpstreamProfileMigration.Apply(validatedRunning);
        if (refreshesEntryChain)
        {
            // Non-inline source proxies take clones of their running entries, and running rule
            // providers replace the source ones, so the rendered profile holds the downloaded
            // content.
            var materializedProxies = source[CoreConfigurationPolicy.ProxyProvidersKey]!.AsObject();
            foreach (var item in materializedProxies.ToArray())
            {
                if (Text(item.Value!.AsObject(), CoreConfigurationPolicy.TypeKey,
                        nameof(AppStrings.TypeKey)) != CoreConfigurationPolicy.InlineType
                    && validatedRunning[CoreConfigurationPolicy.ProxyProvidersKey]?[item.Key] is { } runningClone)
                {
                    materializedProxies[item.Key] = runningClone.DeepClone();
                }
            }
            var runningRules = validatedRunning[CoreConfigurationPolicy.RuleProvidersKey];
            if (runningRules is not null)
                source[CoreConfigurationPolicy.RuleProvidersKey] = runningRules.DeepClone();
            return RenderMaterialized(profile, settings, source);
        }
        // The mutated copy is checked against a fresh parse of the original running text.
        return CoreConfigurationPolicy
            .ValidateProviderPayloadChange(
                CoreConfigurationPolicy.Validate(runningConfiguration),
                validatedRunning.ToJsonString()).ToJsonString();
    }
}

/// <summary>
/// Manual import draft with its share summary; warnings and file-source ids default to empty lists.
/// </summary>
internal sealed record ManualImportDraft(JsonObject Configuration, ManualShareSummary Summary)
{
    public IReadOnlyList<string> Warnings { get; init; } = [];
    public IReadOnlyList<ProviderSourceId> FileSources { get; init; } = [];
}
