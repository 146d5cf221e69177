/*
 * Starts node-source refreshes, finishes proxy recovery, reconnects the runtime after an
 * interruption, clears the rewrite cache, commits rewrite settings and downloads provider files.
 * Configuration work is serialized on syncGate and runtime changes on the runtimeMutation
 * semaphore, and both are released before long follow-up work is awaited. Recovery work carries a
 * version that is rechecked against recoveryWork under recoveryGate, so a superseded attempt
 * returns without touching state. State that the UI sees is published by replacing Snapshot
 * through Set.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// The refresh is started while syncGate and disposalLock are held, so no refresh can begin
    /// once disposing is set. The returned task is awaited only after the gate is released, so
    /// other configuration work is not blocked for the length of the refresh. The request must
    /// carry NodeSources and ExpectedAuthenticationIntent; the null-forgiving reads throw if either
    /// is missing.
    /// </summary>
    private async Task StartNodeSourceRefreshAsync(ClientRequest request, CancellationToken ct)
    {
        // The profile is read before waiting on the gate, so the refresh targets the profile that
        // was current when the call began.
        var profile = CurrentProfile;
        await syncGate.WaitAsync(ct);
        Task? task;
        try
        {
            lock (disposalLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                // Only managed profiles get explicit refresh targets; other profiles pass null.
                task = BeginNodeSourceRefresh(
                    profile,
                    request.NodeSources!.Length,
                    request.ExpectedAuthenticationIntent!.Value,
                    ct,
                    profile.IsManaged ? ProfilePreparation.NodeRefreshTargets(profile, Snapshot.Settings) : null);
            }
        }
        finally { syncGate.Release(); }
        await task;
        // Throws after the refresh completes if cancellation was requested meanwhile, even when
        // the refresh itself finished normally.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Claims runtimeMutation in up to three tries. A try that finds a runtime mutation snapshot
    /// releases the semaphore, publishes a busy notice, waits for that snapshot to be restored and
    /// tries again. For example, a snapshot on try 0 and none on try 1 claims on try 1. Once
    /// claimed, the semaphore is released by the finally block on every path, and any failure is
    /// classified and returned rather than thrown.
    /// </summary>
    private async Task<ProxyRecoveryInfo> EndProxyRecoveryCoreAsync(
        string? ticket,
        bool forExit,
        CancellationToken ct)
    {
        StartRecordedClearSupervision();
        bool claimed = false;
        for (int attempt = 0; attempt < 3 && !claimed; attempt++)
        {
            // A ticket that no longer matches the proxy's current ticket means this recovery was
            // superseded; exit-time recovery skips the check. This exception escapes the method
            // because it is thrown before the try block.
            if (!forExit && ticket != proxy.RecoveryTicket)
            {
                throw new OperationCanceledException(
                    L.T(L.ProxyRecoveryCancelled));
            }
            await runtimeMutation.WaitAsync(ct);
            var snapshot = CaptureRuntimeMutationSnapshot();
            if (snapshot != null)
            {
                // The semaphore is released before the restore is awaited, so this method does not
                // hold it while waiting.
                runtimeMutation.Release();
                lock (rewriteCacheStateLock)
                {
                    Set(Snapshot with
                    {
                        ProxyRecovery = new ProxyRecoveryInfo(Snapshot.ProxyRecovery.Kind, L.T(L.ProcessBusy)),
                        ProxyRecoveryBusy = true
                    }, false);
                }
                await RestoreStableRuntimeMutationSnapshotAsync(snapshot, ct);
                continue;
            }
            claimed = true;
        }
        // After three failed tries the semaphore is not held, so this returns before the try whose
        // finally would release it.
        if (!claimed)
        {
            return new(ProxyRecoveryKind.RequiresHostRetry, L.T(L.ProxyRecoveryHostRetry));
        }
        try
        {
            // Checked again after claiming, because the ticket can change while the semaphore is
            // awaited; this exception is caught below and classified.
            if (!forExit && ticket != proxy.RecoveryTicket)
            {
                throw new OperationCanceledException(L.T(L.ProxyRecoveryCancelled));
            }
            try
            {
                await proxy.RunRecoveryAsync(ct);
            }
            catch (CloseSystemProxyAbortException error)
            {
                // The wrapped exception is thrown in place of the wrapper, so the classification
                // below sees the inner error.
                throw error.PropertyChange;
            }
            // These commit steps run in this order; if any step throws, recoveredSettingsCommitted
            // stays unset and the catch classifies the failure.
            ClearConnectionPolicy();
            rewrite.SkipDeferredCleanup();
            AddRewriteDirectory(directory);
            RequireNoAuditRemainder();
            proxy.DiscardRecoveryTicket();
            RecoveryJournal.RequireConnectionPolicyCommitted(
                proxy.RecoveryDirectory, encryptionKeyPath);
            recoveredSettingsCommitted = true;
            // Compared after DiscardRecoveryTicket, so this is true only when the proxy's ticket
            // no longer equals the caller's. A null ticket paired with a null proxy ticket gives
            // false, and the result is RecordedClear instead of None.
            bool committed = ticket != proxy.RecoveryTicket;
            RewriteRoute? committedTopology = null;
            lock (rewriteCacheStateLock)
            {
                ProxyRecoveryInfo info;
                if (committed)
                {
                    info = new ProxyRecoveryInfo(ProxyRecoveryKind.None, null);
                    CompleteRecoverySettingsView();
                    rewrite.DiscardConnectionEpoch();
                    committedTopology = CommittedRewriteTopology();
                    NotifyRewriteTopology(committedTopology);
                    Set(Snapshot with { ProxyRecovery = info, ProxyRecoveryBusy = false },
                        false);
                    // Cleanup attention is published only for a ticket whose lowercase form is in
                    // the prepared set.
                    if (ticket != null &&
                        preparedRecoveryCommitCleanup is { } prepared &&
                        prepared.Contains(ticket.ToLowerInvariant()))
                    {
                        PublishPreparedRecoveryCommitCleanupAttention_NoLock();
                    }
                }
                else
                {
                    info = new ProxyRecoveryInfo(ProxyRecoveryKind.RecordedClear, null);
                    Set(Snapshot with
                    {
                        ProxyRecovery = info,
                        ProxyRecoveryBusy = false
                    }, false);
                }
                // The resume revocation runs for both the committed and the recorded-clear
                // outcome, while the lock is still held.
                proxyRecoveryRevokeResume?.Invoke();
                return info;
            }
        }
        catch (Exception error)
        {
            // On exit, a failed recovery still clears the connection policy and asks the proxy to
            // clean up on its next run before the failure is classified.
            if (forExit)
            {
                ClearConnectionPolicy();
                proxy.CleanupOnNextRun();
            }
            // Every failure after the claim, including cancellation, is classified and published,
            // and returned as the result instead of being rethrown.
            var info = Runtime.ClassifyProxyRecovery(
                error,
                directory,
                encryptionKeyPath);
            PublishProxyRecovery(info, false);
            return info;
        }
        finally { runtimeMutation.Release(); }
    }

    /// <summary>
    /// Interrupt mode waits two 20 s delays, each bounded by its own timer started with it, and
    /// after them caps the attempt at 30 s; the maintenance release token then gets a 10 s budget.
    /// A cancel during the first delay clears connection state only if this is still the current
    /// work.
    /// </summary>
    private async Task RecoverConnectionAsync(
        long version,
        bool interrupt,
        bool checkOrdinaryListener,
        CancellationTokenSource cancellation)
    {
        // The three sources exist only in interrupt mode and are disposed when the method returns.
        using var interruption = interrupt
            ? new CancellationTokenSource()
            : null;
        using var released = interrupt
            ? new CancellationTokenSource()
            : null;
        using var deliberate = interrupt
            ? new CancellationTokenSource(TimeSpan.FromSeconds(20))
            : null;
        CancellationToken release;
        CancellationToken token;
        if (interrupt)
        {
            try
            {
                var delay = recoveryDelay ?? environment!.DelayAsync;
                // The first delay uses the recovery delay when one is set and otherwise the
                // environment's delay.
                await delay(TimeSpan.FromSeconds(20), deliberate!.Token);
                released!.CancelAfter(TimeSpan.FromSeconds(20));
                await delay(
                    TimeSpan.FromSeconds(20),
                    released!.Token);
            }
            catch (OperationCanceledException)
                when (deliberate?.IsCancellationRequested == true)
            {
                lock (recoveryGate)
                {
                    if (version == recoveryWork)
                    {
                        ClearConnectionState(markChanged: true, refresh: true);
                    }
                }
                return;
            }
            // The second delay can return after the released timer has already fired; that case is
            // reported as a timeout rather than treated as success.
            if (released!.IsCancellationRequested)
            {
                throw new TimeoutException();
            }
            cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            interruption!.CancelAfter(TimeSpan.FromSeconds(10));
            // Ordinary traffic is restarted before maintenance starts the runtime, and the
            // listener probe is not awaited.
            StartRecoveredOrdinaryTraffic();
            if (checkOrdinaryListener)
            {
                _ = ProbeOrdinaryListener(stopping.Token);
            }
            // In interrupt mode the release token comes from its own 10 s source, while otherwise
            // release and work share the caller's token.
            release = interruption!.Token;
        }
        else
        {
            release = cancellation.Token;
        }
        token = cancellation.Token;
        // The generation is read before maintenance and is replaced only when the runtime actually
        // starts.
        var generation = Interlocked.Read(ref connectionGeneration);
        MaintenanceAttempt maintenance;
        // The lease is taken only when no authentication intent or account session exists and this
        // controller owns the connection. Its predicate rechecks only the first two conditions,
        // and the lease is disposed as soon as the start attempt returns.
        using (var lease = Interlocked.Read(ref authenticationIntent) is 0 &&
                   accountSession == null && ownsConnection ? await FullMaintenanceLease.AcquireAsync(
                        () => Interlocked.Read(ref authenticationIntent) is 0 &&
                            accountSession == null) : null)
        {
            maintenance = await RuntimeProcess.EnsureStartedForMaintenanceAsync(
                backend!,
                ConfigurationDirectory,
                release,
                token);
        }
        // Conflicts and an unavailable runtime queue a delayed retry, but only for current,
        // uncancelled work; the method returns either way.
        if (maintenance.Outcome is RuntimeStartOutcome.Conflict
            or RuntimeStartOutcome.TransientConflict
            or RuntimeStartOutcome.Unavailable)
        {
            lock (recoveryGate)
            {
                if (version == recoveryWork && !cancellation.IsCancellationRequested)
                {
                    _ = QueueRecoveryRetryAfterDelay(version, interrupt);
                }
            }
            return;
        }
        if (maintenance.Outcome == RuntimeStartOutcome.Started)
        {
            // The epoch is advanced before the lock is taken, and the version and cancellation are
            // then rechecked because the await can overlap a newer recovery.
            generation = await runtimeEpoch!.AdvanceAsync(generation, token);
            lock (recoveryGate)
            {
                if (version != recoveryWork || cancellation.IsCancellationRequested)
                {
                    return;
                }
                // Launch resume data takes precedence over the recovery scope. It is read before
                // launchResume is cleared, so it is consumed exactly once.
                var profile = launchResume?.Profile ?? recoveryScope?.Profile;
                var recoverySettings = launchResume?.Settings ?? recoveryScope?.Settings;
                var resumeWasLaunch = launchResume != null;
                var recoveredRouting = launchResume?.Rewrite ?? recoveryScope?.Rewrite;
                launchResume = null;
                ownsConnection = true;
                if (!stoppingImmediately && clashApi != null)
                {
                    RuntimeProcess.Monitor(backend!, generation, clashApi, RuntimeEndedAsync);
                }
                // The restored notice appears for a recovery scope, for an interruption, or for a
                // launch resume whose routing was enabled; otherwise the notice is cleared.
                Set(Snapshot with
                {
                    RecoveryWaiting = false,
                    Notice = recoveryScope != null ||
                        interrupt ||
                        (resumeWasLaunch && recoveredRouting?.Enabled == true)
                            ? L.T(L.ConnectionRestored)
                            : null
                }, false);
                if (profile != null &&
                    recoverySettings != null &&
                    (recoveryScope != null || interrupt || resumeWasLaunch))
                {
                    // Routing recovery runs in the background; it passes false for a launch resume
                    // and null otherwise.
                    _ = RecoverConnectionRoutingAsync(
                        backend!,
                        profile,
                        recoverySettings,
                        generation,
                        recoveryAttemptId: null,
                        resumeWasLaunch ? false : null,
                        recoveredRouting);
                }
            }
            return;
        }
        // For any other outcome, a pending launch resume is dropped from the store, and a failure
        // to clear the store is ignored.
        if (launchResume != null && recoveryWork == version)
        {
            try { ResumeStore.Clear(); }
            catch (Exception) { }
        }
        lock (recoveryGate)
        {
            if (version != recoveryWork)
            {
                return;
            }
            // The attempt is finished as Released, with the runtime's own detail used only when it
            // matches the access-denied message. A true result means the attempt released the
            // connection, so state is cleared and marked changed.
            bool releasedMutation = recovery.FinishTriggeredAttempt(RuntimeReconnectState.Released, RuntimeAccessDeniedMessage.Matches(maintenance.Detail) ? maintenance.Detail : ReconnectStatusMessage.Text(RuntimeReconnectState.Released));
            if (releasedMutation)
            {
                ClearConnectionState(markChanged: true, refresh: true);
                return;
            }
            // A cancelled attempt clears state without marking it changed.
            if (cancellation.IsCancellationRequested)
            {
                ClearConnectionState(markChanged: false, refresh: true);
                return;
            }
            bool scheduled;
            // Only non-interrupt recovery queues an immediate retry; interrupt mode returns here
            // without a retry or a notice.
            if (!interrupt)
            {
                scheduled = QueueRecoveryRetry(version);
                if (!scheduled)
                {
                    // The notice is chosen in order: a failed launch with TUN off and failed
                    // elevation reports the switch to TUN mode, a failed launch with TUN on
                    // reports that the action could not complete, and anything else reports an
                    // interrupted connection.
                    Set(Snapshot with
                    {
                        Notice = maintenance.Outcome == RuntimeStartOutcome.FailedLaunch && !Snapshot.Settings.TunEnabled && RuntimeElevation.Failed(maintenance.Detail) ? L.T(L.ServiceModeSwitchedToTun) : maintenance.Outcome == RuntimeStartOutcome.FailedLaunch && Snapshot.Settings.TunEnabled ? L.T(L.ActionCouldNotBeCompleted) : L.T(L.ConnectionInterrupted)
                    }, false);
                    return;
                }
            }
            return;
        }
    }

    /// <summary>
    /// The request is checked against the current authentication intent before any gate is taken.
    /// Managed profiles are retried through rewriteCacheRetry and completed only when no geo
    /// revalidation was pending before or after the retry. Other profiles are validated and then
    /// always completed.
    /// </summary>
    private async Task ExecuteRewriteCacheAsync(ClientRequest request, CancellationToken ct)
    {
        CheckRewriteCacheRequest(request, Interlocked.Read(ref authenticationIntent));
        StoredProfile profile;
        await syncGate.WaitAsync(ct);
        RuntimeMutationHold held;
        // If taking the hold throws, the gate is released here because the try/finally below has
        // not been entered yet.
        try { held = await BeginOptionalRuntimeStateSnapshotAsync(requireUnowned: true, cancellationToken: ct); }
        catch { syncGate.Release(); throw; }
        // The hold is disposed at the end of the method, so it outlives the gate, which is
        // released after the cache clear.
        await using var stateSnapshot = held;
        try
        {
            // The cache is not cleared while this controller owns a connection or cleanup is
            // pending.
            if (ownsConnection || cleanupPending) throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
            await geoData!.ClearCacheAndCoordinatedRefetchAsync(ct);
            profile = CurrentProfile;
        }
        finally
        { syncGate.Release(); }
        // The intent records the connection generation that follows the clear and is disposed when
        // the method ends.
        using var intent = RegisterRewriteCacheIntent(
            request,
            Interlocked.Read(ref connectionGeneration));
        if (profile.IsManaged)
        {
            var pending = rewrite.HasGeoRevalidationPending;
            await rewriteCacheRetry!(profile, false, ct);
            var retried = rewrite.HasGeoRevalidationPending;
            if (!retried && !pending) CompleteRewriteCache();
        }
        else
        {
            await ValidatedRewriteSupportAsync(
                profile,
                rewrite,
                true,
                RewriteOperation.Guard(geoData!),
                ct);
            CompleteRewriteCache();
        }
    }

    /// <summary>
    /// With no expected intent this performs the clear itself; with an intent it finishes a clear
    /// already registered for that intent, and any failure marks the intent as failed. When
    /// rewriteCacheRetry is set it drives the whole operation, and the stable-snapshot path below
    /// is skipped.
    /// </summary>
    private async Task ConsumeRewriteCacheClearAsync(
        long? expectedIntent = null,
        bool propagate = false)
    {
        try
        {
            // A cleanup-time revalidation that is still pending cancels the intent instead of
            // finishing it.
            if (expectedIntent != null && geoData!.CleanupPendingRevalidation)
            {
                CancelRewriteCacheClear(expectedIntent.Value);
                return;
            }
            if (rewriteCacheRetry is { } retry)
            {
                var profile = CurrentProfile;
                var pending = rewrite.HasGeoRevalidationPending;
                // The second argument is the inverse of propagate.
                await retry(profile, !propagate, CancellationToken.None);
                var retried = rewrite.HasGeoRevalidationPending;
                // The clear fails when geo revalidation was pending before or after the retry, or
                // when the expected intent cannot be completed.
                if (retried || pending || (expectedIntent != null &&!CompleteRewriteCache(expectedIntent.Value)))
                {
                    FailRewriteCacheClear(expectedIntent);
                    if (expectedIntent == null)
                    {
                        Set(Snapshot with
                        {
                            Notice = L.T(L.RewriteAdvancedWarningShort),
                            RewriteBypassedReason = rewrite.DegradationReason
                        }, false);
                    }
                }
                else if (!rewrite.HasGeoRewrite)
                {
                    // The deferred cleanup flag is reset only when the clear succeeded and no geo
                    // rewrite remains.
                    rewriteCleanupDeferred = false;
                }
                return;
            }
            // A hold is taken only with an intent, and only if no runtime snapshot exists and the
            // intent is still current. Without an intent the using statement holds null.
            using (expectedIntent == null ? null : await BeginRuntimeStateSnapshotIfStableAsync(
                snapshot => snapshot == null && rewriteCacheClearIntent == expectedIntent,
                CancellationToken.None))
            {
                if (expectedIntent == null)
                {
                    if (cleanupPending || ownsConnection) throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
                    await geoData!.ClearCacheAndCoordinatedRefetchAsync(CancellationToken.None);
                }
                else
                {
                    // With an intent the clear must already be committed; it is not performed
                    // again.
                    geoData!.RequireCommittedCacheClear();
                }
                rewriteCleanupDeferred = false;
                if (expectedIntent != null && !CompleteRewriteCache(expectedIntent.Value))
                {
                    FailRewriteCacheClear(expectedIntent);
                }
            }
        }
        catch (Exception error) when (expectedIntent != null &&
            (error is not OperationCanceledException ||
             rewriteCacheClearIntent == expectedIntent))
        {
            FailRewriteCacheClear(expectedIntent);
            // When propagate is set, non-cancellation errors are rethrown after the intent is
            // marked failed.
            if (propagate && error is not OperationCanceledException)
            { throw; }
        }
    }

    /// <summary>
    /// In-flight cache and topology work is awaited first, and only its cancellation is ignored.
    /// The published topology is then sent again before the rewrite is disposed. Failures while
    /// disposing or persisting diagnostics are published, not thrown.
    /// </summary>
    private async Task StopRewriteAsync()
    {
        if (rewriteCacheWork is { } work)
        {
            try { await work; }
            catch (OperationCanceledException) { }
        }
        if (controllerRewriteTopologyWork != null)
        {
            try { await controllerRewriteTopologyWork; }
            catch (OperationCanceledException) { }
        }
        if (mixedRewriteTopologyWork != null)
        {
            try { await mixedRewriteTopologyWork; }
            catch (OperationCanceledException) { }
        }
        NotifyRewriteTopology(rewriteTopologyPublished);
        try
        {
            await rewrite.DisposeAsync();
            await PersistRewriteDiagnosticsAsync();
        }
        catch (Exception error)
        {
            PublishRewriteFailure(error);
        }
    }

    /// <summary>
    /// Returns true on success; failures surface as exceptions. syncGate is released early once the
    /// settings are committed, and gateHeld tells the finally block whether it still owns the gate.
    /// </summary>
    private async Task<bool> ExecuteRewriteAsync(ClientRequest request, CancellationToken ct)
    {
        if (request.Rewrite == null)
        {
            throw new InvalidOperationException(L.T(L.AccountSnapshotStale));
        }
        // Missing request values fall back to the current snapshot and authentication intent.
        var requestAccountIdentity = request.ExpectedAccountIdentity ??
            Snapshot.AutomationAccountIdentity;
        var requestAuthenticationTicket = request.ExpectedAuthenticationIntent ??
            Volatile.Read(ref authenticationIntent);
        var requestSettings = request.Settings ?? Snapshot.Settings;
        await syncGate.WaitAsync(ct);
        var gateHeld = true;
        ConfigurationOperationBarrier? rewriteBarrier=null;
        try
        {
            // The configuration barrier is disposed when the try block ends, before the finally
            // block runs.
            await using var rewriteConfigurationBarrier =
                await BeginConfigurationOperationBarrierAsync(
                    requestSettings,
                    cancellation: ct);
            // A pinned rewrite version must match the current one; in-progress topology work is
            // awaited so the change does not overlap it, ignoring only cancellation.
            if (request.ExpectedRewriteVersion is {} expectedVersion) {
                CheckRewriteCacheRequest(request, requestAuthenticationTicket);
                rewrite.RequireVersion(expectedVersion);
                rewriteBarrier=await BeginRewriteBarrierAsync(expectedVersion,ct);
                if(controllerRewriteTopologyWork?.IsCompleted==false)try{await controllerRewriteTopologyWork;}catch(OperationCanceledException){}
                if(mixedRewriteTopologyWork?.IsCompleted==false)try{await mixedRewriteTopologyWork;}catch(OperationCanceledException){}
            }
            ValidateRoutingSettingsChange(request);
            var oldSettings = Snapshot.Settings;
            var oldResources = CurrentProfile.FileResources;
            var oldRewrite = Snapshot.Rewrite;
            // Turning rewrite off while a cache warning exists triggers a geo cache refetch and
            // deletes this profile's owned caches before the new state is built.
            if (!request.Rewrite.Enabled && rewrite.CacheWarning != null)
            {
                var profile = CurrentProfile;
                await rewrite.RequestGeoCacheRefetch(ct);
                DeleteOwnedGeoCachesFor(profile);
                clashApi?.InvalidateProxyReads();
            }
            // The new state takes its rewrite flags from the request but its TUN mode and
            // controller port from the settings as they were before this change.
            var effective=new RewriteState(new RewriteUserPreference(request.Rewrite.Enabled,oldSettings.TunEnabled,oldSettings.ControllerPort is not null,request.Rewrite.AllowUdp,request.Rewrite.DisableQuic,request.Rewrite.ResourceMirror,request.Rewrite.CustomGeoSite,request.Rewrite.CustomGeoIp,request.Rewrite.CustomMmdb),oldSettings.ControllerPort,savedControllerRewriteSnapshot,savedMixedRewriteSnapshot,rewrite.StoredPreferenceWasSemanticallyRepaired).Normalized();
            var handoff = effective.ReconciledWith(oldRewrite);
            var resourcesChanged = !handoff.EquivalentTo(oldRewrite);
            await rewriteLifecycle!.PreserveCoreHandoffAsync(handoff, ct);
            RuntimeSettingsCommitPreparation settingsPreparation;
            try
            {settingsPreparation=rewrite.PrepareSettingsCommit();}
            catch{await rewrite.RollbackHandoffAsync();throw;}
            try
            {
                await CommitReconciledRequestAsync(request,requestAccountIdentity,CurrentAccountScope,Snapshot.IsAuthenticated,resourcesChanged,ct);
                settingsPreparation.AfterDurable();await PersistRewriteDiagnosticsAsync();
                if (settingsPreparation.RemovedLegacy) PublishRewriteCacheWarning();
            }
            catch (Exception error) when (error is not OperationCanceledException||!request.IsUnsavedUiSave)
            {
                settingsPreparation.Restore();RestoreSettingsAfterFailedCommit(request,oldSettings,oldRewrite,oldResources);throw;
            }
            ApplyRuntimeState?.Invoke(request);
            recoveryScope = null;
            try{EffectiveRewriteSessionId=await rewrite.ResolveOwnedSessionIdAsync();}
            finally{NotifyRewriteTopology(rewriteTopologyPublished);}
            // Nulling the barrier after Complete makes the Cancel in the finally block do nothing,
            // and clearing gateHeld stops a second release of the gate.
            rewriteBarrier?.Complete();syncGate.Release();gateHeld=false;rewriteBarrier=null;
            // The follow-up steps run without the gate; unsaved UI saves skip the coordinated
            // refetch.
            if(!request.IsUnsavedUiSave) await geoData!.ConsumeCoordinatedRefetchAsync(rewrite.HasGeoRewrite,CancellationToken.None);
            if (request.StartRewriteVerification) await ExecuteRewriteVerificationAsync(CancellationToken.None);
            if (request.Rewrite?.ClearCache == true) await ClearRewriteScriptCacheAsync();
            return true;
        }
        finally
        {rewriteBarrier?.Cancel();if(gateHeld)syncGate.Release();}
    }


    /// <summary>
    /// The direct route runs the fetch inside an app-request fence tied to the current connection
    /// generation, using a client that bypasses any proxy. Other routes leave the download to the
    /// backend. Either path fills content, and its bytes are returned.
    /// </summary>
    private async Task<byte[]> DownloadProviderOnRouteAsync(
        System.Text.Json.Nodes.JsonObject source,
        string route,
        Uri url,
        IReadOnlyDictionary<string, string[]> headers,
        CancellationToken ct)
    {
        var content = new FetchContent();
        if (route == R.Direct)
        {
            var state = new RequestProviderState(source);
            var generation = Interlocked.Read(ref connectionGeneration);
            await using var fence = await RuntimeProcess.EnterAppRequestAsync(
                    backend!,
                    generation,
                    "provider.refreshFile",
                    Snapshot.Rewrite,
                    ownsConnection,
                    cancellationToken: ct);
            await ManagedClient.WithAppRequestFenceAsync(
                fence,
                async () =>
                {
                    // A new client is built for each download and disposed in the finally block.
                    var direct = new HttpClient(new SocketsHttpHandler
                    {
                        AllowAutoRedirect = false,
                        UseProxy = false,
                        AutomaticDecompression = DecompressionMethods.All
                    });
                    try
                    {
                        return await state.FetchAsync(
                            Runtime.RequestFetcherUsing(
                                requested => direct.GetAsync(
                                    requested,
                                    HttpCompletionOption.ResponseHeadersRead,
                                    ct)));
                    }
                    finally { direct.Dispose(); }
                },
                async response =>
                {
                    // A response without content is reported as a missing file.
                    if (response.Content == null)
                    {
                        throw new FileNotFoundException();
                    }
                    // The limit is at least 1024 bytes even if ConfigurationLimits.MaximumBytes is
                    // smaller or zero. The size is checked only after the whole body is buffered.
                    var limit = Math.Max(1024, ConfigurationLimits.MaximumBytes);
                    var buffer = new MemoryStream();
                    try
                    {
                        await new System.Net.Http.StreamContent(response.Content)
                            .CopyToAsync(buffer, ct);
                    }
                    catch (Exception transport)
                    {
                        buffer.Dispose();
                        if (transport is OperationCanceledException)
                        {
                            throw;
                        }
                        throw new IOException(L.T(L.AppRequestProxyRead), transport);
                    }
                    if (buffer.Length > limit)
                    {
                        buffer.Dispose();
                        throw new InvalidOperationException(L.T(
                            L.FileSizeLimitExceeded));
                    }
                    var bytes = buffer.ToArray();
                    buffer.Dispose();
                    content.SetContent(
                        bytes,
                        response.ContentType,
                        response.Filename);
                });
        }
        else
        {
            await RuntimeProcess.DownloadProviderAsync(backend!, url, headers, content, ct);
        }
        return content.Bytes!;
    }
}
