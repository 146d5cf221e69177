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
    /// True only while the world a refresh captured is still current: same intent, profile,
    /// account, session, authentication, core settings and rewrite state. Any mismatch means the
    /// result must be dropped as stale. With requireRunning it also demands the same connected
    /// runtime generation, configuration and revision, so a result is never applied to a core that
    /// was restarted or reconfigured meanwhile.
    /// </summary>
    private bool NodeSourceScopeMatches(NodeSourceScope scope, bool requireRunning) =>
        !stopping.IsCancellationRequested && !disposing
        && scope.Intent == Interlocked.Read(ref nodeSourceRefreshIntent)
        && scope.Profile.Id == Snapshot.ProfileId
        && profiles.Contains(scope.Profile)
        && scope.AccountScope == CurrentAccountScope
        && ReferenceEquals(scope.Backend, backend)
        && ReferenceEquals(scope.Session, accountSession)
        && scope.Authenticated == Snapshot.IsAuthenticated
        && scope.Guest == Snapshot.IsGuest
        && scope.Email == Snapshot.Email
        && scope.AccountIdentity == Snapshot.AutomationAccountIdentity
        && scope.Authentication == Volatile.Read(ref authenticationIntent)
        && SettingsChangePolicy.SameCoreInputs(scope.Settings, Snapshot.Settings)
        && scope.Rewrite == Snapshot.Rewrite
        && (scope.Names == null || scope.SelectionTicket == nodeSelectionSequence)
        && (!requireRunning
            || (!configurationApplyUnknown
                && ownsConnection
                && Snapshot.Phase == ConnectionPhase.Connected
                && scope.Generation == Interlocked.Read(ref connectionGeneration)
                && scope.Configuration == activeConfiguration
                && scope.RuntimeRevision == runtimeRevision));
    /// <summary>
    /// The scope is built under syncGate and disposalLock so it cannot capture a half-applied
    /// profile or settings change, but the refresh itself is awaited after the gate is released
    /// because the run takes syncGate again for file providers.
    /// </summary>
    private async Task StartNodeSourceRefreshAsync(ClientRequest request, CancellationToken ct)
    {
        var profile = CurrentProfile;
        await syncGate.WaitAsync(ct);
        Task? task;
        try
        {
            lock (disposalLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
                task = BeginNodeSourceRefresh(
                    profile,
                    request.NodeSources!.Length,
                    request.ExpectedAuthenticationIntent!.Value,
                    ct,
                    profile.IsManaged ? CustomRoutingRules.ManagedSourceNames(profile.Content) : null);
            }
        }
        finally { syncGate.Release(); }
        await task;
        // A refresh that was declined or went stale still completes normally, so cancellation is
        // re-checked to report it to the caller.
        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Starts a refresh only if the intent is still current, none is running and, for automatic
    /// runs, no manual refresh is waiting; otherwise returns a completed task so duplicate triggers
    /// are absorbed. Names non-null marks an automatic file-provider run.
    /// </summary>
    private Task BeginNodeSourceRefresh(
        StoredProfile profile,
        int sourceCount,
        long intent,
        CancellationToken ct,
        IReadOnlySet<ProviderSourceId>? names = null,
        DateTimeOffset? attemptedAt = null)
    {
        // Captured before taking the locks so the run compares against the state seen at request
        // time, not whatever a later change leaves behind.
        var scope = new NodeSourceScope(
            profile,
            CurrentAccountScope,
            backend!,
            accountSession,
            Snapshot.IsAuthenticated,
            Snapshot.IsGuest,
            Snapshot.Email,
            Snapshot.Settings,
            Snapshot.Rewrite,
            activeConfiguration,
            runtimeRevision,
            Interlocked.Read(ref connectionGeneration),
            intent,
            sourceCount,
            [.. Snapshot.Nodes.Where(n => n.IsSelected && n.Kind == Dordator.Client.UI.BoundText.Vbs)],
            nodeSelectionSequence,
            names,
            Snapshot.AutomationAccountIdentity,
            Volatile.Read(ref authenticationIntent));
        CancellationTokenSource cancellation;
        Task run;
        lock (disposalLock)
        {
            ObjectDisposedException.ThrowIf(disposing, this);
            lock (nodeSourceRefreshLock)
            {
                // Reads nodeSourceRefreshIntent without Interlocked because nodeSourceRefreshLock
                // orders it with writers here.
                if (intent == nodeSourceRefreshIntent &&
                    (nodeSourceRefreshRun is not { IsCompleted: false }) &&
                    (names == null || manualNodeSourceRefreshWaiters == 0))
                {
                    cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
                    nodeSourceRefreshCancellation = cancellation;
                    nodeSourceRefreshAutomatic = names != null;
                    Set(Snapshot with
                    {
                        IsRefreshingNodeSources = true,
                        NodeSourceRefresh = scope.RefreshesNodes ? null : Snapshot.NodeSourceRefresh
                    }, names != null);
                    if (names != null)
                    {
                        // Each named provider is rescheduled from the attempt time even if the run
                        // later fails, so a failing source is retried one interval later instead
                        // of in a tight loop.
                        foreach (var name in names)
                        {
                            if (providerIntervals.TryGetValue(name, out var item))
                            {
                                providerIntervals[name] = item with
                                {
                                    NextAttempt = (attemptedAt ?? DateTimeOffset.UtcNow) + item.Interval
                                };
                            }
                            // Dropping the due marker stops the same file provider being picked
                            // again while this run is in flight.
                            fileProviderDue.Remove(name);
                        }
                    }
                    run = nodeSourceRefreshRun = RunNodeSourceRefreshAsync(scope, scope.Names is null, cancellation);
                }
                else
                {
                    run = Task.CompletedTask;
                }
            }
        }
        return run;
    }

    private void PublishNodeSourceResult(
        NodeSourceScope scope,
        NodeSourceRefreshOutcome outcome,
        int? sourceIndex = null,
        string[]? updated = null)
    {
        string text;
        if (scope.RefreshesRules)
        {
            text = outcome switch
            {
                NodeSourceRefreshOutcome.Updated => L.NodeSourceRefreshSucceeded,
                NodeSourceRefreshOutcome.Unchanged => L.NodeSourceRefreshUnchanged,
                NodeSourceRefreshOutcome.RecoveryFailed => L.NodeSourceRefreshRecoveryFailed,
                _ => L.NodeSourceRefreshFailed
            };
        }
        else
        {
            text = L.GroupRefreshFinished;
        }
        // A recovery failure while still shown as connected gets the stronger core-switch message,
        // overriding the per-kind text.
        if (outcome == NodeSourceRefreshOutcome.RecoveryFailed &&
            Snapshot.Phase == ConnectionPhase.Connected)
        {
            text = L.T(L.CoreSwitchFailedRecoveryFailed);
        }
        var message = updated == null ? null : WithFieldWarnings(text, updated);
        Set(Snapshot with
        {
            NodeSourceRefresh = scope.RefreshesNodes
                ? new NodeSourceRefreshResult(
                    outcome,
                    scope.SourceCount,
                    scope.RefreshesRules ? sourceIndex : null)
                : Snapshot.NodeSourceRefresh,
            Notice = (updated?.Length > 0)
                ? message
                : scope.RefreshesRules || outcome == NodeSourceRefreshOutcome.RecoveryFailed
                        ? text
                        : null
        }, true);
        // Stale counts as a failure here too, so superseded refreshes still appear in the
        // operation failure record.
        if (outcome is NodeSourceRefreshOutcome.Failed or
            NodeSourceRefreshOutcome.Cancelled or
            NodeSourceRefreshOutcome.RecoveryFailed)
        {
            RecordOperationFailure(new InvalidOperationException(L.NodeSourceRefreshFailed));
        }
    }

    /// <summary>
    /// The request route downloads directly, bypassing any proxy, inside an app-request fence tied
    /// to the current connection generation; other routes go through the backend.
    /// </summary>
    private async Task<byte[]> DownloadProviderOnRouteAsync(
        System.Text.Json.Nodes.JsonObject source,
        string route,
        Uri url,
        IReadOnlyDictionary<string, string[]> headers,
        CancellationToken ct)
    {
        var content = new FetchContent();
        if (route == ProviderRouteFetch.Request)
        {
            var state = new RequestProviderState(source);
            var generation = Interlocked.Read(ref connectionGeneration);
            await using var fence = await RuntimeProcess.EnterAppRequestAsync(
                    BaseBackend,
                    generation,
                    "provider.refreshFile",
                    rewrite.Snapshot,
                    ownsConnection,
                    cancellationToken: ct);
            await backend!.WithAppRequestFenceAsync(
                fence,
                async () =>
                {
                    // Redirects are off and no proxy is used; a fresh client per fetch keeps its
                    // handler lifetime within the fence.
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
                    if (response.Content == null)
                    {
                        throw new FileNotFoundException();
                    }
                    // The limit is at least 1024 bytes even if MaximumStoredProfileBytes is
                    // smaller or zero. The size is checked only after the whole body is buffered.
                    var limit = Math.Max(1024, MaximumStoredProfileBytes);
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

    /// <summary>
    /// The built-in route is used only when no test or host fetcher is injected; otherwise null
    /// lets the preparation code use those.
    /// </summary>
    private ProviderRouteFetch? ProviderTransport =>
        providerBytesFetcher == null && providerFetcher == null
            ? new(DownloadProviderOnRouteAsync)
            : null;

    internal Action? ProxyRecoveryRevokeResume
    {
        get => proxyRecoveryRevokeResume;
        set => proxyRecoveryRevokeResume = value;
    }

    /// <summary>
    /// A capture during an active recovery mutation is refused, because the intent counter may be
    /// about to change.
    /// </summary>
    private long CaptureProxyRecoveryIntent() =>
        proxyRecoveryMutation
            ? throw new InvalidOperationException(L.OperationOutcomeUnknown)
            : Interlocked.Read(ref proxyRecoveryIntent);

    /// <summary>
    /// A recovery step is void once a recovery mutation is in progress or the intent has moved on
    /// since capture.
    /// </summary>
    private void CheckProxyRecoveryIntent(long intent)
    {
        if (proxyRecoveryMutation ||
            intent != Interlocked.Read(ref proxyRecoveryIntent))
        {
            throw new OperationCanceledException(
                L.ProxyRecoveryCancelled);
        }
    }

    private void PublishProxyRecovery(ProxyRecoveryInfo info, bool busy)
    {
        // Snapshot is assigned directly instead of through Set, and the event fires inside the
        // lock so listeners see states in publication order.
        lock (rewriteCacheStateLock)
        {
            Snapshot = Snapshot with
            {
                ProxyRecovery = info,
                ProxyRecoveryBusy = busy
            };
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch (Exception) { }
        }
    }

    internal Task<ProxyRecoveryInfo> InspectProxyRecoveryForExitAsync(
        CancellationToken ct = default) =>
        RunProxyRecoveryAsync(null, true, ct);

    internal Task<ProxyRecoveryInfo> EndProxyRecoveryForExitAsync(
        string ticket,
        CancellationToken ct = default) =>
        RunProxyRecoveryAsync(ticket, true, ct);

    /// <summary>
    /// Claims the runtime mutation lock, up to 3 tries. Each time an unstable snapshot is found the
    /// lock is released, the snapshot restored and the claim retried; if all 3 fail the host is
    /// asked to retry.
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
            // Outside exit, a ticket that no longer matches means another recovery has replaced
            // this one.
            if (!forExit && ticket != proxy.RecoveryTicket)
            {
                throw new OperationCanceledException(
                    L.T(L.ProxyRecoveryCancelled));
            }
            await runtimeMutation.WaitAsync(ct);
            var snapshot = CaptureRuntimeMutationSnapshot();
            if (snapshot != null)
            {
                runtimeMutation.Release();
                lock (rewriteCacheStateLock)
                {
                    Set(Snapshot with
                    {
                        ProxyRecovery = new ProxyRecoveryInfo(Snapshot.ProxyRecovery.State, L.T(L.ProcessBusy)),
                        ProxyRecoveryBusy = true
                    }, false);
                }
                await RestoreStableRuntimeMutationSnapshotAsync(snapshot, ct);
                continue;
            }
            claimed = true;
        }
        if (!claimed)
        {
            return new(ProxyRecoveryState.RequiresHostRetry, L.T(L.ProxyRecoveryHostRetry));
        }
        try
        {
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
                // The inner property-change error is rethrown so classification sees the real
                // cause.
                throw error.PropertyChange;
            }
            // These steps run in order and each throws on failure: the policy is cleared, leftover
            // audit state checked, the ticket discarded, then the journal must show the policy
            // committed before recovered settings are treated as committed.
            ClearConnectionPolicy();
            rewrite.SkipDeferredCleanup();
            AddRewriteDirectory(directory);
            RequireNoAuditRemainder();
            proxy.DiscardRecoveryTicket();
            RecoveryJournal.RequireConnectionPolicyCommitted(
                proxy.RecoveryDirectory, encryptionKeyPath);
            recoveredSettingsCommitted = true;
            // Recovery is fully committed only if discarding changed the ticket; otherwise the
            // state stays RecordedClear.
            bool committed = ticket != proxy.RecoveryTicket;
            RewriteTopology? committedTopology = null;
            lock (rewriteCacheStateLock)
            {
                ProxyRecoveryInfo info;
                if (committed)
                {
                    info = new ProxyRecoveryInfo(ProxyRecoveryState.None, null);
                    CompleteRecoverySettingsView();
                    rewrite.DiscardConnectionEpoch();
                    committedTopology = CommittedRewriteTopology();
                    NotifyRewriteTopology(committedTopology);
                    Set(Snapshot with { ProxyRecovery = info, ProxyRecoveryBusy = false },
                        false);
                    // Prepared cleanup tickets are stored lower-cased, so the lookup lower-cases
                    // too.
                    if (ticket != null &&
                        preparedRecoveryCommitCleanup is { } prepared &&
                        prepared.Contains(ticket.ToLowerInvariant()))
                    {
                        PublishPreparedRecoveryCommitCleanupAttention_NoLock();
                    }
                }
                else
                {
                    info = new ProxyRecoveryInfo(ProxyRecoveryState.RecordedClear, null);
                    Set(Snapshot with
                    {
                        ProxyRecovery = info,
                        ProxyRecoveryBusy = false
                    }, false);
                }
                proxyRecoveryRevokeResume?.Invoke();
                return info;
            }
        }
        catch (Exception error)
        {
            if (forExit)
            {
                ClearConnectionPolicy();
                proxy.CleanupOnNextRun();
            }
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
    /// Checks both the data directory and, when different, the recovery directory and its
    /// previous-settings copy.
    /// </summary>
    private void RequireNoAuditRemainder()
    {
        CheckAuditRemainder(directory);
        if (!StringComparer.OrdinalIgnoreCase.Equals(directory, proxy.RecoveryDirectory))
        {
            CheckAuditRemainder(proxy.RecoveryDirectory);
            CheckAuditRemainder(proxy.RecoveryDirectory + ".settings.previous");
        }
    }

    /// <summary>
    /// A leftover previous-identity path is fine if missing or an empty real directory; a reparse
    /// point, a file or any content needs review.
    /// </summary>
    private static void CheckAuditRemainder(string root)
    {
        var path = Path.Combine(root, "certificate.identity.previous");
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                (attributes & FileAttributes.Directory) == 0 ||
                Directory.EnumerateFileSystemEntries(path).Any())
            {
                throw new InvalidOperationException(L.ProxyRecoveryRequiresReview);
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    internal Func<TimeSpan, CancellationToken, Task>? RecoveryDelay
    {
        get => recoveryDelay;
        set => recoveryDelay = value;
    }

    private ConnectionResumeStore ResumeStore => new(directory);

    /// <summary>
    /// May be set only once; events are wired before Start, and Start is deferred until load if not
    /// yet loaded.
    /// </summary>
    internal void SetConnectionEnvironment(IConnectionEnvironment source)
    {
        if (environment != null)
        {
            throw new InvalidOperationException(L.RecoveryEnvironmentAlreadySet);
        }
        environment = source;
        environment.Changed += EnvironmentChanged;
        if (loaded)
        {
            environment.Start();
        }
    }

    private void InitializeConnectionRecovery()
    {
        lock (recoveryGate)
        {
            recovery.SetEnabled(Snapshot.Settings.AutoReconnect, ownsConnection);
            if (!suppressLaunchResume)
            {
                try
                {
                    // A saved resume is kept only with no recovery journal and when it still
                    // matches the current profile, settings and rewrite state; anything else is
                    // deleted so a stale connection is never restored.
                    var saved = ResumeStore.Load();
                    var profile = profiles.FirstOrDefault(p =>
                        p.Id == Snapshot.ProfileId &&
                        (!p.IsManaged || p.AccountScope == CurrentAccountScope));
                    if (!proxy.HasRecoveryJournal &&
                        saved?.Matches(
                            profile,
                            Snapshot.Settings,
                            Snapshot.Rewrite) == true)
                    {
                        launchResume = saved;
                    }
                    else
                    {
                        ResumeStore.Clear();
                    }
                }
                catch (Exception)
                {
                    launchResume = null;
                    Set(Snapshot with
                    {
                        Notice = L.T(L.RestoreSettingsClearFailed)
                    }, false);
                }
            }
        }

        environment?.Start();
    }

    /// <summary>
    /// Incrementing recoveryWork makes every queued or running recovery see itself as superseded
    /// even when cancelWorker is false.
    /// </summary>
    private void CancelConnectionRecovery(bool clearResume, bool cancelWorker = true)
    {
        lock (recoveryGate)
        {
            recovery.ClearIntent();
            recoveryScope = null;
            launchResume = null;
            recoveryWork++;
            if (cancelWorker)
            {
                recoveryCancellation?.Cancel();
            }
            if (Snapshot.RecoveryWaiting)
            {
                Set(Snapshot with { RecoveryWaiting = false }, false);
            }
            if (clearResume)
            {
                try
                {
                    ResumeStore.Clear();
                    resumeClearFailure = null;
                }
                catch (Exception)
                {
                    resumeClearFailure = L.RestoreSettingsClearPrevious;
                }
            }
        }
    }

    private void ConnectionEstablished(CancellationToken ct)
    {
        lock (recoveryGate)
        {
            ct.ThrowIfCancellationRequested(); recovery.ConnectionSucceeded();
            if (Snapshot.RecoveryWaiting)
            {
                Set(Snapshot with { RecoveryWaiting = false }, false);
            }
            // Records what was connected so later recovery or a launch resume restores this exact
            // profile, settings and rewrite state.
            recoveryScope = ConnectionResumeRecord.Create(
                CurrentProfile,
                Snapshot.Settings,
                Snapshot.Rewrite);
            if (Snapshot.Settings.RestoreConnectionOnLaunch)
            {
                try { ResumeStore.Save(recoveryScope); }
                catch (Exception)
                {
                    Set(Snapshot with
                    {
                        Notice = L.T(L.RestoreSettingsSaveFailed)
                    }, false);
                }
            }
        }
    }

    private void SynchronizeConnectionRecovery()
    {
        lock (recoveryGate)
        {
            var profile = profiles.FirstOrDefault(p =>
                p.Id == Snapshot.ProfileId &&
                (!p.IsManaged || p.AccountScope == CurrentAccountScope));
            var record = profile == null
                ? null
                : ConnectionResumeRecord.Create(
                    profile,
                    Snapshot.Settings,
                    Snapshot.Rewrite);
            // Any profile, settings or rewrite change that no longer matches the recorded scope
            // cancels recovery and deletes the resume record.
            if ((recoveryScope != null && recoveryScope != record) ||
                (launchResume != null && launchResume != record))
            {
                CancelConnectionRecovery(clearResume: true);
            }
        }
    }

    private void EnvironmentChanged(ConnectionEnvironmentEvent value)
    {
        // Sleep, losing internet or auto-reconnect cancels any pending system-proxy retry before
        // recovery is scheduled.
        if (value.Kind == ConnectionEnvironmentKind.Sleep ||
            value.Kind == ConnectionEnvironmentKind.InternetAvailability && !value.Available ||
            Snapshot.Settings.AutoReconnect)
        { CancelSystemProxyRetry(); }
        lock (recoveryGate)
        {
            if (disposing || !loaded)
            {
                return;
            }
            var wasArmed = recovery.Armed;
            if (value.Kind == ConnectionEnvironmentKind.InternetAvailability)
            {
                var previous = requestRoutes;
                // Route memory is reset on internet changes, keeping its journal; the
                // compare-exchange leaves it alone if another thread already replaced it.
                Interlocked.CompareExchange(ref routeMemory, new RequestRouteMemory(TimeProvider.System, previous.Journal), previous);
            }
            recovery.EnvironmentChanged(value);
            QueueRecovery(
                wasArmed,
                value.Kind == ConnectionEnvironmentKind.InternetAvailability &&
                    value.Available);
        }
    }

    private void ConnectionInterrupted()
    {
        lock (recoveryGate)
        {
            if (disposing)
            {
                return;
            }
            recovery.Interrupted();
            QueueRecovery(recovery.Armed);
        }
    }

    /// <summary>
    /// Each call supersedes earlier recovery work by bumping the version. Recovery is scheduled
    /// only for a launch resume or an interrupt with pending recovery; otherwise the waiting flag
    /// is cleared.
    /// </summary>
    private void QueueRecovery(
        bool interrupt,
        bool checkOrdinaryListener = false)
    {
        recoveryCancellation?.Cancel();
        var version = recoveryWork + 1;
        recoveryWork = version;
        if (launchResume == null && (!interrupt || !recovery.HasPendingRecovery))
        {
            if (Snapshot.RecoveryWaiting)
            {
                Set(Snapshot with { RecoveryWaiting = false }, false);
            }
            return;
        }
        Set(Snapshot with
        {
            RecoveryWaiting = true
        }, false);
        RecordDiagnostic(DiagnosticEventKind.RecoveryScheduled, null);
        var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(stopping.Token);
        recoveryCancellation = cancellation;
        var task = Task.Run(() => RecoverConnectionAsync(
            version,
            interrupt,
            checkOrdinaryListener,
            cancellation));
        recoveryTasks.Add(task);
        // Runs even when the task faulted; reading Exception marks it observed so it is not raised
        // as unobserved.
        _ = task.ContinueWith(completed =>
        {
            lock (recoveryGate)
            {
                recoveryTasks.Remove(completed);
            }
            cancellation.Dispose();
            _ = completed.Exception;
        }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Interrupt mode waits two 20 s delays bounded by separate timers and caps the whole attempt
    /// at 30 s; the maintenance release token then gets a 10 s budget. A cancel during the first
    /// delay clears connection state only if this is still the current work.
    /// </summary>
    private async Task RecoverConnectionAsync(
        long version,
        bool interrupt,
        bool checkOrdinaryListener,
        CancellationTokenSource cancellation)
    {
        using var interruption = interrupt
            ? new CancellationTokenSource(TimeSpan.FromSeconds(10))
            : null;
        using var released = interrupt
            ? new CancellationTokenSource(TimeSpan.FromSeconds(20))
            : null;
        using var deliberate = interrupt
            ? new CancellationTokenSource(TimeSpan.FromSeconds(20))
            : null;
        CancellationToken release;
        CancellationToken token;
        if (interrupt)
        {
            cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                var delay = recoveryDelay ?? environment!.DelayAsync;
                await delay(TimeSpan.FromSeconds(20), deliberate!.Token);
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
            // The second delay ended by its own timeout rather than completing, which is treated
            // as a timeout.
            if (released!.IsCancellationRequested)
            {
                throw new TimeoutException();
            }
            StartRecoveredOrdinaryTraffic();
            if (checkOrdinaryListener)
            {
                _ = ProbeOrdinaryListener(stopping.Token);
            }
            release = interruption!.Token;
        }
        else
        {
            release = cancellation.Token;
        }
        token = cancellation.Token;
        var generation = Interlocked.Read(ref connectionGeneration);
        MaintenanceAttempt maintenance;
        // A full maintenance lease is taken only when signed out, with no session, and while
        // owning the connection; the lambda re-checks the same conditions.
        using (var lease = Interlocked.Read(ref authenticationIntent) is 0 &&
                   accountSession == null && ownsConnection ? await FullMaintenanceLease.AcquireAsync(
                        () => Interlocked.Read(ref authenticationIntent) is 0 &&
                            accountSession == null) : null)
        {
            maintenance = await RuntimeProcess.EnsureStartedForMaintenanceAsync(
                backend!,
                ProfileRoot,
                release,
                token);
        }
        // Conflicts and unavailability are retried after a delay unless this work was superseded
        // or cancelled.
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
            // A started runtime advances the epoch first; the version check after it drops the
            // result if newer work began during the await.
            generation = await runtimeEpoch!.AdvanceAsync(generation, token);
            lock (recoveryGate)
            {
                if (version != recoveryWork || cancellation.IsCancellationRequested)
                {
                    return;
                }
                var profile = launchResume?.Profile ?? recoveryScope?.Profile;
                var recoverySettings = launchResume?.Settings ?? recoveryScope?.Settings;
                var resumeWasLaunch = launchResume != null;
                var recoveredRouting = launchResume?.Rewrite ?? recoveryScope?.Rewrite;
                // The launch resume is used once: cleared here and ownership taken before routing
                // is restored.
                launchResume = null;
                ownsConnection = true;
                if (!stoppingImmediately && clashApi != null)
                {
                    RuntimeProcess.Monitor(backend!, generation, clashApi, RuntimeEndedAsync);
                }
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
        // A failed start abandons the launch resume so the next launch does not keep retrying it.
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
            // An access-denied detail is shown as is; otherwise the generic released text is used.
            bool releasedMutation = recovery.FinishTriggeredAttempt(RuntimeReconnectState.Released, RuntimeAccessDeniedMessage.Matches(maintenance.Detail) ? maintenance.Detail : ReconnectStatusMessage.Text(RuntimeReconnectState.Released));
            if (releasedMutation)
            {
                ClearConnectionState(markChanged: true, refresh: true);
                return;
            }
            if (cancellation.IsCancellationRequested)
            {
                ClearConnectionState(markChanged: false, refresh: true);
                return;
            }
            bool scheduled;
            if (!interrupt)
            {
                scheduled = QueueRecoveryRetry(version);
                if (!scheduled)
                {
                    // A failed launch outside service mode with an elevation failure reports the
                    // switch to TUN; in service mode it reports a generic failure; otherwise the
                    // interruption.
                    Set(Snapshot with
                    {
                        Notice = maintenance.Outcome == RuntimeStartOutcome.FailedLaunch && !ServiceModePreference.Selected(Snapshot.Settings.ServiceModeMode) && RuntimeElevation.Failed(maintenance.Detail) ? L.T(L.ServiceModeSwitchedToTun) : maintenance.Outcome == RuntimeStartOutcome.FailedLaunch && ServiceModePreference.Selected(Snapshot.Settings.ServiceModeMode) ? L.T(L.ActionCouldNotBeCompleted) : L.T(L.ConnectionInterrupted)
                    }, false);
                    return;
                }
            }
            return;
        }
    }

    /// <summary>
    /// Cancels recovery and waits up to 20 s for running tasks; a fresh token source is used when
    /// none exists so the timeout still applies.
    /// </summary>
    private async Task StopRecoveryForExitAsync()
    {
        CancellationTokenSource cancellation;
        Task[] tasks;
        lock (recoveryGate)
        {
            recovery.ClearIntent();
            recoveryCancellation?.Cancel();
            cancellation = recoveryCancellation ?? new CancellationTokenSource();
            tasks = [.. recoveryTasks];
        }
        try
        {
            cancellation.CancelAfter(TimeSpan.FromSeconds(20));
            await Task.WhenAll(tasks);
        }
        finally
        {
            if (ReferenceEquals(recoveryCancellation, cancellation))
            {
                recoveryCancellation = null;
            }
            cancellation.Dispose();
        }
    }

    private ClientSnapshot WithRewriteCache(ClientSnapshot value)
    {
        lock (rewriteCacheStateLock)
        {
            // A pending cache clear belongs to one account; on account change it is dropped, its
            // intent superseded and a notice kept.
            if (rewriteCachePending && rewriteCacheAccount != value.AutomationAccountIdentity)
            {
                rewriteCachePending = false;
                rewriteCacheIntent++;
                rewriteCacheMessage = L.RestoreSettingsClearPrevious;
            }
            return value with
            {
                RewriteCacheClearPending = rewriteCachePending,
                RewriteCacheMessage = rewriteCacheMessage
            };
        }
    }

    /// <summary>
    /// Rejects the request unless it names the current account identity and authentication ticket.
    /// </summary>
    private void CheckRewriteCacheRequest(ClientRequest request, long authenticationTicket)
    {
        ObjectDisposedException.ThrowIf(disposing, this);
        if (request.ExpectedAccountIdentity == null ||
            request.ExpectedAccountIdentity != Snapshot.AutomationAccountIdentity ||
            authenticationTicket != Volatile.Read(ref authenticationIntent))
        {
            throw new InvalidOperationException(L.AccountSnapshotStale);
        }
    }
    private async Task ExecuteRewriteCacheAsync(ClientRequest request, CancellationToken ct)
    {
        CheckRewriteCacheRequest(request, Interlocked.Read(ref authenticationIntent));
        StoredProfile profile;
        await syncGate.WaitAsync(ct);
        await using var stateSnapshot = await BeginOptionalRuntimeStateSnapshotAsync(
            requireUnowned: true,
            cancellationToken: ct);
        try
        {
            // Clearing caches needs no owned connection or pending cleanup; this is checked after
            // the runtime snapshot is taken.
            if (ownsConnection || cleanupPending) throw new InvalidOperationException(L.T(L.ConnectionChangedWhileProcessing));
            await geoData!.ClearCacheAndCoordinatedRefetchAsync(ct);
            profile = CurrentProfile;
        }
        finally
        { syncGate.Release(); }
        using var intent = RegisterRewriteCacheIntent(
            request,
            Interlocked.Read(ref connectionGeneration));
        if (profile.IsManaged)
        {
            // Completion is recorded only if geo revalidation was pending neither before nor after
            // the retry.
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
    /// With an expected intent, a clear is completed only if that intent is still current; a
    /// pending cleanup revalidation cancels it instead. Without one it runs for the user and
    /// reports by notice.
    /// </summary>
    private async Task ConsumeRewriteCacheClearAsync(
        long? expectedIntent = null,
        bool propagate = false)
    {
        try
        {
            if (expectedIntent != null && geoData!.CleanupPendingRevalidation)
            {
                CancelRewriteCacheClear(expectedIntent.Value);
                return;
            }
            if (rewriteCacheRetry is { } retry)
            {
                var profile = CurrentProfile;
                var pending = rewrite.HasGeoRevalidationPending;
                await retry(profile, !propagate, CancellationToken.None);
                var retried = rewrite.HasGeoRevalidationPending;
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
                    rewriteCleanupDeferred = false;
                }
                return;
            }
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
            if (propagate && error is not OperationCanceledException)
            { throw; }
        }
    }

    /// <summary>
    /// Pending cache and topology work is awaited before the rewrite service is disposed, so none
    /// runs on a disposed instance.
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

    private void PublishRewriteCacheWarning()
    {
        var warning = rewrite.CacheWarning;
        if (warning != null)
        {
            lock (rewriteCacheStateLock)
            {
                rewriteCacheMessage = warning;
                Set(Snapshot, false);
            }
        }
    }

    /// <summary>
    /// Applies rewrite settings under syncGate and the configuration barrier. On failure both
    /// settings and handoff are restored; the gate is released before geo refetch, verification and
    /// cache clearing, which run afterwards with no cancellation.
    /// </summary>
    private async Task<bool> ExecuteRewriteAsync(ClientRequest request, CancellationToken ct)
    {
        if (request.Rewrite == null)
        {
            throw new InvalidOperationException(L.T(L.AccountSnapshotStale));
        }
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
            await using var rewriteConfigurationBarrier =
                await BeginConfigurationOperationBarrierAsync(
                    requestSettings,
                    cancellation: ct);
            // A versioned request must match the account and rewrite version, and waits for
            // in-flight topology work so it sees settled topology.
            if (request.ExpectedRewriteVersion is {} expectedVersion) {
                CheckRewriteCacheRequest(request, requestAuthenticationTicket);
                rewrite.RequireVersion(expectedVersion);
                rewriteBarrier=await BeginRewriteBarrierAsync(expectedVersion,ct);
                if(controllerRewriteTopologyWork?.IsCompleted==false)try{await controllerRewriteTopologyWork;}catch(OperationCanceledException){}
                if(mixedRewriteTopologyWork?.IsCompleted==false)try{await mixedRewriteTopologyWork;}catch(OperationCanceledException){}
            }
            ValidateRoutingSettingsChange(request);
            var oldSettings = Snapshot.Settings;
            var oldResources = CurrentProfile.GeoResources;
            var oldRewrite = Snapshot.Rewrite;
            // Turning rewrite off while a cache warning exists refetches and deletes owned geo
            // caches first.
            if (!request.Rewrite.Enabled && oldRewrite.CacheWarning != null)
            {
                var profile = CurrentProfile;
                await rewrite.RequestGeoCacheRefetch(ct);
                DeleteOwnedGeoCachesFor(profile);
                clashApi?.InvalidateProxyReads();
            }
            // Interface and controller preferences always come from current settings; the request
            // changes only the user-level rewrite options.
            var effective=new RewriteState(new RewriteUserPreference(request.Rewrite.Enabled,oldSettings.RewriteTunInterface,oldSettings.RewriteExternalController,request.Rewrite.AllowUdp,request.Rewrite.DisableQuic,request.Rewrite.ResourceMirror,request.Rewrite.CustomGeoSite,request.Rewrite.CustomGeoIp,request.Rewrite.CustomMmdb),oldSettings.Controller,savedControllerRewriteSnapshot,savedMixedRewriteSnapshot,rewrite.StoredPreferenceWasSemanticallyRepaired).Normalized();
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
            // Barrier completion and gate release come before the post-commit work; clearing
            // rewriteBarrier stops the finally from cancelling it.
            rewriteBarrier?.Complete();syncGate.Release();gateHeld=false;rewriteBarrier=null;
            if(!request.IsUnsavedUiSave) await geoData!.ConsumeCoordinatedRefetchAsync(rewrite.HasGeoRewrite,CancellationToken.None);
            if (request.StartRewriteVerification) await ExecuteRewriteVerificationAsync(CancellationToken.None);
            if (request.Rewrite?.ClearCache == true) await ClearRewriteCacheAsync(CancellationToken.None);
            return true;
        }
        finally
        {rewriteBarrier?.Cancel();if(gateHeld)syncGate.Release();}
    }

    /// <summary>
    /// Rewrite changes needing a disconnect are refused while a connection, cleanup or owned
    /// rewrite session exists.
    /// </summary>
    private void RequireRewriteDisconnected()
    {
        if (ownsConnection || cleanupPending || rewrite.HasOwnedSession)
        {
            throw new InvalidOperationException(L.RewriteRequiresDisconnect);
        }
    }

    private RewriteRoute? PrepareRewriteRoute(string configuration)
    {
        if (!Snapshot.Rewrite.Enabled)
        {
            return null;
        }
        // A missing controller port is passed as 0.
        var plan = Snapshot.Rewrite.GetRoutingPlan(
            [Snapshot.Settings.MixedPort, Snapshot.Settings.ControllerPort ?? 0]);
        var route = new RewriteRoute(
            plan.Port,
            plan.UpstreamPort,
            plan.Hostnames,
            plan.RoutePlainHttp);
        RewriteRouting.Apply(
            CoreConfigurationPolicy.Validate(configuration),
            route,
            Snapshot.Settings.ControllerPort ?? 0);
        return route;
    }
}
