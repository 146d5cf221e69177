/*
 * Runs one connect attempt for the controller. It clears leftovers from earlier sessions, then
 * prepares and validates the runtime configuration and builds a geo plan. It starts the optional
 * rewrite route and sends the configuration to the service. It then applies nodes, TUN and the
 * system proxy before publishing a Connected snapshot. Between stages it calls the guard captured
 * from CaptureFieldAuditCommitGuard. On failure, the catch block reports to recovery under
 * recoveryGate and stops the core with an uncancellable token. It then resets ownership fields and
 * publishes a Disconnected or Faulted snapshot before rethrowing.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// Owns connection state.
/// </summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Callers can supply an already prepared configuration, a geo plan and field warnings to skip
    /// those stages. recoveryTicket and recoveryVersion tie the attempt to recovery work.
    /// explicitConnect decides whether a transient network failure may queue recovery afterwards.
    /// </summary>
    async Task ConnectInternalAsync(string? preparedConfiguration, GeoRuntimePlan? geoPlan,
        long? recoveryTicket, CancellationToken ct, bool explicitConnect,
        string[]? fieldAuditWarnings = null,
        long? recoveryVersion = null, bool restoreSelections = true, long? selectionTicket = null)
    {
        // These locals sit outside the try so the finally can dispose them and the catch can tell
        // how far the attempt got.
        ProviderCacheOperation? providerCache = null;
        ProviderMaterialCache.Batch? providerBatch = null;
        var rewriteSocketsMayExist = false;
        var explicitAttempt = false;
        try
        {
            EnsurePortableOperationAllowed(ClientAction.Connect);
            // A pending offline latency run is cancelled and stopped before connecting.
            if (offlineLatency is { } pending)
            {
                testCancellation?.Cancel();
                await StopOfflineLatencyAsync(pending);
            }
            // State left by an earlier session is torn down with a non-manual disconnect before
            // anything else. That state is a pending cleanup, an apply of unknown outcome or a
            // retained proxy listener.
            if (mrsCleanupPending || configurationApplyUnknown || retainingProxyListener)
                await DisconnectAsync(ct, manual: false, retainSystemProxy: false,
                    keepSavedSubscription: false);
            // If a connection is already owned, the supplied geo plan is disposed and the existing
            // connection is reported as established without reconnecting.
            if (ownsConnection)
            {
                geoPlan?.Dispose();
                ConnectionEstablished(ct);
                return;
            }
            // This check comes after the ownsConnection shortcut, so a pending stop retry only
            // forces a disconnect when a new connection will be built.
            if (cleanupPending || Snapshot.NeedsStopRetry)
                await DisconnectAsync(ct, manual: false, retainSystemProxy: false,
                    keepSavedSubscription: false);
            ct.ThrowIfCancellationRequested();
            // A new generation number and reset failure counters start this attempt with fresh
            // readiness, proxy and sample state.
            Interlocked.Increment(ref connectionGeneration);
            controllerReadinessFailures = 0;
            systemProxyFailures = 0;
            lastConnectionSample = default;
            // The Connecting snapshot clears connections, notices and both rates before the slow
            // preparation steps run.
            Set(Snapshot with
            {
                Phase = ConnectionPhase.Connecting,
                NeedsStopRetry = false,
                ConnectionDetail = "正在同步代理信息",
                Notice = null,
                Connections = [],
                UploadRate = L.R(0),
                DownloadRate = L.R(0)
            });
            try
            {
                await EnsureManagedFreshAsync(CurrentProfile, ct);
                BeforeConnectionAttempt(recoveryVersion.HasValue);
                explicitAttempt = explicitConnect;
                // The returned guard is invoked between the later stages, after awaits where
                // connection state could have moved on.
                var guardConnectionState = CaptureFieldAuditCommitGuard(ct);
                // The provider cache operation is opened only when the configuration must be
                // prepared here. Managed profiles also get a material batch. Cache materials take
                // precedence over the batch when both exist.
                if (preparedConfiguration is null)
                    providerCache = await BeginProviderCacheOperationAsync(CurrentProfile, Snapshot.Settings,
                        true, ct);
                if (CurrentProfile.IsManaged)
                    providerBatch = new ProviderMaterialCache.Batch(
                        ProviderMaterialCache.Default, CurrentProfile.Id, false);
                string prepared = preparedConfiguration ?? await PrepareRuntimeAsync(CurrentProfile,
                    Snapshot.Settings, ct, providerCache?.Materials ?? providerBatch);
                string[] profileFieldWarnings;
                string? previousCore = null;
                // Validation is skipped only when the caller supplied both a prepared
                // configuration and its warnings.
                if (preparedConfiguration is null || fieldAuditWarnings is null)
                {
                    // Managed or subscribed profiles get full save validation. If the selected
                    // core image is unavailable and the user's selection has not changed
                    // meanwhile, validation is retried once with the fallback core. That core is
                    // later sent to the service as previousCore.
                    if (CurrentProfile.IsManaged || CurrentProfile.SourceUrl is not null)
                    {
                        var validationRequest = UserCoreSelection.Read();
                        SaveConfigurationValidation baseline;
                        try
                        {
                            baseline = await ValidateProfileForSaveAsync(CurrentProfile, Snapshot.Settings,
                                ct, prepared, fieldAuditWarnings, validationRequest.Selected);
                        }
                        catch (ConfigurationSemanticValidationRunner.CoreImageUnavailable error) when (
                            error.Version == validationRequest.Selected &&
                            UserCoreSelection.Selected == validationRequest.Selected)
                        {
                            previousCore = validationRequest.Fallback;
                            baseline = await ValidateProfileForSaveAsync(CurrentProfile, Snapshot.Settings,
                                ct, prepared, fieldAuditWarnings, previousCore);
                        }
                        // CheckCommit can throw to end the attempt; either way the baseline is
                        // disposed, and only its warnings are kept.
                        using (baseline)
                        {
                            baseline.CheckCommit();
                            profileFieldWarnings = baseline.Warnings;
                        }
                    }
                    else
                        profileFieldWarnings = fieldAuditWarnings ?? await AuditProfileFieldsAsync(
                            CurrentProfile, Snapshot.Settings, ct, prepared);
                }
                else
                    profileFieldWarnings = fieldAuditWarnings;
                guardConnectionState();
                // Without a supplied geo plan, geo resources are loaded, required default geo data
                // is ensured, and a plan is built. Either way the plan's configuration then
                // replaces prepared.
                if (geoPlan is null)
                {
                    await LoadGeoResourcesAsync(ct);
                    await EnsureRequiredDefaultGeoAsync(JsonNode.Parse(prepared)!.AsObject(),
                        Snapshot.Settings, guardConnectionState, ct);
                    geoPlan = await PrepareGeoRuntimeAsync(prepared, ct);
                }
                guardConnectionState();
                prepared = geoPlan.Configuration;
                SetGeoRuntimeFingerprint(geoPlan);
                // Group names from the source configuration are intersected with the runtime
                // configuration's groups to form configurationHelpers, and chained targets are
                // looked up among those. For example, source groups A and B with runtime groups A
                // and C give helpers {A}.
                var carrier = ProfilePreparation.PrepareSource(CurrentProfile, Snapshot.Settings);
                var originalNames = ConfigurationEditing.Objects(carrier.Configuration[ProfilePreparation.ProxyGroupsField])
                    .Select(n => ConfigurationEditing.Text(n, ProfilePreparation.NameField))
                    .ToHashSet(StringComparer.Ordinal);
                var configAll = JsonNode.Parse(prepared)!.AsObject();
                // Unified delay counts as on only when the field exists and is true; a missing
                // section or field gives false. The flag later selects TUN activation and is sent
                // to the service.
                var prepUnified = configAll[ConfigurationEditing.UnifiedDelayField]?[ConfigurationEditing.UnifiedDelayEnabledField]?.GetValue<bool>() == true;
                var configGroups = ConfigurationEditing.Objects(configAll[ProfilePreparation.ProxyGroupsField]).ToArray();
                configurationHelpers = configGroups
                    .Select(n => ConfigurationEditing.Text(n, ProfilePreparation.NameField))
                    .Where(originalNames.Contains).ToHashSet(StringComparer.Ordinal);
                chainedEntries = ConfigurationEditing.ChainedTargetIds(configAll, configurationHelpers);
                SetLatencySources(prepared);
                var rewriteRoute = PrepareRewriteRoute(prepared);
                Set(Snapshot with { Phase = ConnectionPhase.Connecting, ConnectionDetail = "正在建立受控链路", Notice = null });
                ct.ThrowIfCancellationRequested();
                // From here on, any non-cancellation failure counts as retryable for recovery,
                // even when it is not a network error.
                rewriteSocketsMayExist = true;
                if (rewriteRoute is not null)
                {
                    await rewrite.StartAsync(Snapshot.Rewrite, ct, CaptureRewriteNotificationSink());
                    PublishRewriteCacheWarning();
                }
                guardConnectionState();
                // Set before sending, so a failure during or after the send makes the catch take
                // the committed-stop path.
                cleanupPending = true;
                // Each request carries a fresh GUID. The reply supplies the running core, the
                // mixed port actually bound and the runtime revision.
                var reply = await SendGeoAsync(new ServiceRequest(ServiceAction.ConnectConfig, prepared,
                    null, null, rewriteRoute, null, null, null, Snapshot.Settings.ControllerPort, null, false,
                    Snapshot.AutomationAccountIdentity, true, previousCore, Guid.NewGuid().ToString("D"), prepUnified), geoPlan, ct);
                ownsConnection = true;
                runningCoreVersion = reply.ActiveCoreVersion;
                // When the reply has no mixed port, the configured one is used. A differing port
                // adds a notice later, e.g. configured 7890 with reply 7891.
                var mixedPort = reply.ActiveMixedPort ?? Snapshot.Settings.MixedPort;
                runtimeRevision = reply.RuntimeRevision;
                // When the service recovered from a core change, a user warning is appended to the
                // field warnings.
                if (reply.RecoveredFromCore is not null)
                    profileFieldWarnings = [.. profileFieldWarnings,
                        "后端发生变更无需担忧，自动为您切换，可临时打开控制[↓]查看新选择的对应内核的信息，且你可以手动调整模式"];
                // The geo plan moves to activeGeoPlan; clearing the local keeps the finally from
                // disposing it.
                activeGeoPlan = geoPlan;
                geoPlan = null;
                guardConnectionState();
                activeConfiguration = prepared;

                // Direct mode skips node refresh; otherwise a missing node list throws. Earlier
                // group selections are copied back only when restoreSelections is set, with ticket
                // 0 when none was given.
                if (Snapshot.Settings.Mode != ProxyGroupKinds.Direct)
                {
                    var nodes = await RefreshNodesAsync(ct) ??
                        throw new InvalidOperationException("服务响应缺少节点列表。");
                    if (restoreSelections) await CopyGroupServersAsync(nodes, null, selectionTicket ?? 0, prepUnified, ct);
                }
                guardConnectionState();
                var abnormal = reply.DnsListenerIssue;
                // With unified delay on, TUN is activated, and its DNS listener issue replaces the
                // one from the connect reply.
                if (prepUnified)
                {
                    abnormal = (await service.ActivateTunAsync(reply, ct)).DnsListenerIssue;
                    guardConnectionState();
                }
                var proxyObservation = SystemProxyObservation.Unknown;
                var proxyRecoveryFailure = false;
                // With the system proxy disabled, the port stays pending for recovery; with it
                // enabled it is cleared only once Enable returns without throwing.
                pendingProxyRecoveryPort = Snapshot.Settings.SystemProxyEnabled ? null : mixedPort;
                if (Snapshot.Settings.SystemProxyEnabled)
                {
                    try
                    {
                        await Task.Run(() => { proxy.Enable(mixedPort, ct); pendingProxyRecoveryPort = null; }, ct);
                    }
                    catch (Exception exception) when (!ct.IsCancellationRequested &&
                        SystemProxyManager.IsRecoveryFailure(exception))
                    {
                        // A failed write is indeterminate: it can commit the registry before reporting a
                        // failure. Keep exact-port recovery armed unless apply proved the path untouched.
                        if ((exception is not SystemProxyApplyException))
                            pendingProxyRecoveryPort = mixedPort;
                        RecordOperationFailure(exception);
                        proxyRecoveryFailure = true;
                    }
                    // After the enable attempt the proxy setting is read back, and an observation
                    // of Changed also counts as a recovery failure.
                    proxyObservation = ReadProxyObservation(mixedPort);
                    proxyRecoveryFailure |= proxyObservation == SystemProxyObservation.Changed;
                }
                guardConnectionState();
                // Notices start as one combined field-warning line, skipped if empty, plus geo
                // plan warnings, deduplicated ordinally. Conditional notices and any existing
                // snapshot notice are then appended, and everything is joined with newlines.
                var diagnosticOperations = new[] { WithFieldWarnings("",
                    carrier.Warnings.Concat(profileFieldWarnings)) }
                    .Where(value => value.Length > 0)
                    .Concat(activeGeoPlan.Warnings)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();
                if (reply.AdditionalInboundIssue)
                    diagnosticOperations.Add(L.T("附加入站注入应立即重连"));
                var preferencesNotApplied = ordinaryPreference is not null && !Snapshot.Settings.TunEnabled;
                if (preferencesNotApplied || (service is AdaptiveConnectionService { UsesOrdinaryCore: true } &&
                    !InstallationLayout.UsesStandaloneTun(AppContext.BaseDirectory)))
                    diagnosticOperations.Add(L.T("全效模式启用后，离开 全效/规则 模式时需重连"));
                if (!string.IsNullOrWhiteSpace(Snapshot.Notice)) diagnosticOperations.Add(Snapshot.Notice);
                if (mixedPort != Snapshot.Settings.MixedPort)
                    diagnosticOperations.Add(L.F("端口 {0} 已占用，已切换到 {1}", Snapshot.Settings.MixedPort, mixedPort));
                // A mismatch between enabled chains and chained targets found means some chains
                // were stripped from the runtime configuration.
                if (CurrentProfile.Chains.Count(static r => r.IsEnabled) != chainedEntries.Count)
                    diagnosticOperations.Add("套娃链像策略任务故障一样使用前已剥除");
                Set(WithProxyObservation(Snapshot with
                {
                    Phase = ConnectionPhase.Connected,
                    ActiveControllerPort = reply.ActiveControllerPort,
                    ActiveMixedPort = mixedPort,
                    DnsListenerIssue = abnormal,
                    Notice = diagnosticOperations.Count > 0 ? string.Join(Environment.NewLine, diagnosticOperations) : null
                }, proxyObservation, proxyRecoveryFailure));
                // After the Connected snapshot, the connection is announced and provider intervals
                // are seeded from the source configuration at the current UTC time. The geo
                // schedule is then rebuilt and the provider cache published.
                ConnectionEstablished(ct);
                InitializeProviderIntervals(CurrentProfile, Snapshot.Settings, carrier.Configuration,
                    providerCache?.Materials ?? providerBatch, DateTimeOffset.UtcNow);
                RebuildGeoSchedule();
                await PublishProviderCacheAsync(providerCache, ct);
            }
            catch (Exception ex)
            {
                // recoveryBlocked marks an explicit, uncancelled attempt that failed for a
                // transient network reason. Such attempts skip the cancel below and may queue
                // recovery after the stopped snapshot.
                var recoveryBlocked = explicitAttempt && !ct.IsCancellationRequested &&
                    ConnectionRecoveryPolicy.IsTransientNetworkFailure(ex);
                lock (recoveryGate)
                {
                    // A recovery-driven attempt reports only if its version still matches
                    // recoveryWork and the token is live. The failure counts as retryable when
                    // transient or after the rewrite stage began. That does not apply to
                    // connection failures coded as invalid configuration, TUN access denied,
                    // missing component or unavailable resource.
                    if (recoveryTicket is { } ticket)
                    {
                        if (recoveryVersion == recoveryWork && !ct.IsCancellationRequested)
                            recovery.RecoveryAttemptFailed(ticket,
                                (ConnectionRecoveryPolicy.IsTransientNetworkFailure(ex) ||
                                 rewriteSocketsMayExist && ex is not OperationCanceledException) &&
                                ex is not ConnectionFailureException
                                {
                                    FailureCode: DiagnosticFailureCode.ConfigurationInvalid or DiagnosticFailureCode.TunAccessDenied or
                                    DiagnosticFailureCode.ComponentMissing or DiagnosticFailureCode.ResourceUnavailable
                                });
                    }
                    else if (!recoveryBlocked && !(recoveryVersion is { } owned &&
                        (owned != recoveryWork || ex is OperationCanceledException && ct.IsCancellationRequested)))
                        CancelConnectionRecovery(true, !recoveryVersion.HasValue);
                }
                // Cleanup is allowed to finish even when the connect worker has been cancelled.
                string? cleanupFailure = null;
                // A non-null result means the stop failed; the failure text depends on whether the
                // configuration had already been sent.
                var cleanup = await StopCoreWithProxyAsync(cleanupPending, CancellationToken.None);
                if (cleanup is not null)
                {
                    var committedStop = cleanupPending;
                    cleanupFailure = committedStop ? "服务回退失败" : "停止服务失败";
                }
                // Whatever the rewrite restore does, the finally drops connection ownership and
                // bumps the generation so the failed attempt no longer appears connected.
                try { await RestoreRewriteProxyAfterCoreStoppedAsync(); }
                catch (Exception) { cleanupFailure = "规则缓存单缓存回退失败"; }
                finally
                {
                    ownsConnection = false;
                    activeConfiguration = null;
                    runtimeRevision = null;
                    Interlocked.Increment(ref connectionGeneration);
                }
                // Without a sent configuration, both geo plans are disposed. After one, the local
                // plan becomes active if none is, so it outlives the finally.
                if (!cleanupPending)
                {
                    activeGeoPlan?.Dispose();
                    activeGeoPlan = null;
                    geoPlan?.Dispose();
                    geoPlan = null;
                }
                else if (activeGeoPlan is null)
                {
                    activeGeoPlan = geoPlan;
                    geoPlan = null;
                }
                // Do this before publishing the stopped snapshot.
                if (cleanupFailure is null)
                    UseSavedSubscriptionAfterStop();
                // A pending resume-clear failure is reported only when cleanup itself succeeded.
                if (resumeClearFailure is not null && cleanupFailure is null)
                    cleanupFailure = resumeClearFailure;
                // A cancelled token with clean cleanup ends Disconnected with no notice. Any other
                // case is Faulted, showing the cleanup failure ahead of the exception message.
                // NeedsStopRetry follows cleanup failure.
                var cancelledStop = ct.IsCancellationRequested && cleanupFailure is null;
                Set(Snapshot with
                {
                    Phase = cancelledStop ? ConnectionPhase.Disconnected : ConnectionPhase.Faulted,
                    NeedsStopRetry = cleanupFailure is not null,
                    ConnectionDetail = cancelledStop ? "连接已取消" : "连接失败",
                    Notice = cancelledStop ? null : cleanupFailure ?? ex.Message
                });
                // Recovery is queued only after clean cleanup with a live token, no disposal in
                // progress, recovery enabled and a connection intent; otherwise recovery is
                // cancelled.
                if (recoveryBlocked)
                    lock (recoveryGate)
                    {
                        if (cleanupFailure is null && !ct.IsCancellationRequested && !disposing &&
                            recovery.Enabled && recovery.HasConnectionIntent)
                        {
                            recoveryScope = ConnectionResumeRecord.Create(CurrentProfile,
                                Snapshot.Settings, Snapshot.Rewrite);
                            recovery.InitialNetworkFailed();
                            QueueRecovery(true);
                        }
                        else
                            CancelConnectionRecovery(true, true);
                    }
                // A cleanup failure wraps the original exception. Otherwise the rewrite script
                // cache is cleared without propagating. A cancelled attempt then throws
                // OperationCanceledException, and any other rethrows the original.
                if (cleanupFailure is not null)
                    throw new InvalidOperationException("连接失败且" + cleanupFailure, ex);
                await ClearRewriteScriptCacheAsync(propagate: false);
                if (cancelledStop)
                    throw new OperationCanceledException(ct);
                throw;
            }
        }
        finally
        {
            // These run on every exit, including the early return. geoPlan is null here once
            // ownership has moved to activeGeoPlan.
            providerCache?.Dispose();
            providerBatch?.Dispose();
            geoPlan?.Dispose();
        }
    }
}
