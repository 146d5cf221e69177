/*
 * These members shut the client down and validate one commission action. They put the system proxy
 * back and stop the core service, then cancel and await background work: folder sync, MRS rule
 * preparation, the notification pump, and connection recovery tasks. They also end offline latency
 * probes, retry login node sync a bounded number of times, and check a commission transfer amount.
 * Outcomes are published by replacing Snapshot through Set. Shared fields are read or cleared
 * under their locks or the operation semaphore.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using QRCoder;

namespace Dordator.Client.Runtime;

/// <summary>Single workflow owner for all interface intents and connection state.</summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// The proxy is restored before the core stops. A failed Stop request is returned in place of
    /// any proxy failure. cleanupPending is cleared only after a confirmed stop. If the first proxy
    /// restore failed, restoring is tried again on the thread pool now that the core is down.
    /// During disposal, a failure that still reports restored is only recorded, and the method
    /// returns null.
    /// </summary>
    private async Task<Exception?> AbortHijackForStopAsync(bool stopCore, CancellationToken ct)
    {
        Exception? failure = await RestoreProxyBeforeStopAsync();
        if (!stopCore) return failure;
        try
        {
            var stop = await service.SendAsync(new ServiceRequest(ServiceAction.Stop), ct);
            if (!stop.Success || stop.State != baa.dli.BDl())
                throw new InvalidOperationException(baa.dli.BeJ());
            cleanupPending = false;
        }
        catch (Exception ex) { return ex; }
        if (failure is null) return null;
        (Exception? cleanupFailure, bool restored) = await Task.Run(proxy.RestoreForStop);
        if (cleanupFailure is not null && restored && disposing)
        {
            _ = RecordOperationFailure(cleanupFailure);
            return null;
        }
        return cleanupFailure;
    }

    private async Task WaitForFolderSyncAsync()
    {
        // Cancelling first lets both awaits finish. Exceptions from the monitor propagate, but
        // those from the current run, read under folderSyncLock, are swallowed.
        CancelFolderSync();
        if (folderSyncMonitor is not null) await folderSyncMonitor;
        Task? run;
        lock (folderSyncLock) run = folderSyncRun;
        if (run is not null) try { await run; } catch { }
    }

    private async Task EnsureMrsCleanupCompleteAsync(CancellationToken ct)
    {
        // Preparations are cancelled and drained before StopAsync, so none can start after
        // cleanup. NeedsCleanup is checked again afterwards because the stop can leave work
        // behind. mrsCleanupPending is cleared only once cleanup is confirmed; otherwise it is
        // set, published and the exception rethrown.
        CancelMrsPreparations();
        await DrainMrsPreparationsAsync();
        try
        {
            if (mrsRuleConverter.NeedsCleanup)
                await mrsRuleConverter.StopAsync(ct);
            if (mrsRuleConverter.NeedsCleanup) throw MrsCleanupPending();
            mrsCleanupPending = false;
        }
        catch
        {
            if (mrsRuleConverter.NeedsCleanup)
            {
                mrsCleanupPending = true;
                PublishMrsCleanupPending();
            }
            throw;
        }
    }

    private async Task RestoreRewriteProxyAfterCoreStoppedAsync()
    {
        // The generation counter is bumped atomically before stopping. The cache warning is
        // published even if StopAsync throws.
        Interlocked.Increment(ref rewriteNotificationGeneration);
        try { await rewrite.StopAsync(); }
        finally { PublishRewriteCacheWarning(); }
    }

    private async Task DrainNotificationPumpAsync()
    {
        /*
           Stop the worker and discard queued advisories together.
        */
        notificationQueue.Writer.TryComplete();
        if (notificationPump is not null) await notificationPump;
        // Completing the writer lets the pump exit. Anything it did not consume is read and
        // dropped, so the channel ends empty.
        while (notificationQueue.Reader.TryRead(out _))
        {
        }
    }

    /// <summary>
    /// Each attempt runs under the operation semaphore and ends quietly once the intent is stale or
    /// the account is ready. After a failure, the attempt is final if attempts is already 2, if
    /// access fallback is not allowed, or if the error is rate limiting or HTTP 429. That allows at
    /// most three attempts, with waits of 3s and then 12s. Only the first attempt receives the
    /// caller's account.
    /// </summary>
    private async Task SyncLoginNodesAsync(ManagedClient client, long intent, CancellationTokenSource cancellation, PanelAccount? account)
    {
        CancellationToken ct = cancellation.Token;
        try
        {
            for (int attempts = 0; ; attempts++)
            {
                await operation.WaitAsync(ct);
                try
                {
                    if (!IsLoginNodeSyncCurrent(client, intent, ct) || Snapshot.IsAccountReady) return;
                    await RefreshAccountCoreAsync(ct, account, false, true, false);
                    if (!IsLoginNodeSyncCurrent(client, intent, ct)) return;
                    await EnsureAccountWorkspaceReadyAsync(ct, true);
                    // A refresh that succeeded but left the account not ready is still marked as
                    // failed, with no issue attached.
                    if (IsLoginNodeSyncCurrent(client, intent, ct) && !Snapshot.IsAccountReady)
                        Set(Snapshot with { AccountNodeSyncFailed = true, AccountNodeSyncIssue = null }, false);
                    return;
                }
                catch (OperationCanceledException) when (!IsLoginNodeSyncCurrent(client, intent, ct)) { return; }
                catch (Exception ex)
                {
                    if (!IsLoginNodeSyncCurrent(client, intent, ct) || Snapshot.IsAccountReady) return;
                    DiagnosticEvent issue = RecordOperationFailure(ex);
                    bool final = attempts >= 2 || !AllowsAccessFallback(ex);
                    if (!final)
                        final = ex is BackendException backend
                            && (backend.Kind == BackendErrorKind.RateLimited || backend.Status == 429);
                    if (final)
                    {
                        Set(Snapshot with { AccountNodeSyncFailed = true, AccountNodeSyncIssue = issue, Notice = null }, false);
                        return;
                    }
                }
                finally { operation.Release(); }
                account = null;
                await Task.Delay(TimeSpan.FromSeconds(attempts == 0 ? 3 : 12), managedRefreshClock, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            lock (loginNodeSyncLock)
            {
                // Only a source that is still registered is cleared, so a newer sync's source is
                // kept. It is always disposed.
                if (ReferenceEquals(loginNodeCancellation, cancellation)) loginNodeCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    private async Task StopOfflineLatencyAsync(OfflineLatencySession session)
    {
        // Only the active session is stopped. The stop is sent with CancellationToken.None and
        // only if a start was attempted. On failure, offlineLatency stays set, so a retry passes
        // the reference check and, on success, resets to Disconnected.
        if (!ReferenceEquals(offlineLatency, session)) return;
        try
        {
            if (session.StartAttempted)
                await service.SendAsync(new ServiceRequest(ServiceAction.LatencyStop, ProbeId: session.Id), CancellationToken.None);
            offlineLatency = null;
            session.GeoPlan?.Dispose();
            session.GeoPlan = null;
            if (session.StopFailed)
                Set(Snapshot with { Phase = ConnectionPhase.Disconnected, NeedsStopRetry = false, ConnectionDetail = baa.dli.cs() }, false);
        }
        catch (Exception ex)
        {
            session.StopFailed = true;
            Set(Snapshot with
            {
                Phase = ConnectionPhase.Faulted,
                NeedsStopRetry = true,
                ConnectionDetail = baa.dli.aoQ(),
                Notice = L.T(baa.dli.BHC())
            }, false);
            throw new InvalidOperationException(baa.dli.BHc(), ex);
        }
    }

    private async Task StopConnectionLoopAsync()
    {
        Task[] tasks;
        lock (recoveryGate)
        {
            // Recovery is cancelled with true when the lifecycle started, the connection is owned
            // or cleanup is pending, unless the connection is owned and RestoreConnectionOnLaunch
            // is set. For example, owned with restore on gives false. The tasks are copied under
            // the lock and awaited outside it.
            CancelConnectionRecovery(
                (connectionLifecycleStarted || ownsConnection || cleanupPending)
                && (!ownsConnection || !Snapshot.Settings.RestoreConnectionOnLaunch),
                true);
            tasks = recoveryTasks.ToArray();
        }
        if (environment is not null) { environment.Changed -= EnvironmentChanged; environment.Dispose(); }
        await Task.WhenAll(tasks);
    }

    private async Task TransferCommissionAsync(PanelSession session, CancellationToken ct, string input)
    {
        // The last mutation is cleared first. An unknown balance is rejected, and an amount equal
        // to the balance is allowed: with 500 available, 500 passes and 600 throws.
        Set(Snapshot with { LastCommissionMutation = null }, false);
        RequireCommissionAccount();
        long amount = CommissionAmounts.InputCents(input);
        long? available = Snapshot.AvailableCommissionCents;
        if (available is null)
            throw new InvalidOperationException(L.T(baa.dli.Bgd()));
        if (amount > available.Value)
            throw new InvalidOperationException(L.T(baa.dli.BHD()));
        await MutateCommissionAsync(CommissionMutationKind.Transfer, () => SendCommissionTransferAsync(session, amount, ct), session, ct);
    }
}
