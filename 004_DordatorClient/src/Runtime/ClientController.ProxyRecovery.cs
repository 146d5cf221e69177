using System.Net.Http;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Proxy recovery state: the committed recovered settings, the published rewrite route, the
// recoveries whose cleanup is pending and the rewrite engine's protected key.
public sealed partial class ClientController
{
    /// <summary>Set once a proxy recovery is committed; the recovered settings then stand.</summary>
    private bool recoveredSettingsCommitted;
    /// <summary>The rewrite route last made known to observers (null: no rewrite in the route).</summary>
    private RewriteRoute? rewriteTopologyPublished;
    /// <summary>Tickets (lower case) of recoveries whose commit leaves cleanup to be looked at.</summary>
    private HashSet<string>? preparedRecoveryCommitCleanup;

    /// <summary>The rewrite engine's protected key, which a proxy recovery must leave readable.</summary>
    private string encryptionKeyPath => Path.Combine(directory, baa.dli.aEU(), baa.dli.aMq());

    /// <summary>
    /// A recovery that records its clear voids every recovery step captured before it (the
    /// intent moves on).
    /// </summary>
    private void StartRecordedClearSupervision() => Interlocked.Increment(ref proxyRecoveryIntent);

    /// <summary>
    /// The published state while a connect or disconnect is under way (the runtime is not stable
    /// then); null when nothing is changing it.
    /// </summary>
    private ClientSnapshot? CaptureRuntimeMutationSnapshot() =>
        Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting ? Snapshot : null;

    /// <summary>
    /// Waits for the running connect or disconnect (it holds the lifecycle gate), then puts back
    /// the proxy recovery view that <paramref name="unstable"/> showed.
    /// </summary>
    private async Task RestoreStableRuntimeMutationSnapshotAsync(ClientSnapshot unstable, CancellationToken ct)
    {
        await operation.WaitAsync(ct);
        operation.Release();
        PublishProxyRecovery(unstable.ProxyRecovery, unstable.ProxyRecoveryBusy);
    }

    /// <summary>
    /// The launch resume is what reconnects at the next start; once the proxy setting is
    /// recovered (or left to the next run) it no longer applies.
    /// </summary>
    private void ClearConnectionPolicy()
    {
        lock (recoveryGate)
        {
            launchResume = null;
            recoveryScope = null;
        }
        ResumeStore.Clear();
    }

    /// <summary>Makes sure the rewrite folder stands under <paramref name="root"/>.</summary>
    private static void AddRewriteDirectory(string root) =>
        Directory.CreateDirectory(Path.Combine(root, baa.dli.aEU()));

    /// <summary>A committed recovery leaves nothing waiting to reconnect.</summary>
    private void CompleteRecoverySettingsView()
    {
        if (Snapshot.RecoveryWaiting) Set(Snapshot with { RecoveryWaiting = false }, false);
    }

    /// <summary>The rewrite route of the running engine, from the saved rewrite settings; null when it does not run.</summary>
    private RewriteRoute? CommittedRewriteTopology()
    {
        if (!rewrite.IsRunning || !Snapshot.Rewrite.Enabled) return null;
        var plan = Snapshot.Rewrite.GetRoutingPlan(
            [Snapshot.Settings.MixedPort, Snapshot.Settings.ControllerPort ?? 0]);
        return new RewriteRoute(plan.Port, plan.UpstreamPort, plan.Hostnames, plan.RoutePlainHttp);
    }

    /// <summary>
    /// Makes <paramref name="topology"/> the published rewrite route; notifications an engine
    /// queued under the route before are dropped as stale.
    /// </summary>
    private void NotifyRewriteTopology(RewriteRoute? topology)
    {
        rewriteTopologyPublished = topology;
        Interlocked.Increment(ref rewriteNotificationGeneration);
    }

    /// <summary>A committed recovery whose cleanup was prepared asks the user to look at the proxy setting.</summary>
    private void PublishPreparedRecoveryCommitCleanupAttention_NoLock()
    {
        preparedRecoveryCommitCleanup = null;
        Set(Snapshot with { Notice = L.T(L.ProxyRecoveryRequiresReview) }, false);
    }

    /// <summary>
    /// Forgets the connection this client held. <paramref name="markChanged"/> moves the
    /// generation on, so work captured before sees the change; <paramref name="refresh"/>
    /// publishes the state to observers now, else it is only stored.
    /// </summary>
    private void ClearConnectionState(bool markChanged, bool refresh)
    {
        ownsConnection = false;
        activeConfiguration = "";
        runtimeRevision = null;
        if (markChanged) Interlocked.Increment(ref connectionGeneration);
        var cleared = Snapshot with
        {
            Phase = ConnectionPhase.Disconnected,
            RecoveryWaiting = false,
            ActiveControllerPort = null,
            ActiveMixedPort = null,
            Connections = []
        };
        if (refresh) Set(cleared, false);
        else lock (rewriteCacheStateLock) Snapshot = cleared;
    }

    /// <summary>
    /// After an interruption, ordinary (non-TUN) traffic goes through the system proxy again,
    /// pointed at the core's mixed port.
    /// </summary>
    private void StartRecoveredOrdinaryTraffic()
    {
        if (Snapshot.Settings.TunEnabled || !Snapshot.Settings.SystemProxyEnabled ||
            Snapshot.ActiveMixedPort is not { } port) return;
        try { proxy.TakeOver(port, stopping.Token); }
        catch (Exception error) when (SystemProxyManager.IsRecoveryFailure(error))
        {
            Set(Snapshot with { SystemProxyIssue = error.Message }, false);
        }
    }

    /// <summary>
    /// Checks that the listener on the mixed port is still this client's core; when it is not,
    /// the connection counts as interrupted.
    /// </summary>
    private async Task ProbeOrdinaryListener(CancellationToken ct)
    {
        if (Snapshot.ActiveMixedPort is not { } port || proxy.VerifyOrdinaryProxy is not { } verify) return;
        try
        {
            if (!await verify(port, ct)) ConnectionInterrupted();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    /// <summary>One recovery of the core at a time while signed out.</summary>
    private readonly MaintenanceLease FullMaintenanceLease = new();

    /// <summary>Queues the recovery again after the recovery delay, unless newer work took its place.</summary>
    private async Task QueueRecoveryRetryAfterDelay(long version, bool interrupt)
    {
        try { await (recoveryDelay ?? environment.DelayAsync)(recovery.RecoveryDelay, stopping.Token); }
        catch (OperationCanceledException) { return; }
        lock (recoveryGate)
        {
            if (version == recoveryWork && !disposing) QueueRecovery(interrupt);
        }
    }

    /// <summary>Queues another attempt when recovery still has one pending; false when it has none.</summary>
    private bool QueueRecoveryRetry(long version)
    {
        if (version != recoveryWork || disposing || !recovery.HasPendingRecovery) return false;
        QueueRecovery(true);
        return true;
    }

    /// <summary>The connection generation, moved on when a core starts anew.</summary>
    private RuntimeEpoch runtimeEpoch => new() { owner = this };

    private sealed class RuntimeEpoch
    {
        public ClientController owner;

        /// <summary>
        /// The generation after <paramref name="generation"/>, when it is still the current one;
        /// else the newer generation that took its place.
        /// </summary>
        internal Task<long> AdvanceAsync(long generation, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var found = Interlocked.CompareExchange(ref owner.connectionGeneration, generation + 1, generation);
            return Task.FromResult(found == generation ? generation + 1 : found);
        }
    }

    /// <summary>The core of <paramref name="generation"/> ended by itself: the connection counts as interrupted.</summary>
    private Task RuntimeEndedAsync(long generation)
    {
        if (generation == Interlocked.Read(ref connectionGeneration) && ownsConnection && !disposing)
            ConnectionInterrupted();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Puts the rewrite route of a recovered connection back: the engine starts again with
    /// <paramref name="routing"/> when it was on, unless the account, the generation or the
    /// attempt changed meanwhile. <paramref name="recordAttempt"/> false leaves the diagnostics
    /// journal out (a launch resume records its own).
    /// </summary>
    private async Task RecoverConnectionRoutingAsync(
        ManagedClient backend,
        StoredProfile profile,
        ClientSettings settings,
        long generation,
        long? recoveryAttemptId,
        bool? recordAttempt,
        RewriteSettings? routing)
    {
        bool Current() =>
            ReferenceEquals(this.backend, backend) &&
            generation == Interlocked.Read(ref connectionGeneration) &&
            profile.Id == CurrentProfile.Id &&
            (recoveryAttemptId is not { } attempt || recovery.IsCurrent(attempt));
        if (!Current()) return;
        if (recordAttempt != false) RecordDiagnostic(DiagnosticEventKind.RecoveryAttempt);
        if (routing is not { Enabled: true } || rewrite.IsRunning) return;
        try
        {
            routing.GetRoutingPlan([settings.MixedPort, settings.ControllerPort ?? 0]);
            await rewrite.StartAsync(routing, stopping.Token, CaptureRewriteNotificationSink());
            if (Current()) NotifyRewriteTopology(CommittedRewriteTopology());
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            PublishRewriteFailure(error);
        }
    }

    /// <summary>A failure of the rewrite engine: recorded and shown.</summary>
    private void PublishRewriteFailure(Exception error)
    {
        RecordOperationFailure(error);
        Set(Snapshot with { Notice = error.Message }, false);
    }

    /// <summary>The core's process, as the service runs it for this client.</summary>
    private CoreProcess RuntimeProcess => new() { owner = this };

    /// <summary>The core's controller, while this client owns a connection.</summary>
    private CoreControllerApi? clashApi => ownsConnection ? new() { owner = this } : null;

    private sealed class CoreControllerApi
    {
        public ClientController owner;

        /// <summary>Drops what was read of the core's proxies, so the next read asks the core.</summary>
        internal void InvalidateProxyReads()
        {
            owner.latencyInventory = new();
            owner.latencyProviders = new();
        }
    }

    private sealed partial class CoreProcess
    {
        public ClientController owner;

        /// <summary>
        /// Has the core running for a recovery: a core the service still runs counts as started,
        /// else the connection is made again (within <paramref name="release"/>).
        /// </summary>
        internal async Task<MaintenanceAttempt> EnsureStartedForMaintenanceAsync(
            ManagedClient backend,
            string profileRoot,
            CancellationToken release,
            CancellationToken ct)
        {
            if (!ReferenceEquals(owner.backend, backend)) return new(RuntimeStartOutcome.Conflict, null);
            if (!Directory.Exists(profileRoot)) return new(RuntimeStartOutcome.Unavailable, null);
            if (owner.ownsConnection &&
                !await owner.CoreControllerUnavailableAsync(Interlocked.Read(ref owner.connectionGeneration), ct, true))
                return new(RuntimeStartOutcome.Started, null);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(release, ct);
            try
            {
                await owner.ConnectAsync(linked.Token);
                return new(RuntimeStartOutcome.Started, null);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested && release.IsCancellationRequested)
            {
                return new(RuntimeStartOutcome.TransientConflict, null);
            }
            catch (ConnectionFailureException error) { return new(RuntimeStartOutcome.FailedLaunch, error.Message); }
            catch (InvalidOperationException error) { return new(RuntimeStartOutcome.Conflict, error.Message); }
            catch (Exception error) when (error is IOException or TimeoutException or HttpRequestException)
            {
                return new(RuntimeStartOutcome.Unavailable, error.Message);
            }
        }

        /// <summary>
        /// Watches the core of <paramref name="generation"/> until it stops answering (then
        /// <paramref name="ended"/> runs) or the generation, account or controller moves on.
        /// </summary>
        internal void Monitor(ManagedClient backend, long generation, CoreControllerApi controller,
            Func<long, Task> ended)
        {
            var owner = this.owner;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (ReferenceEquals(owner.backend, backend) && controller.owner == owner &&
                           generation == Interlocked.Read(ref owner.connectionGeneration))
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5), owner.stopping.Token);
                        if (await owner.CoreControllerUnavailableAsync(generation, owner.stopping.Token, true))
                        {
                            await ended(generation);
                            return;
                        }
                    }
                }
                catch (OperationCanceledException) { }
            });
        }
    }

    /// <summary>The rewrite engine's script cache and the refetch a clear leaves owed.</summary>
    private GeoData geoData => new() { owner = this };

    private sealed partial class GeoData
    {
        public ClientController owner;

        /// <summary>Clears the engine's cached scripts; a running engine then owes a refetch.</summary>
        internal Task ClearCacheAndCoordinatedRefetchAsync(CancellationToken ct) =>
            owner.rewrite.RequestGeoCacheRefetch(ct);

        /// <summary>Downloads whose cleanup is still owed must be looked at again before a clear completes.</summary>
        internal bool CleanupPendingRevalidation => owner.geoResourceDownload.NeedsCleanup;

        /// <summary>Throws while the cache cannot be read, so the clear is not known to hold.</summary>
        internal void RequireCommittedCacheClear()
        {
            if (owner.rewrite.CacheWarning is { } warning) throw new InvalidOperationException(warning);
        }

        /// <summary>
        /// Serves an owed refetch: an engine that runs from its cache (<paramref name="geoRewrite"/>)
        /// starts again, so it fetches its scripts anew.
        /// </summary>
        internal async Task ConsumeCoordinatedRefetchAsync(bool geoRewrite, CancellationToken ct)
        {
            if (!owner.rewrite.HasGeoRevalidationPending) return;
            if (geoRewrite && owner.rewrite.IsRunning)
            {
                await owner.rewrite.StopAsync();
                await owner.rewrite.StartAsync(owner.Snapshot.Rewrite, ct, owner.CaptureRewriteNotificationSink());
            }
            owner.rewrite.RefetchServed();
        }
    }

    /// <summary>Gives the runtime mutation gate back once, however it is disposed.</summary>
    private sealed class RuntimeMutationHold(SemaphoreSlim gate) : IDisposable, IAsyncDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0) gate.Release();
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Holds the runtime still (no connect or disconnect under way, and with
    /// <paramref name="requireUnowned"/> no connection held) until disposed.
    /// </summary>
    private async Task<RuntimeMutationHold> BeginOptionalRuntimeStateSnapshotAsync(bool requireUnowned, CancellationToken cancellationToken)
    {
        await runtimeMutation.WaitAsync(cancellationToken);
        var hold = new RuntimeMutationHold(runtimeMutation);
        if (CaptureRuntimeMutationSnapshot() != null || (requireUnowned && (ownsConnection || cleanupPending)))
        {
            hold.Dispose();
            throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
        }
        return hold;
    }

    /// <summary>Holds the runtime still while <paramref name="stable"/> accepts its state; else gives up.</summary>
    private async Task<RuntimeMutationHold> BeginRuntimeStateSnapshotIfStableAsync(Func<ClientSnapshot?, bool> stable, CancellationToken ct)
    {
        await runtimeMutation.WaitAsync(ct);
        var hold = new RuntimeMutationHold(runtimeMutation);
        if (!stable(CaptureRuntimeMutationSnapshot()))
        {
            hold.Dispose();
            throw new OperationCanceledException(L.T(L.ConnectionChangedWhileProcessing));
        }
        return hold;
    }

    /// <summary>
    /// A cache clear for the request's account becomes the current one; disposing it before it
    /// completed leaves the clear pending.
    /// </summary>
    private IDisposable RegisterRewriteCacheIntent(ClientRequest request, long generation)
    {
        long intent;
        lock (rewriteCacheStateLock)
        {
            intent = ++rewriteCacheIntent;
            rewriteCacheClearIntent = intent;
            rewriteCachePending = true;
            rewriteCacheClearing = true;
            rewriteCacheAccount = request.ExpectedAccountIdentity ?? Snapshot.AutomationAccountIdentity;
            Set(Snapshot, false);
        }
        return new RewriteCacheIntent { owner = this, intent = intent, generation = generation };
    }

    private sealed class RewriteCacheIntent : IDisposable
    {
        public ClientController owner;
        public long intent;
        public long generation;

        public void Dispose()
        {
            lock (owner.rewriteCacheStateLock)
            {
                if (owner.rewriteCacheClearIntent != intent || !owner.rewriteCacheClearing) return;
                owner.rewriteCacheClearing = false;
                // A connection that changed meanwhile may have used the cache: the clear stays owed.
                owner.rewriteCachePending = true;
                if (generation != Interlocked.Read(ref owner.connectionGeneration))
                    owner.rewriteCacheMessage = L.T(L.ConnectionChangedWhileProcessing);
                owner.Set(owner.Snapshot, false);
            }
        }
    }

    /// <summary>
    /// Ends the cache clear (only the one <paramref name="expectedIntent"/> names, when given);
    /// false when another clear took its place.
    /// </summary>
    private bool CompleteRewriteCache(long? expectedIntent = null)
    {
        lock (rewriteCacheStateLock)
        {
            if (expectedIntent is { } expected && expected != rewriteCacheClearIntent) return false;
            rewriteCachePending = false;
            rewriteCacheClearing = false;
            rewriteCacheMessage = null;
            Set(Snapshot, false);
            return true;
        }
    }

    /// <summary>Withdraws the clear of <paramref name="intent"/>; the cache stays owed a clear.</summary>
    private void CancelRewriteCacheClear(long intent)
    {
        lock (rewriteCacheStateLock)
        {
            if (intent != rewriteCacheClearIntent) return;
            rewriteCacheClearing = false;
            rewriteCacheClearIntent = 0;
            Set(Snapshot, false);
        }
    }

    /// <summary>The clear of <paramref name="intent"/> (any, when null) failed: it stays pending with a warning.</summary>
    private void FailRewriteCacheClear(long? intent)
    {
        lock (rewriteCacheStateLock)
        {
            if (intent is { } expected && expected != rewriteCacheClearIntent) return;
            rewriteCacheClearing = false;
            rewriteCachePending = true;
            rewriteCacheMessage = L.T(L.RewriteAdvancedWarningShort);
            Set(Snapshot, false);
        }
    }

    /// <summary>
    /// Checks that the rewrite engine can serve <paramref name="profile"/> (still the current one)
    /// with the saved settings; <paramref name="serveRefetch"/> also serves a refetch a clear left owed.
    /// </summary>
    private async Task ValidatedRewriteSupportAsync(StoredProfile profile, RewriteManager engine,
        bool serveRefetch, RewriteOperation guard, CancellationToken ct)
    {
        guard.Check();
        if (profile.Id != CurrentProfile.Id) throw new OperationCanceledException(L.T(L.ConnectionChangedWhileProcessing), ct);
        await engine.ValidateAsync(Snapshot.Rewrite, ct);
        if (serveRefetch) await geoData.ConsumeCoordinatedRefetchAsync(engine.HasGeoRewrite, ct);
        guard.Check();
    }

    /// <summary>Refuses a rewrite step while downloads still owe their cleanup.</summary>
    private sealed class RewriteOperation
    {
        private GeoData geo;

        internal static RewriteOperation Guard(GeoData geo) => new() { geo = geo };

        internal void Check()
        {
            if (geo.CleanupPendingRevalidation) throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
        }
    }

    /// <summary>Writes why the rewrite runs degraded, if it does, to the diagnostics journal.</summary>
    private async Task PersistRewriteDiagnosticsAsync()
    {
        if (rewrite.DegradationReason is { } reason)
            RecordOperationFailure(new InvalidOperationException(reason));
        await diagnostics.FlushAsync();
    }

    /// <summary>The rewrite settings last committed for the controller route and for the mixed route.</summary>
    private RewriteSettings? savedControllerRewriteSnapshot;
    private RewriteSettings? savedMixedRewriteSnapshot;

    /// <summary>The engine's lifecycle: it holds a settings handoff until the commit settles.</summary>
    private RewriteManager rewriteLifecycle => rewrite;

    /// <summary>Set by the host to apply a committed request to what runs.</summary>
    internal Action<ClientRequest>? ApplyRuntimeState { get; set; }

    /// <summary>The session of the rewrite engine that the committed settings run in.</summary>
    private string? EffectiveRewriteSessionId { get; set; }

    private readonly SemaphoreSlim configurationBarrierGate = new(1, 1);
    private readonly SemaphoreSlim rewriteBarrierGate = new(1, 1);

    /// <summary>
    /// Publishes the committed rewrite settings for the account the request was built for; they
    /// are kept as the saved settings of the route they ride.
    /// </summary>
    private async Task CommitReconciledRequestAsync(ClientRequest request, string? accountIdentity, string accountScope,
        bool authenticated, bool resourcesChanged, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (accountIdentity != Snapshot.AutomationAccountIdentity || accountScope != CurrentAccountScope ||
            authenticated != Snapshot.IsAuthenticated)
            throw new InvalidOperationException(L.T(L.AccountSnapshotStale));
        var committed = await rewrite.LoadSettingsAsync(ct);
        if ((request.Settings ?? Snapshot.Settings).ControllerPort is not null) savedControllerRewriteSnapshot = committed;
        else savedMixedRewriteSnapshot = committed;
        // Changed resources must not be recovered with the settings from before.
        if (resourcesChanged) CancelConnectionRecovery(true, true);
        Set(Snapshot with { Rewrite = committed, RewriteBypassedReason = rewrite.DegradationReason }, false);
    }

    /// <summary>Puts back the settings, rewrite settings and profile resources from before a failed commit.</summary>
    private void RestoreSettingsAfterFailedCommit(ClientRequest request, ClientSettings settings, RewriteSettings rewriteSettings,
        IReadOnlyList<ProfileFileResource>? resources)
    {
        var index = profiles.FindIndex(p => p.Id == CurrentProfile.Id);
        if (index >= 0 && !ReferenceEquals(profiles[index].FileResources, resources))
            profiles[index] = profiles[index] with { FileResources = resources };
        Set(Snapshot with
        {
            Settings = settings,
            Rewrite = rewriteSettings,
            Notice = request.IsUnsavedUiSave ? Snapshot.Notice : L.T(L.ActionCouldNotBeCompleted)
        }, false);
    }

    /// <summary>Checks the committed rewrite settings with the engine and says so.</summary>
    private async Task ExecuteRewriteVerificationAsync(CancellationToken ct)
    {
        await rewrite.ValidateAsync(Snapshot.Rewrite, ct);
        Set(Snapshot with { Notice = L.T(ProtectedText.RewriteSettingsValid()) }, false);
    }

    /// <summary>
    /// One configuration change at a time; while a connect or disconnect runs, only one that keeps
    /// the connection's settings may start.
    /// </summary>
    private async Task<ConfigurationOperationBarrier> BeginConfigurationOperationBarrierAsync(ClientSettings settings,
        CancellationToken cancellation)
    {
        await configurationBarrierGate.WaitAsync(cancellation);
        var barrier = new ConfigurationOperationBarrier(configurationBarrierGate);
        if (CaptureRuntimeMutationSnapshot() != null && !CustomRoutingRules.SameSettings(settings, Snapshot.Settings))
        {
            await barrier.DisposeAsync();
            throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
        }
        return barrier;
    }

    /// <summary>One versioned rewrite change at a time, for the version it was built against.</summary>
    private async Task<ConfigurationOperationBarrier> BeginRewriteBarrierAsync(long expectedVersion, CancellationToken ct)
    {
        await rewriteBarrierGate.WaitAsync(ct);
        var barrier = new ConfigurationOperationBarrier(rewriteBarrierGate);
        try { rewrite.RequireVersion(expectedVersion); }
        catch
        {
            barrier.Cancel();
            throw;
        }
        return barrier;
    }

    private static readonly HashSet<string> GeoCacheExtensions = new(StringComparer.OrdinalIgnoreCase) { ".dat", ".mmdb", ".metadb" };

    /// <summary>Deletes the geo files the profile keeps in its own resource folder.</summary>
    private static void DeleteOwnedGeoCachesFor(StoredProfile profile)
    {
        if (profile.FileResourceDirectory is not { } folder || !Directory.Exists(folder)) return;
        foreach (var file in Directory.EnumerateFiles(folder).Where(f => GeoCacheExtensions.Contains(Path.GetExtension(f))))
            File.Delete(file);
    }

    private sealed partial class CoreProcess
    {
        /// <summary>
        /// Enters an app request (<paramref name="operation"/>) for the connection of
        /// <paramref name="generation"/>: the runtime stays still until the fence is disposed.
        /// Refused when the account or the connection changed meanwhile.
        /// </summary>
        internal async Task<IAsyncDisposable> EnterAppRequestAsync(ManagedClient backend, long generation, string operation,
            RewriteSettings rewrite, bool ownsConnection, CancellationToken cancellationToken = default)
        {
            await owner.runtimeMutation.WaitAsync(cancellationToken);
            var fence = new RuntimeMutationHold(owner.runtimeMutation);
            if (!ReferenceEquals(owner.backend, backend) ||
                generation != Interlocked.Read(ref owner.connectionGeneration) ||
                ownsConnection != owner.ownsConnection ||
                rewrite != owner.Snapshot.Rewrite)
            {
                fence.Dispose();
                throw new OperationCanceledException(operation + ": " + L.T(L.ConnectionChangedWhileProcessing), cancellationToken);
            }
            return fence;
        }

        /// <summary>
        /// Downloads a provider through the core this client runs (its mixed port), else through
        /// the system's route.
        /// </summary>
        internal async Task DownloadProviderAsync(ManagedClient backend, Uri url, IReadOnlyDictionary<string, string[]> headers,
            FetchContent content, CancellationToken ct)
        {
            if (!ReferenceEquals(owner.backend, backend))
                throw new OperationCanceledException(L.T(L.ConnectionChangedWhileProcessing), ct);
            var route = owner.ownsConnection && owner.Snapshot.ActiveMixedPort is { } port
                ? new SubscriptionRoute(SubscriptionRouteKind.Local, port)
                : new SubscriptionRoute(SubscriptionRouteKind.System);
            using var handler = ResourceReadHandler.CreateHandler(route);
            var bytes = await new ProviderDownload { owner = owner, url = url, headers = headers, ct = ct }.DownloadAsync(handler);
            content.SetContent(bytes, null, null);
        }
    }

    /// <summary>Rules the providers' and the recovery's paths call as Runtime.X.</summary>
    private static partial class Runtime
    {
        /// <summary>
        /// What a failed recovery leaves: a cancelled one is for the host to retry; with the
        /// journal gone the setting is back; a proxy write failure is partial; anything else
        /// needs review.
        /// </summary>
        internal static ProxyRecoveryInfo ClassifyProxyRecovery(Exception error, string directory, string keyPath) => error switch
        {
            OperationCanceledException => new(ProxyRecoveryKind.RequiresHostRetry, L.T(L.ProxyRecoveryHostRetry)),
            _ when !File.Exists(Path.Combine(directory, baa.dli.aOe())) => new(ProxyRecoveryKind.None, ""),
            _ when SystemProxyManager.IsRecoveryFailure(error) && !error.Message.Contains(keyPath, StringComparison.OrdinalIgnoreCase)
                => new(ProxyRecoveryKind.PartialFailure, error.Message),
            _ => new(ProxyRecoveryKind.Blocked, L.T(L.ProxyRecoveryRequiresReview)),
        };

        /// <summary>
        /// A fetcher over <paramref name="get"/> that lets redirects through to the caller and
        /// throws for any other reply that is not a success.
        /// </summary>
        internal static Func<Uri, Task<HttpResponseMessage>> RequestFetcherUsing(Func<Uri, Task<HttpResponseMessage>> get) =>
            async address =>
            {
                var reply = await get(address);
                if (reply.IsSuccessStatusCode || (int)reply.StatusCode is >= 300 and < 400) return reply;
                using (reply) reply.EnsureSuccessStatusCode();
                return reply;
            };
    }
}
