/*
 * Prepares a controlled proxy restart. It first refuses if the controller holds a connection or is
 * connecting, connected or faulted. It then cancels and waits for every background job that could
 * touch routing. Under the operation gate, it repeats that check, clears leftover validation and
 * rewrite sessions, and asks the service to confirm the core has stopped. Finally it inspects the
 * system proxy for recovery on a pool thread. An active controller yields a Blocked result, while
 * unfinished cleanup or disposal raises an exception.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;
namespace Dordator.Client.Runtime;
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
  public async Task<ProxyRecoveryInfo> EnsureFreshProxyAsync(string ticket, CancellationToken ct, bool forExit)
  {
    if (ownsConnection || cleanupPending || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Faulted)
      return new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, Tr("代理刷新需要先停止远程控制器", "Stop the remote controller before refreshing the proxy"));
    CancelSemanticValidation();
    CancelMrsPreparations();
    CancelGeoChange();
    CancelProfileRefresh();
    CancelNodeSourceRefresh();
    CancelFolderSync();
    Interlocked.Increment(ref utilityIntent);
    Interlocked.Increment(ref nodeDetectionIntent);
    Task[] recovery;
    lock (recoveryGate)
    {
      CancelConnectionRecovery(false, true);
      // Connection recovery must finish before a controlled restart probes
      // and then replaces the system proxy.
      recovery = recoveryTasks.ToArray();
    }
    // The array was copied under the lock, so this waits on a fixed set of tasks even if the
    // collection changes afterwards.
    await Task.WhenAll(recovery);
    await DrainGeoOperationsAsync();
    await CancelLatencyAsync();
    await CancelNodeDetectionAsync(null);
    await AwaitProfileRefreshForExitAsync();
    var nodeSourceRefresh = nodeSourceRefreshRun;
    // Failures of this run are ignored; only its completion matters before the proxy is touched.
    if (nodeSourceRefresh is not null) { try { await nodeSourceRefresh; } catch (Exception) { } }
    Task? folderSync;
    lock (folderSyncLock) folderSync = folderSyncRun;
    if (folderSync is not null) { try { await folderSync; } catch (Exception) { } }
    // Cancellation must still reach outside the worker's inner operation-gate waits.
    await StopMrsPreparationsAsync(ct);
    ct.ThrowIfCancellationRequested();
    // The gate is taken only after draining and is always released by the finally block.
    await operation.WaitAsync(ct);
    try
    {
      // State may have changed during the awaits above, so the check is repeated under the gate.
      if (ownsConnection || cleanupPending || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Faulted)
        return new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, Tr("代理刷新需要先停止远程控制器", "Stop the remote controller before refreshing the proxy"));
      if (semanticValidationRunner.NeedsCleanup) await semanticValidationRunner.StopAsync(ct);
      await RestoreRewriteProxyAfterCoreStoppedAsync();
      if (semanticValidationRunner.NeedsCleanup || mrsRuleConverter.NeedsCleanup || nodeDetectionRunner.NeedsCleanup || nodeDetectionSession != null || offlineLatency != null || rewrite.HasOwnedSession) throw new InvalidOperationException(Tr("代理恢复前旧路由清理未完成", "Cleanup of the old route did not finish before proxy recovery"));
      RequireNoAuditRemainder();
      var response = await service.SendAsync(new(ServiceAction.Status), ct);
      // The service must both answer successfully and report Stopped; either failure returns
      // Blocked.
      if (!response.Success || response.State != CoreState.Stopped) return new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, Tr("远程控制器尚未停止，无法恢复代理", "Stop the remote controller before recovering the proxy"));
      ct.ThrowIfCancellationRequested();
      lock (disposalLock)
        if (forExit ? disposal?.IsFaulted != true : disposing) throw new OperationCanceledException(ct);
      return await Task.Run(() =>
      {
        // The loopback endpoint callback, when set, runs before inspection so the inspection does
        // not reuse earlier endpoint results.
        invalidateAssumedLoopbackEndpoints?.Invoke();
        return proxy.InspectRecovery();
      }, ct);
    }
    finally { operation.Release(); }
  }
}
