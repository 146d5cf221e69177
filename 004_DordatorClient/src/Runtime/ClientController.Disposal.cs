/*
 * Shuts the controller down in a fixed order. It first signals the stopping token, starts an exit
 * lease, cancels background work and drains each piece through CompleteAuxiliaryShutdownAsync.
 * Then it disconnects while holding the operation lock, and ends the lease once disconnection
 * succeeds or the proxy listener is not retained. Owned resources are disposed afterwards, and a
 * clean-shutdown diagnostic is recorded and flushed. A failed disconnect instead records a cleanup
 * failure and throws before the final disposals.
 */
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    public async Task DisposeAsync()
    {
        // Detach the handler first, so disposing rewrite further down does not reach
        // RewriteExited.
        rewrite.UnexpectedExit -= RewriteExited;
        stopping.Cancel();
        // The ??= pair reuses a lease already running, for example one kept by an earlier failed
        // call, and starts one otherwise; it runs until exitLeaseStop is cancelled after
        // disconnect.
        exitLeaseStop ??= new CancellationTokenSource();
        exitLease ??= KeepLeaseDuringExitAsync(exitLeaseStop.Token);
        CancelSemanticValidation();
        CancelMrsPreparations();
        // Completing the writer lets the notification pump run out; the pump is drained near the
        // end.
        notificationQueue.Writer.TryComplete();
        CancelGeoChange();
        await CompleteAuxiliaryShutdownAsync(DrainGeoOperationsAsync).ConfigureAwait(false);
        CancelFolderSync();
        CancelProfileRefresh();
        CancelNodeSourceRefresh();
        ClearProviderIntervals(false);
        CancelLoginNodes();
        await CompleteAuxiliaryShutdownAsync(DrainLoginNodes).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(DrainManagedRefreshAsync).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(() => CancelNodeDetectionAsync(null)).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(StopRecoveryForExitAsync).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(() => monitor).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(async () => await rewrite.DisposeAsync().ConfigureAwait(false))
            .ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(AwaitProfileRefreshForExitAsync).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(StopFolderSyncForExitAsync).ConfigureAwait(false);
        // Exceptions from these runs are swallowed so that they cannot stop the disconnect below.
        if (latencyRun is not null)
        {
            try { await latencyRun.ConfigureAwait(false); }
            catch (Exception) { }
        }
        if (nodeSourceRefreshRun is not null)
        {
            try { await nodeSourceRefreshRun.ConfigureAwait(false); }
            catch (Exception) { }
        }
        Exception? shutdownError = null;
        // Taking the operation lock keeps the disconnect from overlapping another connection
        // operation.
        await operation.WaitAsync().ConfigureAwait(false);
        try
        {
            // Disconnect only when a connection was started or owned, or cleanup is still pending.
            if (connectionLifecycleStarted || ownsConnection || cleanupPending)
            {
                await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            shutdownError ??= ex;
        }
        finally
        {
            operation.Release();
        }
        // After a failed disconnect with retainingProxyListener set, the lease keeps running and
        // both fields keep their values for a later call.
        if (shutdownError is null || !retainingProxyListener)
        {
            exitLeaseStop.Cancel();
            await exitLease.ConfigureAwait(false);
            exitLeaseStop.Dispose();
            exitLeaseStop = null;
            exitLease = null;
        }
        // On failure the error is recorded and flushed, then thrown, so none of the disposals
        // below run.
        if (shutdownError is not null)
        {
            RecordDiagnostic(DiagnosticEventKind.CoreExit,
                new ConnectionFailureException(
                    DiagnosticFailureCode.CleanupPending,
                    L.T("GeneralErrorCouldNotRestoreSystemProxyFirst"),
                    innerException: shutdownError));
            await FlushDiagnosticsForExitAsync().ConfigureAwait(false);
            throw new InvalidOperationException(
                L.T("GeneralErrorQuitFailedCouldNotRestoreProxySettings"), shutdownError);
        }
        await CompleteAuxiliaryShutdownAsync(DrainNotificationPumpAsync).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(DrainAuthenticationStorageAsync).ConfigureAwait(false);
        if (service is AdaptiveConnectionService adaptiveService)
        {
            adaptiveService.Dispose();
        }
        await nodeDetectionRunner.DisposeAsync().ConfigureAwait(false);
        await semanticValidationRunner.DisposeAsync().ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(DrainMrsPreparationsAsync).ConfigureAwait(false);
        await mrsRuleConverter.DisposeAsync().ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(() =>
        {
            Task[] running;
            // Copy the tasks under the lock so the collection cannot change while it is read.
            lock (mrsPreparationLock) running = [.. mrsPreparations.Values.Select(v => v.Task)];
            return Task.WhenAll(running);
        }).ConfigureAwait(false);
        await CompleteAuxiliaryShutdownAsync(DisposeScriptNotificationsAsync).ConfigureAwait(false);
        geoStore?.Dispose();
        updates?.Dispose();
        backend?.Dispose();
        // The stopping source is disposed only after every wait that might still observe its
        // token.
        stopping.Dispose();
        proxyRecoveryCommands.Dispose();
        operation.Dispose();
        providerIntervalWake.Dispose();
        RecordDiagnostic(DiagnosticEventKind.CleanShutdown);
        await FlushDiagnosticsForExitAsync().ConfigureAwait(false);
    }

    async ValueTask IAsyncDisposable.DisposeAsync() => await DisposeAsync().ConfigureAwait(false);

    private async Task DisposeScriptNotificationsAsync()
    {
        // Nothing to detach or dispose when script notifications were never created.
        if (scriptNotifications is null)
        {
            return;
        }
        scriptNotifications.Changed -= ScriptNotificationsChanged;
        await scriptNotifications.DisposeAsync().ConfigureAwait(false);
    }
}
