using System.IO;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// The core stop: its attempts, its abort latch and what a stop saw.
public sealed partial class ClientController
{
    /// <summary>Stop attempts under way (AbortableStopAttempt.Enter/Exit).</summary>
    private int stopAttempts;
    /// <summary>Aborts the stop attempt under way; reset before the next one.</summary>
    private StopCancellationLatch stopCancellationLatch = new();

    /// <summary>
    /// Stops the core and says what the stop saw: the statistics read last before it, whether
    /// the core may still run (a cleanup or retry is owed) and the rewrite settings it ran under.
    /// The saved subscription and the node list stay, as for a stop before a restart.
    /// </summary>
    private async Task<CoreStopSnapshot> StopAsync(CancellationToken ct)
    {
        var statistics = new ConnectionCount(lastUpload, lastDownload, Snapshot.Connections.Count);
        var rewriteSettings = Snapshot.Rewrite;
        await DisconnectAsync(ct, preserveNodes: true, keepSavedSubscription: true);
        return new CoreStopSnapshot(statistics, cleanupPending || Snapshot.NeedsStopRetry, rewriteSettings);
    }

    /// <summary>
    /// Records what the stopped core carried: its last traffic totals stay shown, and the
    /// diagnostics journal is written out before the geo change goes on.
    /// </summary>
    private async Task RecordActiveConfigurationAsync(ConnectionCount? statistics = null)
    {
        if (statistics is { } count)
            Set(Snapshot with
            {
                UploadTotal = FormatBytes(count.Upload),
                DownloadTotal = FormatBytes(count.Download),
                TransferTotal = FormatBytes(count.Upload + count.Download)
            }, false);
        await diagnostics.FlushAsync();
    }

    /// <summary>
    /// A geo commit whose store metadata cannot be read is not known to hold; otherwise the
    /// committed snapshot is published and handed back.
    /// </summary>
    private GeoResourceSnapshot CheckGeoCommit(GeoResourceSnapshot snapshot)
    {
        if (snapshot.MetadataInvalid) throw new InvalidDataException(AppText.GeoDataResultUnavailable);
        PublishGeoState(Snapshot with { GeoResources = snapshot });
        return snapshot;
    }
    // ---- ClientController.Routing.cs: save validation on the core's own check ----

    /// <summary>The save validation of profiles: the field audit, the geo data and the core's own check.</summary>
    private RuntimeValidation runtimeValidation => new() { owner = this };
    /// <summary>The last save validation started; a fresh validation of the same save goes on in it.</summary>
    private RuntimeValidationSession? runtimeValidationSession;
    /// <summary>Geo files (by name) whose default preparation was refused; not tried again until cleared.</summary>
    private readonly HashSet<string> rejectedGeoPrepares = new(StringComparer.Ordinal);
    /// <summary>Profiles (by id) whose geo caches were cleared at this start; their default cache is not observed.</summary>
    private readonly HashSet<string> cachesClearedOnStartup = new(StringComparer.Ordinal);
    /// <summary>The geo files the core takes by default (the rewrite's geo data reads them too).</summary>
    private static readonly string[] DefaultGeoResourceIds =
        [GeoFileNames.Default, GeoFileNames.Country, GeoFileNames.Database, GeoFileNames.Asn];
    /// <summary>The updater's state folder (WindowsUpdateManager keeps its downloads there).</summary>
    private string updaterProfilePath => RuntimeValidationInputs.UpdaterState(directory);

    /// <summary>The geo files (by name) the current geo selections hold.</summary>
    private string[] CurrentGeoResourceIds =>
        [.. (Snapshot.GeoResources?.Selections ?? []).Select(s =>
            GeoResourceTransfer.FileName(new GeoResourceDescriptor(s.Kind, s.Format, s.Size, s.Sha256)))
            .Order(StringComparer.Ordinal)];

    /// <summary>The profile's effective configuration (or of the prepared one), with its geo sources resolved.</summary>
    private static JsonObject EffectiveConfiguration(StoredProfile profile, ClientSettings settings, string? prepared = null)
    {
        var configuration = (JsonObject)ConfigurationFieldAuditPlan.Create(profile, settings, prepared)
            .Inputs.Single(i => i.IsEffective).Configuration.DeepClone();
        configuration[GeoResourceKeys.GeoResources] = GeoResourceSources.Resolve(configuration, settings.GeoUrls).ConfigurationMapping();
        return configuration;
    }

    /// <summary>A default geo preparation goes on only while the controller is not shutting down.</summary>
    private void CheckDefaultGeoPreparationScope()
    {
        stopping.Token.ThrowIfCancellationRequested();
        if (disposing) throw new OperationCanceledException(L.T(baa.dli.BEC()));
    }

    /// <summary>
    /// The geo files (by name) that the profile's configuration needs from the default sources,
    /// one group for each source address.
    /// </summary>
    private async Task<string[][]> PortableDefaultGeoIdsAsync(StoredProfile profile, ClientSettings settings,
        Action checkScope, CancellationToken ct)
    {
        checkScope();
        var (_, sources) = await ConfigurationSources(EffectiveConfiguration(profile, settings), settings, ct, true);
        checkScope();
        return [.. sources.GroupBy(s => s.Key, StringComparer.Ordinal).Select(group =>
            group.Select(s => GeoResourceTransfer.FileName(new GeoResourceDescriptor(s.Kind, s.Format, 0, "")))
                .Distinct(StringComparer.Ordinal).ToArray())];
    }

    /// <summary>Downloads the default geo data the profile's configuration needs and lacks.</summary>
    private Task PreparePortableDefaultGeoAsync(StoredProfile profile, ClientSettings settings,
        Action checkScope, CancellationToken ct) =>
        EnsureRequiredDefaultGeoAsync(EffectiveConfiguration(profile, settings), settings, checkScope, ct);

    /// <summary>Hands the profile's default geo needs to <paramref name="prepare"/> (the geo cache).</summary>
    private async Task PreparePortableDefaultGeoAsync(StoredProfile profile, ClientSettings settings,
        Func<GeoPreparation, Task> prepare, CancellationToken ct)
    {
        var ids = await PortableDefaultGeoIdsAsync(profile, settings, CheckDefaultGeoPreparationScope, ct);
        await prepare(new GeoPreparation(EffectiveConfiguration(profile, settings), settings,
            [.. ids.SelectMany(group => group).Distinct(StringComparer.Ordinal)],
            CheckDefaultGeoPreparationScope, ct));
    }

    /// <summary>A configuration's default geo needs (file names), with the check and token to fetch them under.</summary>
    private sealed record GeoPreparation(JsonObject Configuration, ClientSettings Settings, string[] Ids,
        Action Check, CancellationToken Token);

    /// <summary>The warnings of the current geo selections (missing files, unreadable metadata).</summary>
    private List<string> GeoAssetWarnings(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return [.. Snapshot.GeoResources?.Warnings ?? []];
    }

    /// <summary>The core's check read the geo data as it still stands (the store did not move meanwhile).</summary>
    private static bool SemanticValidationConfirmsResultWithReferenceRedownload(RuntimeSemanticResult validation) =>
        validation.ReferencesCurrent;

    /// <summary>
    /// The geo files (by name) that the environments whose configuration is the definition's
    /// content need.
    /// </summary>
    private static string[] GeoCacheScopesFor(StoredProfile definition, ClientSettings settings,
        IReadOnlyList<JsonObject?> environments, Func<JsonObject?, bool> matches) =>
        [.. environments.Where(matches).SelectMany(c => ConfigurationSemanticValidation.RequiredGeoData(c!))
            .Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Warnings of the rewrite engine for the candidate profile: none while rewrite is off;
    /// otherwise the engine checks it can serve the saved rewrite settings. A refusal is a
    /// warning, and is also shown when <paramref name="publishFailure"/>.
    /// </summary>
    private async Task<string[]> RewriteCandidateSupportAsync(StoredProfile profile, RewriteOperation? guard = null,
        bool publishFailure = true, RuntimeValidationSession? validationSession = null, CancellationToken ct = default)
    {
        if (!Snapshot.Rewrite.Enabled) return [];
        guard?.Check();
        validationSession?.Check();
        try
        {
            await rewrite.ValidateAsync(Snapshot.Rewrite, ct);
            return [];
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException)
        {
            if (publishFailure) PublishRewriteFailure(error);
            return [error.Message];
        }
    }

    private sealed partial class CoreProcess
    {
        /// <summary>The core's readiness for <paramref name="backend"/>: the same account, a controller, the phase.</summary>
        internal string ReadinessProjector(ManagedClient? backend, CoreControllerApi? controller) =>
            string.Join("|", ReferenceEquals(owner.backend, backend), controller is not null, owner.Snapshot.Phase);

        /// <summary>The revision of the configuration the core runs (empty when none).</summary>
        internal string CurrentMaintainedToolsState(ManagedClient? backend, CoreControllerApi? controller) =>
            controller is null ? "" : owner.runtimeRevision ?? "";
    }

    private sealed partial class GeoData
    {
        /// <summary>Forgets refused preparations, so they are tried again.</summary>
        internal void ClearRejectedPrepares()
        {
            lock (owner.rejectedGeoPrepares) owner.rejectedGeoPrepares.Clear();
        }

        internal Task PrepareAsync(GeoPreparation preparation) =>
            PrepareAsync(preparation, preparation.Ids, preparation.Token);

        internal Task PrepareAsync(string[] cacheScopes, GeoPreparation preparation, CancellationToken ct) =>
            PrepareAsync(preparation, cacheScopes, ct);

        /// <summary>Prepares within the groups of files an earlier preparation needed.</summary>
        internal Task PrepareAsync(GeoPreparation preparation, string[][] groups, CancellationToken ct) =>
            PrepareAsync(preparation, [.. groups.SelectMany(group => group)], ct);

        /// <summary>
        /// Fetches the default geo data of <paramref name="preparation"/> when it needs any of
        /// <paramref name="only"/> not refused before; a refusal is remembered for those files.
        /// </summary>
        internal async Task PrepareAsync(GeoPreparation preparation, string[] only, CancellationToken ct)
        {
            string[] wanted;
            lock (owner.rejectedGeoPrepares)
                wanted = [.. preparation.Ids.Intersect(only, StringComparer.Ordinal).Where(id => !owner.rejectedGeoPrepares.Contains(id))];
            if (wanted.Length == 0) return;
            try { await owner.EnsureRequiredDefaultGeoAsync(preparation.Configuration, preparation.Settings, preparation.Check, ct); }
            catch (InvalidDataException)
            {
                lock (owner.rejectedGeoPrepares) owner.rejectedGeoPrepares.UnionWith(wanted);
                throw;
            }
        }

        /// <summary>The geo store's view for <paramref name="ids"/> at the revision last published.</summary>
        internal GeoCacheScope Scope(string[] ids) => new(ids, owner.Snapshot.GeoResources?.Revision ?? "");

        /// <summary>
        /// Holds the store's metadata and checks that every scope is still at the store's revision.
        /// </summary>
        internal async Task<GeoCacheHold> CheckAsync(IEnumerable<GeoCacheScope> scopes)
        {
            var store = owner.GeoStore;
            GeoResourceStore.HeldFile? held = null;
            try { held = GeoResourceStore.HeldFile.Open(store.MetadataFile); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            try
            {
                var current = await store.ReadAsync(owner.stopping.Token);
                if (scopes.Any(s => s.Revision != current.Revision))
                    throw new InvalidOperationException(L.T(L.UUHF1DTheLocalResourcesChangedDuring2336));
                return new GeoCacheHold(store, held);
            }
            catch
            {
                held?.Dispose();
                throw;
            }
        }
    }

    /// <summary>The geo store and its metadata file held while a save validation stands.</summary>
    private sealed record GeoCacheHold(GeoResourceStore Store, GeoResourceStore.HeldFile? Metadata);

    private sealed partial class GeoSaveScope
    {
        /// <summary>A scope that holds nothing: the configuration uses no replaceable geo data.</summary>
        internal GeoSaveScope() : this(null!, null!, null, () => { }) { }

        /// <summary>
        /// A scope over the held store; with <paramref name="verify"/>, validating it checks that the
        /// held metadata did not change.
        /// </summary>
        internal GeoSaveScope(GeoCacheHold keep, (string[] Ids, GeoCacheScope Scope)[] scopes, bool verify)
            : this(keep.Store, keep.Metadata!, null, () => { if (verify) keep.Metadata?.VerifyIdentity(); }) { }
    }

    /// <summary>A save validation under way: its scope of checks, the profile and settings, the core version.</summary>
    private sealed class RuntimeValidationSession
    {
        public SemanticValidationScope Scope;
        public StoredProfile Definition;
        public ClientSettings Settings;
        public string? CoreVersion;
        internal void Check() => Scope.Check();
    }

    /// <summary>The saved revision of a profile: its prepared configuration and when it was stored.</summary>
    private sealed record RuntimeValidationRevision(string ProfileRevision, string ProviderInputFingerprint,
        DateTimeOffset Persisted, string Content);

    /// <summary>What the core's check found, and whether the geo data it read still stands.</summary>
    private sealed record RuntimeSemanticResult(IReadOnlyList<string> Findings, bool ReferencesCurrent);

    /// <summary>
    /// A save validation's result. It becomes the SaveConfigurationValidation the save holds: the
    /// warnings with the findings; its commit check re-checks the session and that the state
    /// (settings, rewrite, runtime, inputs) is still the one validated; disposing releases the session.
    /// </summary>
    private abstract record RuntimeSaveValidation(StoredProfile Definition, RuntimeValidationRevision? Revision,
        RuntimeSemanticResult Validation)
    {
        internal RuntimeValidationSession Session { get; init; } = null!;
        internal Func<RuntimeValidationState>? CurrentState { get; init; }
        internal string StateFingerprint { get; init; } = "";
        internal IReadOnlyList<string> Warnings { get; init; } = [];

        internal void CheckState()
        {
            if (CurrentState is { } state && state().Fingerprint != StateFingerprint)
                throw new OperationCanceledException(L.T(L.ConnectionChangedWhileProcessing), Session.Scope.token);
        }

        public static implicit operator SaveConfigurationValidation(RuntimeSaveValidation value) => new(
            [.. value.Warnings.Concat(value.Validation.Findings).Distinct(StringComparer.Ordinal)],
            value.Session.Scope.token,
            () => { value.Session.Check(); value.CheckState(); },
            value.Session.Check,
            value.Session.Scope.Release);
    }

    private sealed record SaveConfigurationValidationAccepted(StoredProfile Definition, RuntimeValidationRevision? Revision,
        RuntimeSemanticResult Validation) : RuntimeSaveValidation(Definition, Revision, Validation);

    /// <summary>
    /// Validates profiles for a save on what the project has: the field audit, the geo data a save
    /// scope holds leased and the core's own check (the semantic validation runner).
    /// </summary>
    private sealed class RuntimeValidation
    {
        public ClientController owner;

        internal RuntimeValidationSession? Session => owner.runtimeValidationSession;

        internal async Task<RuntimeSaveValidation> ForProfileSaveAsync(
            StoredProfile profile,
            string configurationDirectory,
            ClientSettings settings,
            Func<Func<RuntimeValidationEffects, RuntimeValidationEffects>, RuntimeValidationState> currentState,
            CancellationToken ct,
            Func<RuntimeValidationSession, CancellationToken, Task<(string[] Effective, string[] Support)>> candidateSupport,
            Action checkScope,
            string? coreVersion)
        {
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, owner.stopping.Token);
            var token = cancellation.Token;
            var scope = new SemanticValidationScope
            {
                owner = owner,
                token = token,
                account = owner.Snapshot.AutomationAccountIdentity,
                authentication = Volatile.Read(ref owner.authenticationIntent),
                intent = Interlocked.Read(ref owner.semanticValidationIntent),
                geoGeneration = Interlocked.Read(ref owner.geoIntent),
                utility = Interlocked.Read(ref owner.utilityIntent),
                checkScope = checkScope,
                cancellation = cancellation
            };
            owner.semanticValidations.TryAdd(cancellation, 0);
            try
            {
                var inputs = await RuntimeValidationInputs.ValidationInputStatesAsync(profile, configurationDirectory, token);
                RuntimeValidationEffects Installed(RuntimeValidationEffects e) => e with
                {
                    Identity = inputs.Profiles[profile.Id],
                    LauncherExecutableFingerprint = inputs.LauncherExecutable,
                    MaintainedToolsFingerprint = inputs.MaintainedTools,
                    UpdaterFingerprint = inputs.Updater,
                    HostPackageFingerprint = inputs.HostPackage
                };
                var state = currentState(Installed);
                var render = state.Render;
                // The field audit runs unless the caller's audit already gave its warnings.
                var warnings = render is { AuditedWarnings.Length: > 0 }
                    ? render.AuditedWarnings
                    : await owner.PrepareFieldAuditedConfigurationAsync(profile, settings, render?.Configuration, token);
                var configuration = EffectiveConfiguration(profile, settings, render?.Configuration);
                scope.resources = (await owner.AcquireGeoSaveScopeAsync(configuration, token))!;
                checkScope();
                var session = new RuntimeValidationSession
                {
                    Scope = scope, Definition = profile, Settings = settings, CoreVersion = coreVersion
                };
                owner.runtimeValidationSession = session;
                var result = await ValidateAsync(session, [configuration], true, token);
                var (effective, support) = await candidateSupport(session, token);
                scope.Check();
                return new SaveConfigurationValidationAccepted(profile, Revision(profile, settings), result)
                {
                    Session = session,
                    CurrentState = () => currentState(Installed),
                    StateFingerprint = state.Fingerprint,
                    Warnings = [.. warnings.Concat(effective).Concat(support).Distinct(StringComparer.Ordinal)]
                };
            }
            catch
            {
                if (scope.resources is not null) scope.Release();
                else
                {
                    owner.semanticValidations.TryRemove(cancellation, out _);
                    cancellation.Dispose();
                }
                throw;
            }
        }

        /// <summary>The configurations the stored profile <paramref name="definitionId"/> reads as, with TUN off and on.</summary>
        internal Task<IReadOnlyList<JsonObject?>> EnvironmentScopesAsync(string definitionId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var (profile, settings) = Definition(definitionId);
            IReadOnlyList<JsonObject?> configurations = [.. Environments(settings).Select(variant =>
            {
                try { return ProfilePreparation.PrepareSource(profile, variant).Configuration; }
                catch (Exception error) when (error is InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
                {
                    return null;
                }
            })];
            return Task.FromResult(configurations);
        }

        /// <summary>The effective configurations of the stored profile <paramref name="definitionId"/> with TUN off and on.</summary>
        internal Task<IReadOnlyList<JsonObject>> ComputationsAcrossEnvironmentsAsync(string definitionId, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var (profile, settings) = Definition(definitionId);
            IReadOnlyList<JsonObject> configurations = [.. Environments(settings).Select(v => EffectiveConfiguration(profile, v))];
            return Task.FromResult(configurations);
        }

        /// <summary>
        /// Validates the session's profile again over <paramref name="configurations"/> with the
        /// geo data as it stands now and the state <paramref name="currentState"/> gives. The
        /// project keeps no cache of validation results, so every run checks anew whatever the
        /// cache hints say; without <paramref name="propagateFailure"/> a refusal is a finding.
        /// </summary>
        internal async Task<RuntimeSaveValidation> WithFreshEffectsAsync(
            string definitionId,
            IReadOnlyList<JsonObject> configurations,
            Func<RuntimeValidationState> currentState,
            DateTimeOffset useCachedDependenciesBefore,
            bool useEarlierCacheEntry,
            bool propagateFailure,
            CancellationToken cancellationToken)
        {
            var session = Session ?? throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
            var state = currentState();
            var result = await ValidateAsync(session, configurations, propagateFailure, cancellationToken);
            session.Check();
            return new SaveConfigurationValidationAccepted(session.Definition, Revision(session.Definition, session.Settings), result)
            {
                Session = session,
                CurrentState = currentState,
                StateFingerprint = state.Fingerprint,
                Warnings = state.Render?.AuditedWarnings ?? []
            };
        }

        /// <summary>The core's own check of each configuration against the session's geo data.</summary>
        private async Task<RuntimeSemanticResult> ValidateAsync(RuntimeValidationSession session,
            IReadOnlyList<JsonObject> configurations, bool propagateFailure, CancellationToken ct)
        {
            var runner = owner.semanticValidationRunner;
            if (runner.NeedsCleanup) await runner.StopAsync(ct);
            var store = session.Scope.resources.ValidationStore ?? owner.GeoStore;
            var before = (await store.ReadAsync(ct)).Revision;
            var findings = new List<string>();
            foreach (var configuration in configurations)
            {
                try
                {
                    findings.AddRange(session.CoreVersion is null
                        ? await runner.ValidateAsync(configuration, store, ct)
                        : await runner.ValidateWithCoreAsync(configuration, store, ct, session.CoreVersion));
                }
                catch (InvalidDataException error) when (!propagateFailure)
                {
                    findings.Add(error.Message);
                }
            }
            var after = (await store.ReadAsync(ct)).Revision;
            return new([.. findings.Distinct(StringComparer.Ordinal)], before == after);
        }

        /// <summary>The stored profile of that id (else the session's) and the settings to read it with.</summary>
        private (StoredProfile Profile, ClientSettings Settings) Definition(string definitionId)
        {
            var session = Session;
            var profile = owner.profiles.FirstOrDefault(p => p.Id == definitionId) ?? session?.Definition
                ?? throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
            return (profile, session?.Settings ?? owner.Snapshot.Settings);
        }

        private static ClientSettings[] Environments(ClientSettings settings) =>
            [settings with { TunEnabled = false }, settings with { TunEnabled = true }];

        /// <summary>The saved revision of <paramref name="profile"/>, prepared with the settings; null when none is stored.</summary>
        private RuntimeValidationRevision? Revision(StoredProfile profile, ClientSettings settings)
        {
            if (owner.profiles.FirstOrDefault(p => p.Id == profile.Id) is not { } stored) return null;
            try
            {
                return new(RuntimeValidationInputs.Text(stored.Content), RuntimeValidationInputs.Text(stored.SourceUrl),
                    stored.UpdatedAt, ProfileRepository.Render(stored, settings));
            }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException
                or System.Text.Json.JsonException or YamlDotNet.Core.YamlException)
            {
                return null;
            }
        }
    }

    /// <summary>Rules ClientController.Routing.cs calls as Runtime.X.</summary>
    private static partial class Runtime
    {
        /// <summary>The id a stored profile's provider definition goes by: the profile's own.</summary>
        internal static string StoredProviderDefinitionId(StoredProfile profile) => profile.Id;

        /// <summary>The geo files (by name) a configuration reads.</summary>
        internal static string[] GeoAssetVariable(JsonObject configuration) =>
            [.. ConfigurationSemanticValidation.RequiredGeoData(configuration)];

        /// <summary>Geo files are replaceable (held by the geo store) whenever the configuration reads any.</summary>
        internal static bool UsesReplaceableGeoVariable(string[] geoFiles) => geoFiles.Length > 0;

        /// <summary>The default geo cache counts while there are defaults and it was not cleared at this start.</summary>
        internal static bool ObservesDefaultGeoCache(string[] defaults, bool cleared) => defaults.Length > 0 && !cleared;
    }
}
