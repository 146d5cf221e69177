/*
 * Updates a stored subscription profile and reconnects the client to it, then holds a few helpers
 * for field audits, provider cache batches and stopping offline latency runs. UpdateProfileAsync
 * prepares and validates the new configuration. When the active geo plan accepts it, the
 * configuration is applied live and then saved; otherwise the client disconnects and connects
 * again with the new text. On failure it rolls back intervals and tries to reconnect with the
 * configuration that was running before. Intent counters read at the start are compared later, so
 * a concurrent connection or authentication change turns any failure into cancellation instead of
 * a restore.
 */
using System.Runtime.ExceptionServices;
using Dordator.Client.Localization;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : Dordator.Client.UI.IClientController, IAsyncDisposable
{
    private async Task<Dordator.Client.UI.ProfileRefreshOutcome> UpdateProfileAsync(StoredProfile stored, StoredProfile? previousManaged, CancellationToken ct, bool providerRefresh = false, Func<StoredProfile, Task<string>>? prepare = null)
    {
        var savedProfile = providerRefresh ? stored : stored.SavedSource();
        bool committed = false;
        // This is the configuration used to reconnect on failure: the geo plan's base
        // configuration when a plan is active, otherwise the active configuration.
        var restoreConfiguration = activeGeoPlan?.BaseConfiguration ?? activeConfiguration;
        // The current node selection and its sequence are captured once and passed to both the new
        // connection and the restore connection, so the selection carries over either way.
        var selected = Snapshot.Nodes.Where(n => n.IsSelected && n.Kind == Dordator.Client.UI.BoundText.Vbs).ToArray();
        var selectionSequence = nodeSelectionSequence;
        var uncommittedFieldAuditGuard = CaptureFieldAuditCommitGuard(ct);
        // These counters are compared in the failure path; a changed value means another connect,
        // disconnect or sign-in happened meanwhile, so restoring would override it.
        long beforeConnectionChangeIntent =
            Interlocked.Read(ref connectionChangeIntent);
        long beforeAuthenticationIntent =
            Volatile.Read(ref authenticationIntent);
        // Set just before disconnecting; from then on, a failure must try to bring the previous
        // connection back instead of simply reporting it.
        bool expectedProviderTransition = false;
        try
        {
            var managedYaml = await prepare!(savedProfile);
            uncommittedFieldAuditGuard();
            var validation = await ValidateProfileForSaveAsync(
                savedProfile, Snapshot.Settings, ct, managedYaml, null, runningCoreVersion);
            string[] warningDetails;
            try
            {
                validation.CheckCommit();
                warningDetails = validation.Warnings;
                // This is the live path, taken only for a non-provider refresh when
                // CanReloadSubscription allows it and the geo plan yields an update. It applies
                // the configuration without a disconnect.
                if (!providerRefresh && CanReloadSubscription(managedYaml)
                    && activeGeoPlan!.PrepareSubscriptionUpdate(managedYaml) is { } geo)
                {
                    // The previous configuration pair is kept so a failed save can reapply exactly
                    // what was running.
                    var revisionBefore = (activeConfiguration, activeGeoPlan.BaseConfiguration);
                    ct.ThrowIfCancellationRequested();
                    // The apply uses the controller's stopping token rather than ct, so only
                    // shutdown can cancel it.
                    if (!await ApplyLiveConfigurationAsync(runtimeRevision, geo.Configuration,
                        geo, stopping.Token))
                    {
                        Set(Snapshot with { Notice = L.T(Dordator.Client.UI.BoundText.VrgCertificateSnapshotRefreshFailed) },
                            false);
                        // Without a previous managed profile the update counts as Failed; with
                        // one, the old profile stays in effect and the outcome is Unchanged.
                        return previousManaged is null
                            ? Dordator.Client.UI.ProfileRefreshOutcome.Failed
                            : Dordator.Client.UI.ProfileRefreshOutcome.Unchanged;
                    }
                    try
                    {
                        if (previousManaged is not null)
                        {
                            var snapshot = new List<StoredProfile>(profiles);
                            snapshot[snapshot.IndexOf(previousManaged)] = savedProfile;
                            await repository.SaveAsync(snapshot, ct, uncommittedFieldAuditGuard);
                        }
                    }
                    catch (Exception error)
                    {
                        // If saving fails, the old configuration is reapplied. When that also
                        // fails, the outcome is RecoveryFailed; otherwise the save error is
                        // rethrown with its original stack trace.
                        if (!await ApplyLiveConfigurationAsync(runtimeRevision,
                            revisionBefore.activeConfiguration, revisionBefore,
                            stopping.Token))
                        {
                            RestoreRuntimeIntervals(previousManaged,
                                savedProfile);
                            Set(Snapshot with
                            {
                                Notice = L.T(Dordator.Client.UI.BoundText.VrhSnapshotRestoreFailed)
                            }, false);
                            return Dordator.Client.UI.ProfileRefreshOutcome.RecoveryFailed;
                        }
                        ExceptionDispatchInfo.Capture(error).Throw();
                    }
                    // Once the configuration is applied and saved, runtime intervals move to the
                    // saved profile. Latency data and provider intervals are then reset for the
                    // new source, as of the current UTC time.
                    RestoreRuntimeIntervals(previousManaged ?? stored, savedProfile);
                    InvalidateLatency(savedProfile.Id, true);
                    SetLatencySources(geo.Configuration);
                    InitializeProviderIntervals(savedProfile,
                        Snapshot.Settings,
                        ProfilePreparation.PrepareSource(savedProfile,
                            Snapshot.Settings).Configuration, null,
                        DateTimeOffset.UtcNow);
                    // A node refresh failure is only recorded, because the configuration is
                    // already live and saved.
                    try { await RefreshNodesAsync(ct); }
                    catch (Exception error)
                    {
                        RecordOperationFailure(error);
                    }
                    return Dordator.Client.UI.ProfileRefreshOutcome.Updated;
                }
                // This is the reconnect path. A provider refresh keeps the saved subscription
                // during the disconnect and then restores the running one from stored.
                ct.ThrowIfCancellationRequested();
                expectedProviderTransition = true;
                await DisconnectAsync(stopping.Token, manual: false,
                    keepSavedSubscription: providerRefresh);
                if (providerRefresh)
                    RestoreRunningSubscription(stored);
                // The geo check runs after the disconnect but inside the try, so validation is
                // disposed whether or not it throws.
                validation.CheckGeoCommit();
            }
            finally { validation.Dispose(); }
            // Committed means the intervals have moved to the new profile. From here a failure
            // must move them back and drop the new connection, and a success must persist the
            // profile list.
            if (previousManaged is not null)
            {
                RestoreRuntimeIntervals(previousManaged, savedProfile);
                committed = true;
            }
            var audit = committed ? CaptureFieldAuditCommitGuard(ct) : null;
            await ConnectAsync(ct, managedYaml, selected, selectionSequence,
                warningDetails);
            if (committed)
            {
                var updatedProfiles = new List<StoredProfile>(profiles);
                updatedProfiles[updatedProfiles.IndexOf(previousManaged!)] = savedProfile;
                await repository.SaveAsync(updatedProfiles, ct, audit);
            }
            return Dordator.Client.UI.ProfileRefreshOutcome.Updated;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested
            && !committed && !expectedProviderTransition) { throw; }
        catch (Exception error)
        {
            if (committed)
            {
                try
                {
                    if (ownsConnection)
                        await DisconnectAsync(CancellationToken.None);
                }
                finally { RestoreRuntimeIntervals(savedProfile, previousManaged); }
            }
            // Shutdown, disposal or a newer connection or authentication intent ends recovery as
            // cancellation, so no restore competes with that newer change.
            if (stopping.IsCancellationRequested || disposing
                || Interlocked.Read(ref connectionChangeIntent) != beforeConnectionChangeIntent
                || Volatile.Read(ref authenticationIntent) != beforeAuthenticationIntent)
                throw new OperationCanceledException(ct);
            // When the result of applying a configuration is unknown, no reconnect is attempted
            // and the outcome is RecoveryFailed.
            if (configurationApplyUnknown)
            {
                RecordOperationFailure(error);
                return Dordator.Client.UI.ProfileRefreshOutcome.RecoveryFailed;
            }
            if (!expectedProviderTransition)
                uncommittedFieldAuditGuard();
            RecordOperationFailure(error);
            var reportedMessage = error is ConfigurationCheckException check
                ? L.F(Dordator.Client.UI.BoundText.VriCandidateCheckFailed, check.Message)
                : L.T(Dordator.Client.UI.BoundText.VrjCandidateCheckFailed);
            if (!expectedProviderTransition)
            {
                Set(Snapshot with { Notice = previousManaged is null ? reportedMessage
                    : L.T(Dordator.Client.UI.BoundText.VrgCertificateSnapshotRefreshFailed) }, false);
                return previousManaged is null
                    ? Dordator.Client.UI.ProfileRefreshOutcome.Failed
                    : Dordator.Client.UI.ProfileRefreshOutcome.Unchanged;
            }
            // A restore is tried only if no connection is owned, no cleanup or stop retry is
            // pending, and there is a configuration to restore.
            if (!ownsConnection
                && !cleanupPending && !Snapshot.NeedsStopRetry && restoreConfiguration is not null)
            {
                using var restoreCts = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                // The intents are checked again under the lock before the token source is
                // published, so a change made up to this point still aborts the restore. Code
                // holding the same lock can cancel the restore through subscriptionRestore.
                lock (profileRefreshSync)
                {
                    if (beforeConnectionChangeIntent != Interlocked.Read(ref connectionChangeIntent)
                        || beforeAuthenticationIntent != Volatile.Read(ref authenticationIntent))
                        throw new OperationCanceledException(ct);
                    subscriptionRestore = restoreCts;
                }
                try
                {
                    RestoreRunningSubscription(stored);
                    // The restore connection reports no warnings, because the restored
                    // configuration was not validated again here.
                    await ConnectAsync(restoreCts.Token, restoreConfiguration, selected,
                        selectionSequence, []);
                    Set(Snapshot with { Notice = previousManaged is null ? L.T(Dordator.Client.UI.BoundText.VrhSnapshotRestored)
                        : L.T(Dordator.Client.UI.BoundText.VriSnapshotRestored) }, false);
                    return Dordator.Client.UI.ProfileRefreshOutcome.Restored;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested
                    || restoreCts.IsCancellationRequested) { throw; }
                catch (Exception restoreError) { RecordOperationFailure(restoreError); }
                finally
                {
                    // The restore registration is always cleared, and the saved subscription is
                    // used again, whether the restore succeeded, failed or was cancelled.
                    lock (profileRefreshSync)
                        subscriptionRestore = null;
                    UseSavedSubscriptionAfterStop();
                }
            }
            Set(Snapshot with { Notice = previousManaged is null ? L.T(Dordator.Client.UI.BoundText.VrhSnapshotRestoreFailed)
                : L.T(Dordator.Client.UI.BoundText.VrgCertificateSnapshotRefreshFailed) }, false);
            return Dordator.Client.UI.ProfileRefreshOutcome.RecoveryFailed;
        }
    }

    /// <summary>
    /// Merges the plan's own warnings with the audit's warnings, plan first, with duplicates
    /// removed by ordinal comparison; for example, plan ["a"] and audit ["a","b"] give ["a","b"].
    /// Audit errors and cancellation after the audit throw instead.
    /// </summary>
    async Task<string[]> PrepareFieldAuditedConfigurationAsync(
        StoredProfile profile, Dordator.Client.UI.ClientSettings settings,
        string? preparedConfiguration, CancellationToken ct)
    {
        var plan = ConfigurationFieldAuditPlan.Create(profile, settings,
            preparedConfiguration);
        var audit = await fieldAuditRunner.AuditAsync(plan.Inputs, ct);
        ct.ThrowIfCancellationRequested();
        audit.ThrowIfErrors();
        return plan.Warnings.Concat(audit.Warnings)
            .Distinct(StringComparer.Ordinal).ToArray();
    }

    private async Task<ProviderCacheOperation?> BeginProviderCacheOperationAsync(
        StoredProfile profile, Dordator.Client.UI.ClientSettings settings,
        bool fallback, CancellationToken ct)
    {
        // No cache batch is made for managed or account-scoped profiles, for sources that contain
        // neither key, or when there is no cache account.
        if (profile.IsManaged || profile.AccountScope is not null)
            return null;
        var source = ProfilePreparation.PrepareSource(profile, settings).Configuration;
        if (!new[] { Dordator.Client.UI.BoundText.Vfc,
            Dordator.Client.UI.BoundText.Vfs }.Any(source.ContainsKey))
            return null;
        string? account;
        string expectedStatus;
        long generation, intent;
        // Account, status, intent and generation are read together under the lock. This lets
        // operation.Check detect changes made while BeginAsync was awaited.
        lock (providerCacheCommitLock)
        {
            account = ProviderCacheAccount();
            if (account is null)
                return null;
            expectedStatus = Snapshot.AutomationAccountIdentity;
            intent = Volatile.Read(ref authenticationIntent);
            generation = providerCacheIntent;
        }
        var batch = await providerMaterialCache.BeginAsync(account,
            profile.Id, fallback, ct);
        var operation = new ProviderCacheOperation(this, batch, account,
            expectedStatus, intent, generation, profile, settings, ct);
        try
        {
            operation.Check();
            return operation;
        }
        catch { operation.Dispose(); throw; }
    }

    public async Task StopOfflineLatencyCommandAsync()
    {
        var session = offlineLatency;
        var run = latencyRun;
        var cancellation = testCancellation;
        // The token source may already be disposed by the run that owned it, so that exception is
        // ignored.
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
        if (run is not null)
        {
            // Exceptions from the cancelled run are swallowed; the only point here is to wait
            // until it has finished.
            try { await run; }
            catch (Exception) { }
        }
        await operation.WaitAsync();
        try
        {
            // The session is stopped only if it is still the current one; a session started after
            // the capture is left running.
            if (session is not null && ReferenceEquals(offlineLatency, session))
                await StopOfflineLatencyAsync(session);
            // The unchanged snapshot is set again so that observers see the state after the stop.
            Set(Snapshot, false);
        }
        finally { operation.Release(); }
    }
}
