using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task SavePortableRecoveryAsync(PortableRecoveryRecord record, CancellationToken ct) => await recoveryArea.SaveAsync(record, ct).ConfigureAwait(false);
    private async Task RecoverPortableImportIfNeededAsync(CancellationToken ct)
    {
        await recoveryArea.RecoverAsync(async record => await RestorePortableRecordAsync(record, ct, resetMarker: true, restorePublication: false).ConfigureAwait(false), ct).ConfigureAwait(false);
    }
    private void TryDeleteCommittedPortableRecovery()
    {
        try { File.Delete(PortableRecoveryPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    private StoredProfile ProfileForDeletion(ClientRequest request)
    {
        CheckProfileRequestIdentity(request);
        var target = profiles.FirstOrDefault(p => p.Id == request.ProfileId)
            ?? throw new InvalidOperationException("profile_not_found");
        if (target.IsManaged) throw new InvalidOperationException(L.T("managed_profile_read_only"));
        // An expected revision that no longer matches means the caller edited stale data.
        if (request.ExpectedProfileRevision is not null
            && request.ExpectedProfileRevision != ConfigurationEditing.Revision(target))
            throw new InvalidOperationException("profile_changed_reload");
        var phase = Snapshot.Phase;
        // Deletion is refused while any connect or disconnect is in flight, and while the target
        // is the live profile in any owned, cleanup, connected, recovery-wait or stop-retry state.
        if (phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting
            || (target.Id == Snapshot.ProfileId
                && (ownsConnection || cleanupPending || Snapshot.Phase == ConnectionPhase.Connected || Snapshot.RecoveryWaiting || Snapshot.NeedsStopRetry)))
            throw new InvalidOperationException("profile_delete_busy");
        return target;
    }

    private async Task RunProfileSelectionAsync(ClientRequest request, CancellationToken ct)
    {
        try
        {
            var target = ProfileForSelection(request.ProfileId);
            // Stop may have just invalidated this command while held behind its
            // generation cancellation. Check that owner before any cancellable
            // account/network await; SelectProfileAsync re-checks inside the lock.
            lock (disposalLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
            }
            await SelectProfileAsync(target, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            ReportErrorSync(errorObject: ex, operation: L.T("select_profile"), includeCode: true);
        }
    }

    private StoredProfile ProfileForSelection(string id) =>
        profiles.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException(L.T("profile_missing_reload"));

    private async Task SelectProfileAsync(StoredProfile target, CancellationToken ct)
    {
        // Bumping the intent makes any in-flight identity check against the old value fail as a
        // cancellation.
        _ = Interlocked.Increment(ref authenticationIntent);
        ClearProviderIntervals();
        await CancelSessionMonitorAsync().ConfigureAwait(false);
        // The previous backend, session and ownership are kept so they can be restored if the
        // selection fails and the stop does not complete.
        var stale = backend; var staleSession = accountSession; var staleStarted = ownsConnection;
        backend = null;
        accountSession = null; operatorConfiguration = null; ownsConnection = false;
        CurrentAccountScope = null;
        var selecting = profiles.Select(p => p with { IsCurrent = p.Id == target.Id }).ToList();
        if (target.IsManaged)
            Snapshot = UpdateManagedOperatorConfigurationSnapshot(operatingSnapshot: Snapshot, configuration: null, currentVersions: 0) with
            {
                ProfileId = target.Id,
                ProfileName = target.Name,
                IsGuest = false,
                Email = string.Empty,
                Phase = ConnectionPhase.Disconnected,
                Message = L.T("authenticating_account"),
                AuthenticationBusy = true,
                TransferBusy = true,
                ConnectionBusy = false,
                LastError = null,
                LastErrorCategory = null,
                LastErrorCode = null
            };
        // Read after the bump, so later checks fail if any other command increments the intent
        // meanwhile.
        var selectionIntent = Interlocked.Read(in authenticationIntent);
        // The save starts before the runtime switch but is awaited inside the try, so a failed
        // save goes through the same compensation path.
        var write = SaveProfilesAsync(selecting, ct);
        var placeEmail = target.IsManaged ? target.ManagedAccount : target.Id;
        if (placeEmail is not null)
        {
            UnregisterRuntime();
            SetCurrentAccountRuntime(placeEmail);
        }
        try
        {
            await write.ConfigureAwait(false);
            if (target.Kind == ProfileKind.Subscription)
                await WriteSubscriptionConfigurationAsync(target, paths.GeneratedConfig, null, ct: ct).ConfigureAwait(false);
            await ApplyProfileRewriteSettingsAsync(target, ct).ConfigureAwait(false);
            if (target.IsManaged && profile is not null && connectionGeneration != 0)
            {
                var accountChanged = false;
                var current = target.Managed!;
                await CurrentAccountRefreshProfileAsync(new ClientRequest(ClientAction.CurrentAccountRefresh), 0, ct).ConfigureAwait(false);
                var refreshed = profiles.First(p => p.Id == target.Id).Managed!;
                accountChanged |= refreshed.AccountId != current.AccountId;
                if (refreshed.AccountId != current.AccountId || refreshed.PanelUrl != current.PanelUrl)
                {
                    // After a refresh that changed the account or panel, the runtime key becomes
                    // "panelUrl|accountId" in place of the stored managed account.
                    placeEmail = $"{refreshed.PanelUrl}|{refreshed.AccountId}";
                    UnregisterRuntime();
                    SetCurrentAccountRuntime(placeEmail);
                }
                // A cached listener port is dropped so it cannot be reused for the refreshed
                // account.
                profiles = profiles.Select(p => p.Id == target.Id ? p with { ManagedActivePort = null } : p).ToList();
                operatorConfiguration = null;
                await WaitForAccountAuthenticationAsync(CheckLaunch, ct).ConfigureAwait(false);
                // Throws OperationCanceledException if disposal, the signed-in identity, or the
                // intent changed during authentication. That exception bypasses failure reporting.
                CheckProfileIdentity(selecting.First(p => p.Id == target.Id).ManagedAccount!, selectionIntent, ct);
                await ConsumeOperatorCopiedChallengeDuringChangeAsync(target.Managed.PanelUrl, ct).ConfigureAwait(false);
                // Uses the ticket after selectionIntent, so any other command that bumped the
                // intent meanwhile is overwritten. unchecked wraps at long.MaxValue instead of
                // throwing.
                var authenticationTicket = unchecked(selectionIntent + 1);
                Interlocked.Exchange(ref authenticationIntent, authenticationTicket);
                if (!testing && profile is not null && connectionGeneration != 0 && target.ManagedActivePort is not null)
                {
                    // Account identity stays picker-driven here; connect() owns
                    // selecting a cached listener.
                    _ = Task.Run(() => ConnectCommandAsync(
                        new ClientRequest(ClientAction.Connect, ProfileId: target.Id),
                        CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token).Token),
                        CancellationToken.None);
                }
                else
                {
                    // Without an active local listener we do not spend browser
                    // authentication on merely opening this account's place.
                    NotifyAccountRuntimeChanged(new { place_email = placeEmail, active = false });
                    await PublishManagedAccountAsync(target.Id, selectionIntent, ct: ct).ConfigureAwait(false);
                }
                if (accountChanged)
                {
                    await ApplyProfileRewriteSettingsAsync(profiles.First(p => p.Id == target.Id), ct).ConfigureAwait(false);
                    ReportErrorSync(includeCode: true);
                }
            }
            else
            {
                Snapshot = Snapshot with { ProfileId = target.Id, ProfileName = target.Name, IsGuest = false, Email = string.Empty };
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Cancellation is not a failed select: preserve the last committed
            // selection and avoid reporting the command that Stop/replacement
            // deliberately invalidated.
            if (ct.IsCancellationRequested) throw;
            // Invalidates the intent of this failed selection before cleanup.
            _ = Interlocked.Increment(ref authenticationIntent);
            Snapshot = Snapshot with { RewriteEffective = Snapshot.IsRewriteBackgroundAccessory() };
            await StopProxyForAccountChangeAsync().ConfigureAwait(false);
            bool stopped;
            try
            {
                // A held/cancelled write may have loaded immediately before
                // publishing, so wait it out and compensate its exact bytes.
                await Task.WhenAny(write, Task.Delay(ShutdownWait)).ConfigureAwait(false);
                await CloudSync.TryWriteStoreAsync(paths.Profiles, profiles.Select(p => p with
                {
                    IsCurrent = p.Kind == ProfileKind.Subscription && p.ManagedActivePort is not null,
                    ManagedActivePort = null
                }).ToArray()).ConfigureAwait(false);
                stopped = true;
                UnregisterRuntime();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception cleanupEx) { stopped = false; ex = cleanupEx; }
            ownsConnection = false;
            operatorConfiguration = null;
            // If the stop or store write failed, the previous connection is put back along with
            // its session monitor.
            if (!stopped && stale != null)
            {
                backend = stale;
                accountSession = staleSession;
                ownsConnection = staleStarted;
                ScheduleSessionMonitor(staleSession!);
            }
            CurrentAccountScope = null;
            // The profiles saved here depend on the outcome: the compensated list when the stop
            // succeeded, or the pending selection when it did not.
            SaveProfiles(stopped
                ? profiles.Select(p => p with { IsCurrent = p.Kind == ProfileKind.Subscription && p.ManagedActivePort is not null, ManagedActivePort = null }).ToArray()
                : selecting);
            ReportErrorSync(errorObject: ex, operation: L.T("select_profile"), category: HandledFailureCategory.Account, includeCode: true);
        }
    }

    private void CheckProfileRequestIdentity(ClientRequest request)
    {
        if (request.ExpectedAccountIdentity != null
            && request.ExpectedAccountIdentity != Snapshot.AutomationAccountIdentity)
            throw new InvalidOperationException("login_changed_retry");
    }

    private void CheckProfileIdentity(string identity, long intent, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (disposing || identity != Snapshot.AutomationAccountIdentity
            || intent != Volatile.Read(ref authenticationIntent))
            throw new OperationCanceledException("profile_selection_changed", ct);
    }

    private RequestRouteMemory? requestRoutes => Volatile.Read(ref routeMemory);
    internal RequestRouteMemory? DownloadRoutes => requestRoutes;

    private int? VerifiedSubscriptionProxyPort()
    {
        // Service-verified current listener only, regardless of which account
        // is currently selected in the UI.
        var snapshot = Snapshot;
        // Returns a port only while this controller owns the connection, regardless of which
        // profile the snapshot shows.
        return ownsConnection ? snapshot.ConnectedProxyPort : null;
    }

    private Task<string> FetchOrdinarySubscriptionAsync(
        Uri address, SubscriptionDownloadOptions options, CancellationToken ct)
    {
        return DownloadOrdinaryAsync(address, options, VerifiedSubscriptionProxyPort(), ct);
    }

    private Task<string> DownloadOrdinaryAsync(
        Uri address, SubscriptionDownloadOptions options, int? activePort, CancellationToken ct)
    {
        // The test-host fetcher owns its physical outcome (injected bytes or a
        // simulated transport failure permit in tests); route-first snapshots
        // apply only to the real ordinary path.
        if (subscriptionFetcher != null)
            return subscriptionFetcher(address, options, activePort, ct);
        return OrdinarySubscriptionDownload.FetchAsync(address, options, activePort, ct, requestRoutes);
    }

    private static bool InvalidatesProfileRefresh(ClientAction action) =>
        action is ClientAction.EnterGuest
            or ClientAction.Login
            or ClientAction.Logout
            or ClientAction.Register
            or ClientAction.SelectProfile
            or ClientAction.DeleteProfile
            or ClientAction.EditProfile
            or ClientAction.Connect
            or ClientAction.Disconnect
            or ClientAction.ApplySettings
            or ClientAction.ChangePassword
            or ClientAction.RefreshSubscription
            or ClientAction.ApplyRewriteSettings
            or ClientAction.InstallRewriteCertificate
            or ClientAction.RemoveRewriteCertificate
            or ClientAction.SaveNode
            or ClientAction.DeleteNode
            or ClientAction.SaveProfileChains
            or ClientAction.RefreshNodeProviders
            or ClientAction.SetSystemProxyEnabled
            or ClientAction.SetTunEnabled;

    private void CancelProfileRefresh(string? profileId = null)
    {
        lock (profileRefreshSync)
        {
            // Only batch members can be removed from the queue. A standalone
            // queued task may already be waiting for profileRefreshSync and
            // would arrive after this bounded cancellation pass.
            if (profileId is null) profileRefreshBatchCancellation?.Cancel();
            else if (profileRefreshBatchCancellation is not null) cancelledQueuedProfiles.Add(profileId);
            foreach (var entry in profileRefreshCancellations)
                if (profileId is null || entry.Key == profileId) entry.Value.Cancel();
            // These immediate, non-generator HTTP operations hold the
            // authentication mutex. Cancelling an already running exact target
            // releases it and lets a queued replacement proceed without
            // detaching the still-consumed old operation.
            foreach (var entry in manualProfileRefreshCancellations)
                if (profileId is null || entry.Key == profileId) entry.Value.Cancel();
        }
    }

    private Task StartProfileRefreshAsync(string? profileId, bool all, CancellationToken ct)
    {
        lock (disposalLock)
        {
            ObjectDisposedException.ThrowIf(disposing, this);
            // An all-profiles refresh uses the empty string as its key. A single refresh without a
            // current profile does nothing.
            var targetId = all ? string.Empty : profileId ?? Snapshot.ProfileId;
            if (!all && targetId.Length == 0) return Task.CompletedTask;
            lock (profileRefreshSync)
            {
                // At most one manual refresh per key at a time. A single-profile request is also
                // skipped while an automatic refresh for it is running.
                if (manualProfileRefreshCancellations.ContainsKey(targetId)
                    || (!all && profileRefreshCancellations.ContainsKey(targetId))) return Task.CompletedTask;
                var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
                manualProfileRefreshCancellations.Add(targetId, cancellation);
                var previous = manualProfileRefreshRun;
                var run = RunManualProfileRefreshAsync(targetId, all, cancellation);
                // Exit must wait for every manual refresh, not merely for the
                // newest one after a cancelled older task has finished.
                manualProfileRefreshRun = previous is null || previous.IsCompleted
                    ? run
                    : Task.WhenAll(previous, run);
                return run;
            }
        }
    }

    private async Task RunManualProfileRefreshAsync(string id, bool all, CancellationTokenSource cancellation)
    {
        try
        {
            if (all) await RunProfileRefreshBatchAsync(null, true, false, cancellation.Token).ConfigureAwait(false);
            else await ManagedSubscriptionUpdateAsync(id, false, cancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            lock (profileRefreshSync)
            {
                // The entry is removed only when it is still this run's source, so a newer
                // registration under the same key is kept.
                if (manualProfileRefreshCancellations.TryGetValue(id, out var current)
                    && ReferenceEquals(current, cancellation))
                    manualProfileRefreshCancellations.Remove(id);
            }
            cancellation.Dispose();
        }
    }

    private async Task AwaitProfileRefreshForExitAsync()
    {
        Task refresh;
        try
        {
            // The chained task is reread after each await, because new runs may have been chained
            // while waiting.
            lock (profileRefreshSync) refresh = manualProfileRefreshRun ?? Task.CompletedTask;
            // Batches can still start one member while their batch token is
            // being cancelled; repeat until the complete observable wave stops.
            while (refresh is { IsCompleted: false })
            {
                await refresh.ConfigureAwait(false);
                lock (profileRefreshSync) refresh = manualProfileRefreshRun ?? Task.CompletedTask;
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) when (disposing) { }
        catch (Exception ex) { Diagnostics.WriteCrashLogSafely(paths, "profile refresh exit", ex); }
    }

    internal Task RefreshDueSubscriptionsAsync(CancellationToken caller = default) =>
        RunProfileRefreshBatchAsync(null, true, true, caller);

    private int? ManagedRefreshInterval()
    {
        if (!Snapshot.IsAuthenticated || Snapshot.IsGuest || operatorConfiguration is not { } value) return null;
        // Any failure to parse the operator policy disables the managed refresh interval instead
        // of throwing.
        try { return ManagedSubscriptionPolicy.Parse(value).SubscriptionRefreshSeconds; }
        catch (Exception) { return null; }
    }

    private async Task WaitForLatencyBeforeManualRefreshAsync(CancellationToken ct)
    {
        int generation;
        lock (latencyProbeLock)
        {
            if (latencyProbe is null) return;
            generation = latencyProbeGeneration;
        }
        Snapshot = Snapshot with { NodeLatencyBusy = true };
        while (true)
        {
            Task probe;
            lock (latencyProbeLock)
            {
                // Waiting stops once the probe ends or a newer probe generation starts.
                if (latencyProbe is null || latencyProbeGeneration != generation) return;
                probe = latencyProbe;
            }
            // Each wait is bounded to 6 seconds and then rechecks the probe.
            await probe.WaitAsync(TimeSpan.FromSeconds(6), ct).ConfigureAwait(false);
        }
    }

    private void InvalidateProviderCache()
    {
        lock (providerCacheCommitLock) providerCacheIntent++;
    }

    // A guest marker has a distinct identity even though its empty email cannot match
    // an authenticated account's physical profile.json location.
    private string? ProviderCacheAccount()
    {
        var value = Snapshot;
        return value.IsAuthenticated
            ? CurrentAccountScope is { Length: > 0 } scope ? AccountNamespace.Managed + ":" + scope : null
            : value.IsGuest ? AccountNamespace.GuestMaterialScope : null;
    }

    private async Task<ProviderCacheOperation> BeginProviderCacheAsync(
        StoredProfile profile, ClientSettings settings, bool fallback, CancellationToken ct)
    {
        var markers = materials.Snapshot().JsonSources(FileLocationFactory.SubscriptionCapChain(profile.Id));
        if (!fallback || markers.Count == 0)
        {
            if (fallback) InvalidateProviderCache();
            var unselected = profiles.Select(p => p with
            {
                IsCurrent = p.Id == profile.Id && profile.IsManaged && p.Id != profile.Id && p.IsCurrent == false
            }).ToList();
            return new(fallback ? "controller:provider-cache" : null, null, unselected, profile with { IsCurrent = profile.IsManaged }, [], [], [], false);
        }
        var current = profiles;
        var effective = profiles.Select(p => p.Id == profile.Id ? profile : p).ToList();
        var selected = current.Select(p => p.Id == profile.Id == effective.First(p => p.Id == profile.Id).IsCurrent
            ? p with { IsCurrent = true }
            : p.IsCurrent == false ? p : p with { IsCurrent = false }).ToList();
        // Building a fallback cache requires an account or guest scope. Without one this throws.
        var account = ProviderCacheAccount() ?? throw new InvalidOperationException(L.T("managed_subscription_provider_cache_account_missing"));
        string? owner; lock (providerCacheCommitLock) owner = backend?.ConnectionOwner;
        var restrictions = GetEffectiveRestrictions(profile);
        var result = await ReconcileProviderMaterialsAsync(profile, settings, selected, account, ct,
            committed: null, authenticationIntent: null, backend: null, session: null, verifyResponses: false, requireRegular: false,
            owner: owner, runtimePrivate: RuntimePrivateFilesRequired, restrictionRules: restrictions);
        // When the failure is null, a generic abort error is thrown in its place.
        if (result.Abort) throw result.Failure ?? new InvalidOperationException(L.T("provider_selection_abort"));
        var failedMarker = result.FailedCandidateMarker >= 0
            ? new ObservedBalanceMarker(result.Results[result.FailedCandidateMarker].Profile)
            : null;
        return new(result.RewriteClearName, failedMarker, current, result.Profile with { IsCurrent = profile.IsManaged },
            result.Batch, result.Sources, result.ChangedSources, true);
    }

    private async Task CommitProviderCacheAsync(ProviderCacheOperation cache, CancellationToken ct)
    {
        // A rewrite clear needs both a live backend and a failed-candidate marker.
        if (cache.ClearName is not null && (backend is null || cache.FailedCandidateMarker is null))
            throw new InvalidOperationException(L.T("rewrite_candidate_missing"));
        bool observed = cache.ClearName is not null
            && !await CandidateMarkerChangedWhileConnectingAsync(cache.FailedCandidateMarker!, ct).ConfigureAwait(false);
        // Promoted is 50 when a rewrite clear ran and 0 otherwise, so the publish offset below is
        // 0 or -50.
        int promoted = cache.ClearName is not null ? 50 : 0;
        string? operation; lock (providerCacheCommitLock) operation = backend?.ConnectionOwner;
        // Run rewrite before persisting provider metadata/profile, exactly once.
        if (cache.ClearName is not null)
        {
            lock (providerCacheCommitLock)
                if (!observed)
                    throw new InvalidOperationException(L.T("rewrite_candidate_missing"));
            var result = await RunRewriteOperationAsync(
                ct => GetRewriteClearResultAsync(cache.ClearName, ct), out var rewriteRevision, false, operation, ct).ConfigureAwait(false);
            await ReportRewriteOperationResultAsync(result, rewriteRevision,
                () => PublishProviderCachePreviewAsync(cache, PreferenceSnapshot().Effective, ct), ct).ConfigureAwait(false);
            // The candidate is kept only when a failed result came from one of the two unverified
            // controller methods.
            if (result.Status == RewriteStatus.Success || result.Method is not "external_controller_unverified" and not "controller_unverified")
                ClearRewriteCandidate(cache.ClearName);
        }
        await PublishCachedProviderMaterialAsync(cache, (50, promoted - 50), null, null, ct).ConfigureAwait(false);
        await PublishProviderCachePreviewAsync(cache, PreferenceSnapshot().Effective, ct).ConfigureAwait(false);
        await RefreshRewriteBackgroundAsync(ct).ConfigureAwait(false);
        await InstallRewriteProfileBalancerAsync(profile, ct).ConfigureAwait(false);
    }

    private void WakeProviderMonitor()
    {
        // A full wake token already signals an immediate re-evaluation; dropping this surplus
        // attempt makes enabling many refresh intervals at once harmless.
        try { providerIntervalWake.Release(); } catch (SemaphoreFullException) { }
    }

    // Only an existing current account-scoped cache entry remains eligible: File
    // decisions start from that entry's current timestamp, and any listed node
    // provider can attempt when Guest prerequisites are present.
    private bool ProviderIntervalAccountAvailable(StoredProfile profile) => profile.IsManaged
        ? Snapshot.IsAuthenticated && !Snapshot.IsGuest
            && profile.AccountScope is not null && profile.AccountScope == CurrentAccountScope
            && backend is not null && accountSession is not null
        : profile.AccountScope is null && ProviderCacheAccount() is not null;

    private void InitializeProviderIntervals(StoredProfile profile, ClientSettings settings,
        JsonObject source, ProviderMaterialCache.Batch? materials, DateTimeOffset now)
    {
        lock (nodeSourceRefreshLock)
        {
            providerIntervals.Clear();
            providerIntervalProfile = null;
            ClearFileProviderWatcher();
            providerIntervalBackend = null;
            providerIntervalSession = null;
            // All interval state was cleared above, so when the account is unavailable the monitor
            // sees nothing to schedule.
            if (!ProviderIntervalAccountAvailable(profile)) return;
            providerIntervalProfile = profile;
            providerIntervalSettings = SettingsChangePolicy.ConnectionSettings(settings);
            providerIntervalAccountIdentity = Snapshot.AutomationAccountIdentity;
            providerIntervalAccountScope = CurrentAccountScope;
            providerIntervalBackend = backend;
            providerIntervalSession = accountSession;
            providerIntervalAccountState = (Snapshot.IsAuthenticated, Snapshot.IsGuest, Snapshot.Email);
            // These captured values are compared in CompleteProviderIntervalAttempt. Any change
            // between scheduling and completion makes that completion a no-op.
            providerIntervalGeneration = Interlocked.Read(ref connectionGeneration);
            providerIntervalAuthentication = Volatile.Read(ref authenticationIntent);
            // Test clocks are monotonic while the profile survey is wall-clock;
            // observing connection time avoids interpreting old UTC X as future.
            providerIntervalObservedAt = now;
            foreach (var section in new[] { ProviderSections.ProviderSets, ProviderSections.Api })
            {
                if (source[section] is not JsonObject namedSources) continue;
                foreach (var item in namedSources)
                    if (item.Value is JsonObject declaration && declaration[ProviderFields.Type]?.ToString() == ProviderTypes.File
                        && declaration[ProviderFields.UpdateInterval] is JsonValue interval
                        && interval.GetValueKind() == JsonValueKind.Number
                        && int.TryParse(interval.ToJsonString(), NumberStyles.None, CultureInfo.InvariantCulture,
                            out var seconds) && seconds > 0)
                {
                    var elapsed = TimeSpan.FromSeconds(seconds);
                    var observed = materials?.ConsumedAt(section, item.Key, declaration);
                    // A missing or future-dated consumed timestamp is due at once.
                    var nextAttempt = observed is { } observedTime && observedTime > DateTimeOffset.UnixEpoch && observedTime <= now
                        ? observedTime + elapsed : now;
                    providerIntervals.Add(new ProviderSourceId(section, item.Key),
                        new ProviderIntervalEntry(declaration, elapsed, observed, nextAttempt));
                }
            }
            InitializeFileProviderWatcher(profile, source);
        }
        // The wake runs outside nodeSourceRefreshLock, so the monitor can take that lock as soon
        // as it wakes.
        WakeProviderMonitor();
    }

    // preserveProviderRefresh guards the urgent-path interval restart: a
    // provider-gated plan must not cancel the refresh settling the material
    // its own restart now reads. External teardown still invalidates.
    private void ClearProviderIntervals(bool preserveProviderRefresh = false)
    {
        CancellationTokenSource? running = null;
        lock (nodeSourceRefreshLock)
        {
            providerIntervals.Clear();
            providerIntervalProfile = null;
            providerIntervalSettings = null;
            ClearFileProviderWatcher();
            providerIntervalBackend = null;
            providerIntervalSession = null;
            providerIntervalAccountScope = null;
            providerIntervalAccountIdentity = null;
            providerIntervalAccountState = (false, false, string.Empty);
            // An urgent-path interval restart must not cancel the very
            // refresh that settled the material its own submission reads
            // (controller stop/backend retirement still invalidates).
            if (nodeSourceRefreshAutomatic && !preserveProviderRefresh)
            {
                running = nodeSourceRefreshCancellation;
                // Bumping the intent marks the automatic run as stale even if it finishes before
                // it sees the cancellation.
                nodeSourceRefreshIntent++;
            }
        }
        // Cancel runs outside the lock. A source already disposed by its owner is ignored.
        if (running is not null) try { running.Cancel(); } catch (ObjectDisposedException) { }
        WakeProviderMonitor();
    }

    private TimeSpan ProviderMonitorDelay(DateTimeOffset now)
    {
        var fallback = TimeSpan.FromSeconds(testing ? 1 : 5);
        lock (nodeSourceRefreshLock)
        {
            // With no due entries, no owned connection, an unknown configuration apply, or a phase
            // other than Connected, the monitor only polls at the fallback rate. `&&` binds
            // tighter than `||` here, so only the two empty counts are grouped.
            if (providerIntervals.Count == 0 && fileProviderDue.Count == 0 || !ownsConnection || configurationApplyUnknown
                || Snapshot.Phase != ConnectionPhase.Connected) return fallback;
            if (now < providerIntervalObservedAt)
            {
                // Normally this is a no-op. If the customer's wall clock goes
                // backward, preserve elapsed waiting while capping old wall-clock due
                // times at their configured increment from the observed instant.
                foreach (var pending in providerIntervals.ToArray())
                {
                    // Keeps the part of the wait still owed relative to the last observed instant,
                    // clamped to zero and at most one interval. If the clock jumps back an hour
                    // with 90 of 300 seconds left, the entry becomes due 90 seconds after the new
                    // now, not an hour later.
                    var retained = pending.Value.NextAttempt - providerIntervalObservedAt;
                    if (retained < TimeSpan.Zero) retained = TimeSpan.Zero;
                    if (retained > pending.Value.Interval) retained = pending.Value.Interval;
                    providerIntervals[pending.Key] = pending.Value with { NextAttempt = now + retained };
                }
            }
            providerIntervalObservedAt = now;
            // The delay is the earliest due time across interval entries and file-provider due
            // times, minus now. A value already past due becomes one second so the monitor never
            // spins with a zero delay.
            var remaining = providerIntervals.Values.Select(e => e.NextAttempt).Concat(fileProviderDue.Values).Min() - now;
            if (remaining <= TimeSpan.Zero) remaining = TimeSpan.FromSeconds(1);
            // The wait is capped at the fallback of 5 seconds (1 second in tests), so newly added
            // intervals or state changes are noticed within that bound.
            return remaining < fallback ? remaining : fallback;
        }
    }

    // Source references remain bounded after replacement; background support
    // re-materializes the current account/profile and applies one group at the
    // command/profile mutation boundary instead of reporting the source alone.
    internal async Task RefreshDueNodeSourcesAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        NodeSourceScope snapshot;
        IReadOnlyList<ProviderSourceId> names;
        ProviderFileRefreshPlan filePlan;
        lock (nodeSourceRefreshLock)
        {
            var current = profile;
            // At most MaximumProviderSetsPerNodeSourceRefresh due interval entries are taken per
            // pass, earliest first, so the rest wait for the next pass.
            var nodeNames = current is not null
                ? [.. providerIntervals
                    .Where(item => item.Value.NextAttempt <= now)
                    .OrderBy(item => item.Value.NextAttempt)
                    .Take(MaximumProviderSetsPerNodeSourceRefresh)
                    .Select(item => item.Key)]
                : Array.Empty<ProviderSourceId>();
            filePlan = current is not null && ProviderIntervalAccountAvailable(current)
                ? ProviderFileRefresher.Plan(current, fileProviderDue, now)
                : default;
            // A source can be both interval-due and file-due. Distinct keeps it from being
            // refreshed twice in one pass.
            names = nodeNames.Concat(filePlan.Sources).Distinct().ToArray();
            // Nothing is due, so no snapshot is built and no refresh runs.
            if (names.Count == 0) return;
            // Everything is captured under the lock so that the completion can check the same
            // values later.
            snapshot = new(current, SettingsChangePolicy.ConnectionSettings(settings),
                Snapshot.AutomationAccountIdentity, CurrentAccountScope, Snapshot.IsAuthenticated,
                Snapshot.IsGuest, Snapshot.Email, backend, accountSession,
                Interlocked.Read(ref connectionGeneration), Volatile.Read(ref authenticationIntent),
                profiles, filePlan.Changed, nodeNames, filePlan.Intervals);
        }
        await ExecuteNodeSourceRefreshAsync(snapshot, names, true, automaticSupport, ct).ConfigureAwait(false);
    }

    // Commands changing the read-only interval source still use a held service call from
    // the command they pre-empt. Any profile/account/settings/session/generation change
    // invalidates this exact automatic hold rather than applying an older result later.
    private void CompleteProviderIntervalAttempt(NodeSourceScope scope, ProviderMaterialCache.Batch? materials, bool successful)
    {
        lock (nodeSourceRefreshLock)
        {
            // Exact profile snapshot comparison catches same-id marker/precedence/
            // interval replacements; the interval map still defines the target
            // set and preserves a candidate-order fallback's other sources.
            if (providerIntervalProfile is not { } active
                || scope.Profile with { Name = active.Name, UpdatedAt = active.UpdatedAt } != active
                || scope.AccountScope != providerIntervalAccountScope
                || scope.Backend != providerIntervalBackend || scope.Session != providerIntervalSession
                || (scope.Authenticated, scope.Guest, scope.Email) != providerIntervalAccountState
                || scope.AccountIdentity != providerIntervalAccountIdentity
                || scope.Authentication != providerIntervalAuthentication
                || SettingsChangePolicy.ConnectionSettings(scope.Settings) != providerIntervalSettings
                || scope.Generation != providerIntervalGeneration
                || scope.Generation != Interlocked.Read(ref connectionGeneration)
                || !NodeSourceScopeMatches(scope, includePickResult: false)) return;
            providerIntervalProfile = scope.Profile;
            var now = DateTimeOffset.UtcNow;
            foreach (var entry in providerIntervals.ToArray())
            {
                // With an explicit name list, only those sources are updated. Without one, only
                // ProviderSets entries count.
                if (scope.Names != null ? !scope.Names.Contains(entry.Key) : entry.Key.Section != ProviderSections.ProviderSets) continue;
                if (successful)
                {
                    var fetched = materials?.ConsumedAt(entry.Key.Section, entry.Key.Name, entry.Value.Declaration);
                    providerIntervals[entry.Key] = entry.Value with
                    {
                        FetchedAt = fetched,
                        NextAttempt = fetched is { } value && value > DateTimeOffset.UnixEpoch && value <= now ? value + entry.Value.Interval : now + entry.Value.Interval
                    };
                }
                else if (scope.Names != null)
                {
                    providerIntervals[entry.Key] = entry.Value with { NextAttempt = now + entry.Value.Interval };
                }
            }
        }
        WakeProviderMonitor();
    }

    internal static bool InvalidatesNodeSourceRefresh(ClientAction action) =>
        action is ClientAction.EnterGuest
            or ClientAction.Login
            or ClientAction.Logout
            or ClientAction.Register
            or ClientAction.SelectProfile
            or ClientAction.DeleteProfile
            or ClientAction.UpdateProfile
            or ClientAction.EditProfile
            or ClientAction.Connect
            or ClientAction.Disconnect
            or ClientAction.SelectNode
            or ClientAction.ApplySettings
            or ClientAction.ChangePassword
            or ClientAction.RefreshSubscription
            or ClientAction.ApplyRewriteSettings
            or ClientAction.InstallRewriteCertificate
            or ClientAction.RemoveRewriteCertificate
            or ClientAction.SaveNode
            or ClientAction.DeleteNode
            or ClientAction.SaveProfileChains
            or ClientAction.UpdateAllProfiles
            or ClientAction.SetSystemProxyEnabled
            or ClientAction.SetTunEnabled;

    private void CancelNodeSourceRefresh()
    {
        lock (nodeSourceRefreshLock)
        {
            nodeSourceRefreshIntent++;
            nodeSourceRefreshCancellation?.Cancel();
        }
    }
}
