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
    // The same block test is repeated once the operation gate is held, because the state can
    // change while background work is drained.
    if (ownsConnection || cleanupPending || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Faulted)
      return new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, Tr("代理刷新需要先停止远程控制器", "Stop the remote controller before refreshing the proxy"));
    CancelSemanticValidation();
    CancelMrsPreparations();
    CancelGeoChange();
    CancelProfileRefresh();
    CancelNodeSourceRefresh();
    CancelFolderSync();
    // Bumping these intents makes any utility or node-detection work already in flight see that it
    // is stale and stop.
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
    await Task.WhenAll(recovery);
    await DrainGeoOperationsAsync();
    await CancelLatencyAsync();
    await CancelNodeDetectionAsync(null);
    await AwaitProfileRefreshForExitAsync();
    var nodeSourceRefresh = nodeSourceRefreshRun;
    if (nodeSourceRefresh is not null) { try { await nodeSourceRefresh; } catch (Exception) { } }
    Task? folderSync;
    lock (folderSyncLock) folderSync = folderSyncRun;
    if (folderSync is not null) { try { await folderSync; } catch (Exception) { } }
    // Cancellation must still reach outside the worker's inner operation-gate waits.
    await StopMrsPreparationsAsync(ct);
    ct.ThrowIfCancellationRequested();
    await operation.WaitAsync(ct);
    try
    {
      // This second test runs under the operation gate, so no connection can start between the
      // test and the recovery request.
      if (ownsConnection || cleanupPending || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Faulted)
        return new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, Tr("代理刷新需要先停止远程控制器", "Stop the remote controller before refreshing the proxy"));
      if (semanticValidationRunner.NeedsCleanup) await semanticValidationRunner.StopAsync(ct);
      await RestoreRewriteProxyAfterCoreStoppedAsync();
      // Recovery goes ahead only when no earlier route owner still holds a session; otherwise the
      // old proxy state could be restored over live work.
      if (semanticValidationRunner.NeedsCleanup || mrsRuleConverter.NeedsCleanup || nodeDetectionRunner.NeedsCleanup || nodeDetectionSession != null || offlineLatency != null || rewrite.HasOwnedSession) throw new InvalidOperationException(Tr("代理恢复前旧路由清理未完成", "Cleanup of the old route did not finish before proxy recovery"));
      RequireNoAuditRemainder();
      var response = await service.SendAsync(new(ServiceAction.Recover), ct);
      // The service must report the Clean state; any other state means the remote controller still
      // owns the proxy.
      if (!response.Success || response.State != nameof(RewriterState.Clean)) return new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked, Tr("远程控制器尚未停止，无法恢复代理", "Stop the remote controller before recovering the proxy"));
      ct.ThrowIfCancellationRequested();
      lock (disposalLock)
        if (forExit ? disposal?.IsFaulted != true : disposing) throw new OperationCanceledException(ct);
      return await Task.Run(() =>
      {
        invalidateAssumedLoopbackEndpoints?.Invoke();
        return Snapshot;
      }, ct);
    }
    finally { operation.Release(); }
  }
  public async Task EnsureManagedFreshAsync(StoredProfile profile, CancellationToken ct)
  {
    if (profile.IsManaged)
    {
      var authentication = CaptureAuthentication(backend ?? throw new InvalidOperationException(baa.dli.awk()));
      var generation = connectionGeneration;
      var selected = Snapshot.ProfileId;
      // This runs before and after each await, so a refresh cannot apply to a connection
      // generation, selected profile or login that changed meanwhile.
      void Verify() { CheckAuthentication(authentication, ct); if (connectionGeneration != generation || Snapshot.ProfileId != selected) throw new InvalidOperationException(baa.dli.BFB()); }
      Verify();
      var current = managedAccess;
      if (current is not null && current.Subscription.Id != ManagedClient.SubscriptionId(current.Account.Email)) throw new BackendException(BackendErrorKind.IdentityMismatch, baa.dli.BFC());
      // A fresh proof needs no network round trip.
      if (current?.Fresh(accessClock(), backend?.ConfirmedServerDate) == true) { RequireManagedWorkspaceAccess(profile); return; }
      // A proof whose check is recent and that has no block reason lets a failed refresh be
      // tolerated instead of aborting.
      var recentlyVerified = current?.Checked.ProgressKnown(accessClock()) == true && current.Blocked(accessClock(), backend?.ConfirmedServerDate) is null;
      // An ordinary stale proof may be used without blocking startup. An
      // expired cached credential receives a longer bounded refresh.
      var cachedExpired = current?.Expired(accessClock(), backend?.ConfirmedServerDate) == true;
      // Expired cached credentials get 8 seconds to refresh; an ordinary stale proof gets 3.
      if (!await RefreshAccessBeforeDeadlineAsync(TimeSpan.FromSeconds(cachedExpired ? 8 : 3), Verify, ct))
      {
        if (!recentlyVerified) throw new InvalidOperationException(current?.Blocked(accessClock(), backend?.ConfirmedServerDate) ?? baa.dli.BFc());
      }
      else if (!recentlyVerified)
      {
        // The field is read once into a local so the checks below all see the same snapshot.
        ManagedAccessSnapshot?[] observed = [managedAccess];
        var refreshed = observed[0];
        if (refreshed is not null && !refreshed.Account.Banned && refreshed.Expired(accessClock(), backend?.ConfirmedServerDate))
        {
          // The first access proof may have landed at the expiry boundary.
          // One bounded post-proof read may clear that boundary.
          await RefreshAccessBeforeDeadlineAsync(TimeSpan.FromSeconds(8), Verify, ct);
        }
      }
      Verify();
      RequireManagedWorkspaceAccess(profile);
      // Even after all refresh paths, the account must be ready and a proof must exist before the
      // profile is used.
      if (!Snapshot.IsAccountReady || managedAccess is null) throw new InvalidOperationException(baa.dli.BFD());
    }
  }
  private async Task LoadNodeSelectionsAsync(bool repairAtStartup, CancellationToken ct)
  {
    // Settings load only once; later calls keep any changes made in memory.
    if (nodeSelectionsLoaded) return;
    Preferences? preferences = repairAtStartup ? await ReadStartupPreferencesAsync(ct) : await ReadPreferencesAsync(Path.Combine(PreferencesDirectory, SettingsFile), ct);
    ClientSettings settings = preferences?.Settings ?? new();
    savedLatencySettings = new(settings.TestUrl, settings.TestTimeoutMs);
    latencyHistoryAfter = preferences?.LatencyHistoryAfter ?? default;
    Dictionary<string, string>? preferred = preferences?.NodeSelections;
    // The saved map is copied with ordinal comparison, so key lookups stay exact whatever comparer
    // the deserialized map used.
    nodeSelections = preferred is null ? new(StringComparer.Ordinal) : new(preferred, StringComparer.Ordinal);
    nodeSelectionsLoaded = true;
  }
}
