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
    private Task SavePortableRecoveryAsync(PortableRecoveryRecord record, CancellationToken ct) => WritePortableRecoveryAsync(record, ct);
    /// <summary>Restores an interrupted portable import at startup (the recovery record's job).</summary>
    private Task RecoverPortableImportIfNeededAsync(CancellationToken ct) => PrepareBootstrapProtectionAsync(ct);
    private void TryDeleteCommittedPortableRecovery()
    {
        try { File.Delete(PortableRecoveryPath); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    private StoredProfile ProfileForDeletion(ClientRequest request)
    {
        CheckProfileRequestIdentity(request);
        var target = profiles.FirstOrDefault(p => p.Id == request.Id)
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
            var target = ProfileForSelection(request.Id ?? "");
            // Stop may have just invalidated this command while held behind its
            // generation cancellation. Check that owner before any cancellable
            // account/network await.
            lock (disposalLock)
            {
                ObjectDisposedException.ThrowIf(disposing, this);
            }
            await SwitchProfileAsync(target, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !ct.IsCancellationRequested)
        {
            ReportErrorSync(errorObject: ex, operation: L.T("select_profile"), includeCode: true);
        }
    }

    private StoredProfile ProfileForSelection(string id) =>
        profiles.FirstOrDefault(p => p.Id == id) ?? throw new InvalidOperationException(L.T("profile_missing_reload"));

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
            // These immediate, non-generator HTTP operations hold the
            // authentication mutex. Cancelling an already running exact target
            // releases it and lets a queued replacement proceed without
            // detaching the still-consumed old operation.
            foreach (var entry in manualProfileRefreshCancellations)
                if (profileId is null || entry.Key == profileId) entry.Value.Cancel();
            // After the request's own cancel, so a single refresh ends as its cancelled request
            // rather than as a Cancelled profile.
            foreach (var entry in profileRefreshCancellations)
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
            if (!all)
            {
                // The profile's earlier result is dropped, as the batch selects no profile that
                // has one for a single-profile refresh.
                await operation.WaitAsync(cancellation.Token).ConfigureAwait(false);
                try { Set(Snapshot with { ProfileRefreshResults = Snapshot.ProfileRefreshResults.Where(r => r.ProfileId != id).ToArray() }, false); }
                finally { operation.Release(); }
            }
            await RunProfileRefreshBatchAsync(all ? null : id, all, false, cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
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
        catch (Exception ex) { RecordOperationFailure(ex); }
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
        Task? started = latencyRun;
        if (started is null || started.IsCompleted) return;
        Snapshot = Snapshot with { IsTestingLatency = true };
        while (true)
        {
            // Waiting stops once the run ends or a newer run starts.
            Task? probe = latencyRun;
            if (probe is null || probe.IsCompleted || !ReferenceEquals(probe, started)) return;
            // Each wait is bounded to 6 seconds and then rechecks the run.
            try { await probe.WaitAsync(TimeSpan.FromSeconds(6), ct).ConfigureAwait(false); }
            catch (TimeoutException) { }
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
                || !NodeSourceScopeMatches(scope, requireRunning: false)) return;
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
