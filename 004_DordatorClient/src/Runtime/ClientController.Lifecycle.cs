/*
 * Takes the client back to a core-only state and, on disposal, tears down owned resources under
 * the recovery gate. EnterCoreOnlyModeAsync first stops preparations, tests and offline latency
 * work, then takes one of two paths. When no connection is owned and no cleanup is pending, it
 * only restores the proxies. Otherwise it bumps the connection generation, stops the core and
 * clears connection state. Both paths keep the first failure, publish a Disconnected or Faulted
 * snapshot, and throw only after publishing.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using baa;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    private async Task DisposeAsyncCore()
    {
        // Cancellation is signalled before waiting on the gate so a running recovery can stop
        // early; a source that is already disposed is ignored.
        try { proxyRecoveryCancellation?.Cancel(); } catch (ObjectDisposedException) { }
        await proxyRecoveryGate.WaitAsync().ConfigureAwait(false);
        try
        {
            await DisposeOwnedResourcesAsync().ConfigureAwait(false);
        }
        finally
        {
            // The release is in finally so the gate is freed even if disposal throws.
            proxyRecoveryGate.Release();
        }
    }

    public async Task EnterCoreOnlyModeAsync(bool preserveProviderRefresh, bool preserveRecoveryIntent, CancellationToken ct, bool keepOrdinaryOverride)
    {
        ClearProviderIntervals(preserveProviderRefresh);
        geoSchedule = null;
        // When the caller keeps recovery intent, pending connection recovery is left untouched.
        if (!preserveRecoveryIntent)
            CancelConnectionRecovery(true, true);
        Exception? operationFailure = null;
        try
        {
            await StopMrsPreparationsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The failure is kept rather than thrown so the proxy restore or core stop below still
            // runs, and it becomes the reported cause.
            operationFailure = ex;
        }

        testCancellation?.Cancel();
        if (offlineLatency is { } offlineSession)
            await StopOfflineLatencyAsync(offlineSession).ConfigureAwait(false);

        // This path skips StopCoreWithProxyAsync and the generation bump entirely.
        if (!ownsConnection && !cleanupPending)
        {
            // The ??= keeps the earliest failure as the inner exception, and later ones are
            // dropped.
            try { await Task.Run(proxy.Restore).ConfigureAwait(false); }
            catch (Exception ex) { operationFailure ??= ex; }
            try { await RestoreRewriteProxyAfterCoreStoppedAsync().ConfigureAwait(false); }
            catch (Exception ex) { operationFailure ??= ex; }
            // A leftover resumeClearFailure alone still faults the stop: the proxies may restore
            // fine, yet the phase becomes Faulted with NeedsStopRetry true.
            if (resumeClearFailure != null && operationFailure == null)
                operationFailure = new InvalidOperationException(resumeClearFailure);
            Set(Snapshot with
            {
                Phase = operationFailure == null ? ConnectionPhase.Disconnected : ConnectionPhase.Faulted,
                NeedsStopRetry = operationFailure != null,
                ConnectionDetail = operationFailure == null ? dli.cs() : dli.aoP()
            }, false);
            if (operationFailure == null)
                UseSavedSubscriptionAfterStop();
            if (operationFailure == null && !keepOrdinaryOverride)
                EndOrdinaryOverride();
            // The throw comes after the snapshot so the Faulted state is published, and the cache
            // clear and geo plan disposal below are skipped.
            if (operationFailure != null)
                throw new InvalidOperationException(L.T(dli.BeS()), operationFailure);
            await ClearRewriteScriptCacheAsync(propagate: false).ConfigureAwait(false);
            activeGeoPlan?.Dispose();
            activeGeoPlan = null;
            return;
        }

        Interlocked.Increment(ref connectionGeneration);
        Set(Snapshot with { Phase = ConnectionPhase.Disconnecting, ConnectionDetail = dli.Cq() }, configurationApplyUnknown);
        Exception? cleanup = operationFailure;
        Exception? coreCleanup = await StopCoreWithProxyAsync(restoreProxy: true, ct).ConfigureAwait(false);
        cleanup ??= coreCleanup;
        try { await RestoreRewriteProxyAfterCoreStoppedAsync().ConfigureAwait(false); }
        catch (Exception ex) { cleanup ??= ex; }
        // Ownership survives only when cleanup is pending and the apply outcome is unknown, so a
        // retry can still find the connection to stop.
        if (!cleanupPending || !configurationApplyUnknown)
        {
            ownsConnection = false;
            activeConfiguration = null;
        }
        // While cleanup is pending, the runtime revision, apply flag and geo plan are kept for the
        // retry.
        if (!cleanupPending)
        {
            configurationApplyUnknown = false;
            runtimeRevision = null;
        }
        if (!cleanupPending)
        {
            activeGeoPlan?.Dispose();
            activeGeoPlan = null;
        }
        if (resumeClearFailure != null && cleanup == null)
            cleanup = new InvalidOperationException(resumeClearFailure);
        Set(Snapshot with
        {
            Phase = cleanup == null ? ConnectionPhase.Disconnected : ConnectionPhase.Faulted,
            NeedsStopRetry = cleanup != null,
            ConnectionDetail = cleanup == null ? dli.cs() : dli.aoP(),
            Connections = Array.Empty<ConnectionItem>(),
            UploadRate = dli.bR(),
            DownloadRate = dli.bR()
        }, false);
        if (cleanup == null)
            UseSavedSubscriptionAfterStop();
        if (cleanup == null && !keepOrdinaryOverride)
            EndOrdinaryOverride();
        if (cleanup != null)
            throw new InvalidOperationException(L.T(dli.Bes()), cleanup);
        // This is reached only when every cleanup step succeeded.
        await ClearRewriteScriptCacheAsync(propagate: false).ConfigureAwait(false);
    }
}
