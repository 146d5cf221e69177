/*
 * Validates a profile before it is saved and prepares the geo assets that the save depends on.
 * Default geo data is prepared or identified first, and the runtime validator then checks the
 * profile against a rewrite state built from the current snapshot and the incoming settings. When
 * validation returns a revision that semantic checking does not confirm, a second pass rebuilds
 * geo data and fingerprints across environments and validates again. Accepted results always carry
 * the current geo asset warnings.
 */
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// prepareDefaultGeo selects between preparing default geo assets and only resolving their ids.
    /// </summary>
    private async Task<SaveConfigurationValidation> ValidateProfileForSaveCoreAsync(
        StoredProfile profile,
        ClientSettings settings,
        CancellationToken ct,
        string? preparedConfiguration,
        string[]? auditedWarnings,
        bool prepareDefaultGeo,
        string? importGroupDefinitions = null,
        string? coreVersion=null)
    {
        if (prepareDefaultGeo)
        {
            await PreparePortableDefaultGeoAsync(profile,settings,CheckDefaultGeoPreparationScope,ct);
        }
        else
        {
            await PortableDefaultGeoIdsAsync(profile,settings,CheckDefaultGeoPreparationScope,ct);
        }
        // The rewrite state combines the snapshot's rewrite flags with the TUN mode and controller
        // port of the settings being saved, not the stored ones.
        var validation = await runtimeValidation!.ForProfileSaveAsync(
            profile,
            ConfigurationDirectory,
            settings,
            effects => RuntimeValidationFactory.SaveCurrentState(
                fieldAuditRunner,
                updaterProfilePath,
                rewrite,
                new RewriteState(new RewriteUserPreference(Snapshot.Rewrite.Enabled,settings.TunEnabled,settings.ControllerPort is not null,Snapshot.Rewrite.AllowUdp,Snapshot.Rewrite.DisableQuic,Snapshot.Rewrite.ResourceMirror,Snapshot.Rewrite.CustomGeoSite,Snapshot.Rewrite.CustomGeoIp,Snapshot.Rewrite.CustomMmdb),settings.ControllerPort,savedControllerRewriteSnapshot,savedMixedRewriteSnapshot,rewrite.StoredPreferenceWasSemanticallyRepaired),
                RuntimeProcess.ReadinessProjector(backend!, clashApi!),
                RuntimeProcess.CurrentMaintainedToolsState(backend!, clashApi!),
                preparedConfiguration == null
                    ? null
                    : new RuntimeValidationRenderState(
                        profile,
                        preparedConfiguration,
                        importGroupDefinitions,
                        auditedWarnings ?? []),
                effects),
            ct,
            async (session, token) =>
            {
                var effective = await RewriteCandidateSupportAsync(
                    profile,
                    RewriteOperation.Guard(geoData!),
                    publishFailure: false,
                    validationSession: session,
                    ct: token);
                // The same candidate support is returned for both tuple elements.
                return (effective, effective);
            },
            checkScope:CheckDefaultGeoPreparationScope,
            coreVersion:coreVersion);
        // The second pass runs only when a revision exists, semantic validation does not confirm
        // it, and the definition has non-blank content.
        if (validation is { Revision: not null } value &&
            !SemanticValidationConfirmsResultWithReferenceRedownload(value.Validation) &&
            !string.IsNullOrWhiteSpace(value.Definition.Content))
        {
            var definition = Runtime.StoredProviderDefinitionId(profile);
            var environments = await runtimeValidation.EnvironmentScopesAsync(
                definition,
                ct);
            var configurations = await runtimeValidation.ComputationsAcrossEnvironmentsAsync(
                definition,
                ct);
            // Earlier rejected prepares are cleared before candidate support is computed again.
            geoData!.ClearRejectedPrepares();
            var candidateSupport = await RewriteCandidateSupportAsync(
                profile,
                validationSession:runtimeValidation.Session,
                ct: ct);
            // Geo data is prepared only for environment configurations whose regenerated content,
            // built without rewrite support, is equivalent to the definition content.
            await PreparePortableDefaultGeoAsync(
                profile,
                settings,
                scopes => geoData.PrepareAsync(
                    GeoCacheScopesFor(value.Definition, settings, environments, configuration =>
                        configuration != null && RuntimeValidationContent.Equivalent
                            (value.Definition.Content,
                                ConfigurationTransformer.Generate(configuration, settings, support: null))),
                    scopes,
                    ct),
                ct);
            var warnings=GeoAssetWarnings(ct);
            warnings.AddRange(candidateSupport);
            var replayStates = await RuntimeValidationInputs.ValidationInputStatesAsync(
                profile,
                ConfigurationDirectory,
                ct);
            // Fingerprints from the replay states replace those in the effects, so the result
            // reflects current inputs; cached dependencies are used only up to the revision's
            // persisted point.
            validation = await runtimeValidation.WithFreshEffectsAsync(
                definition,
                configurations,
                () => RuntimeValidationFactory.SaveCurrentState
                    (fieldAuditRunner,updaterProfilePath,rewrite,
                        new RewriteState(new RewriteUserPreference(Snapshot.Rewrite.Enabled,settings.TunEnabled,settings.ControllerPort is not null,Snapshot.Rewrite.AllowUdp,Snapshot.Rewrite.DisableQuic,Snapshot.Rewrite.ResourceMirror,Snapshot.Rewrite.CustomGeoSite,Snapshot.Rewrite.CustomGeoIp,Snapshot.Rewrite.CustomMmdb),settings.ControllerPort,savedControllerRewriteSnapshot,savedMixedRewriteSnapshot,rewrite.StoredPreferenceWasSemanticallyRepaired),
                        RuntimeProcess.ReadinessProjector(backend!, clashApi!),
                        RuntimeProcess.CurrentMaintainedToolsState(backend!, clashApi!),
                        new RuntimeValidationRenderState(
                            value.Definition,
                            value.Revision.Content,
                            importGroupDefinitions,
                            warnings.ToArray()),
                        effects2=>effects2 with{ProfileRevision=value.Revision.ProfileRevision,ProviderInputFingerprint=value.Revision.ProviderInputFingerprint,Identity=replayStates.Profiles[profile.Id],LauncherExecutableFingerprint=replayStates.LauncherExecutable,MaintainedToolsFingerprint=replayStates.MaintainedTools,UpdaterFingerprint=replayStates.Updater,HostPackageFingerprint=replayStates.HostPackage}),
                useCachedDependenciesBefore:value.Revision.Persisted,
                useEarlierCacheEntry:true,
                propagateFailure:false,
                cancellationToken:ct);
        }
        // Warnings on an accepted result are replaced with the current geo asset warnings; other
        // results are returned unchanged.
        return validation switch
        {
            SaveConfigurationValidationAccepted accepted =>
                accepted with
                {
                    Warnings = GeoAssetWarnings(ct)
                },
            _ => validation
        };
    }

    /// <summary>
    /// Ids come from the first candidate, so an empty array throws. The second candidate is
    /// prepared against those ids only when it exists and ids is non-empty, after proxy reads, geo
    /// results and rejected prepares are invalidated. Candidates after the second are ignored.
    /// </summary>
    private async Task<string[][]> PreparePortableDefaultGeoAsync(
        StoredProfile[] candidates,
        ClientSettings settings,
        Action checkScope,
        CancellationToken ct)
    {
        checkScope();
        var ids = await PortableDefaultGeoIdsAsync(
            candidates[0],
            settings,
            checkScope,
            ct);
        await PreparePortableDefaultGeoAsync(
            candidates[0],
            settings,
            geoData!.PrepareAsync,
            ct);
        if (candidates.Length > 1 && ids.Length > 0)
        {
            clashApi?.InvalidateProxyReads();
            InvalidateGeoResults();
            geoData.ClearRejectedPrepares();
            await PreparePortableDefaultGeoAsync(
                candidates[1],
                settings,
                scopes => geoData.PrepareAsync(scopes, ids, ct),
                ct);
        }
        return ids;
    }

    private async Task<GeoSaveScope> CaptureGeoSaveScopeAsync(
        JsonObject effective,
        CancellationToken ct)
    {
        // A profile whose geo variable is not replaceable gets an empty save scope.
        if (!Runtime.UsesReplaceableGeoVariable(Runtime.GeoAssetVariable(effective)))
        {
            return new GeoSaveScope();
        }
        var scopes = new List<(string[] Ids,GeoCacheScope Scope)>([
            (CurrentGeoResourceIds, geoData!.Scope(CurrentGeoResourceIds))]);
        var cleared = cachesClearedOnStartup.Contains(Snapshot.ProfileId);
        // Default ids are considered only when a geo rewrite is active.
        string[] defaults = rewrite.HasGeoRewrite
                    ? DefaultGeoResourceIds.ToArray()
                    : [];
        // The default scope is added only when the default cache is observed and its ids differ
        // from the current ones in ordinal order, so identical lists produce a single scope.
        if (Runtime.ObservesDefaultGeoCache(defaults, cleared) &&
            !CurrentGeoResourceIds.SequenceEqual(defaults, StringComparer.Ordinal))
        {
            scopes.Add((defaults, geoData.Scope(defaults)));
        }
        var keep = await geoData.CheckAsync(scopes.Select(value => value.Scope));
        return new GeoSaveScope(keep, scopes.ToArray(), true);
    }
}
