using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// The dispatch behind <see cref="ExecuteAsync"/>: every action that ExecuteAsync does not run
    /// itself goes to the code that does its job. Actions that the first commit sends but no code
    /// does are refused with <see cref="NotSupportedException"/> (the README lists them).
    /// </summary>
    private async Task ExecuteCoreAsync(ClientRequest request, CancellationToken ct)
    {
        switch (request.Action)
        {
            case ClientAction.Refresh:
                await RefreshAccountAsync(ct);
                return;
            case ClientAction.EnterGuest:
                await LeaveAccountAsync(true, ct);
                return;
            case ClientAction.Login:
                await LoginAccountAsync(await RequireBackendAsync(ct), request, ct);
                return;
            case ClientAction.Logout:
                await LeaveAccountAsync(false, ct);
                return;
            case ClientAction.SendEmailCode:
                await SendEmailCodeAsync(await RequireBackendAsync(ct), request, ct);
                return;
            case ClientAction.LoadAuthenticationOptions:
                await LoadAuthenticationOptionsAsync(await RequireBackendAsync(ct), ct);
                return;
            case ClientAction.ImportProfileFile:
                await ImportConfigurationAsync(request.Text ?? throw new InvalidOperationException(nameof(request.Text)), true, ct);
                return;
            case ClientAction.EditProfile:
                await EditProfileAsync(request, ct);
                return;
            case ClientAction.UpdateProfile:
                await StartProfileRefreshAsync(request.Id, false, ct);
                return;
            case ClientAction.UpdateAllProfiles:
                await StartProfileRefreshAsync(null, true, ct);
                return;
            case ClientAction.CancelProfileRefresh:
                CancelProfileRefresh(request.Id);
                return;
            case ClientAction.Connect:
                await ConnectInternalAsync(null, null, null, ct, explicitConnect: true);
                return;
            case ClientAction.SelectNode:
                await SelectNodeAsync(request, CaptureNodeSelectionScope(request), ct);
                return;
            case ClientAction.ApplySettings:
                await SaveConfigurationAsync(request, false, ct);
                return;
            case ClientAction.SetSystemProxyEnabled:
            case ClientAction.SetTunEnabled:
                await HandleApplySettingsAsync(request, ct);
                return;
            case ClientAction.RetrySystemProxy:
                await RetrySystemProxyAsync(ct);
                return;
            case ClientAction.PreferOrdinaryProxy:
                await PreferOrdinaryProxyAsync(ct);
                return;
            case ClientAction.CheckTunService:
                await RefreshTunServiceAsync(ct);
                return;
            case ClientAction.CompleteQuickStart:
                await CompleteQuickStartAsync(ct);
                return;
            case ClientAction.LoadEditableNodes:
            case ClientAction.SaveNode:
            case ClientAction.DeleteNode:
            case ClientAction.LoadProfileChains:
            case ClientAction.SaveProfileChains:
                await ExecuteConfigurationEditAsync(request, ct);
                return;
            case ClientAction.LoadAccountSection:
                await LoadAccountContentAsync(request, ct);
                return;
            case ClientAction.LoadPurchaseContext:
                await LoadPurchaseContextAsync(request.Id, ct);
                return;
            case ClientAction.LoadOrders:
                await RefreshOrdersAsync(ct);
                return;
            case ClientAction.LoadTickets:
                await RefreshTicketsAsync(ct);
                return;
            case ClientAction.VerifyCoupon:
                await VerifyPurchaseCouponAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.CreateOrder:
                await CreatePurchaseOrderAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.RefreshOrder:
                await RefreshPendingOrderAsync(await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.LoadOrderDetail:
                await LoadOrderDetailAsync(request.Id ?? string.Empty, await RequireSessionAsync(ct), ct, true);
                return;
            case ClientAction.LoadTrafficRecords:
                await RefreshTrafficAsync(request.Page, request.PageSize, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.LoadTicket:
                await RefreshTicketDetailAsync(long.Parse(request.Id ?? string.Empty), await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.ReplyTicket:
                await MutateTicketAsync(TicketMutationKind.Reply, request.Text, long.Parse(request.Id ?? string.Empty), await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.CloseTicket:
                await MutateTicketAsync(TicketMutationKind.Close, null, long.Parse(request.Id ?? string.Empty), await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.LoadCommissionState:
                await LoadCommissionStateAsync(await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.TransferCommission:
                await TransferCommissionAsync(await RequireSessionAsync(ct), ct, request.Text ?? string.Empty);
                return;
            case ClientAction.RequestWithdrawal:
                await WithdrawCommissionAsync(await RequireSessionAsync(ct), request.Text ?? string.Empty, request.SecondaryText ?? string.Empty, ct);
                return;
            case ClientAction.LoadDepositContext:
            case ClientAction.CreateDeposit:
                await PrepareDepositAsync(await RequireSessionAsync(ct), request, ct);
                return;
            case ClientAction.ExportDiagnostics:
                await RunDiagnosticsAsync(request.Text ?? string.Empty, ct);
                return;
            case ClientAction.ExportProfile:
            case ClientAction.ExportBackup:
            case ClientAction.ExportPortable:
            case ClientAction.PreviewBackup:
            case ClientAction.PreviewPortable:
            case ClientAction.ApplyPortableImport:
            case ClientAction.CancelPortableImport:
            case ClientAction.RetryPortableRecovery:
                await HandlePortableRequestAsync(request, ct);
                return;
            case ClientAction.SetFolderSyncDirectory:
            case ClientAction.SetFolderSyncOptions:
                await TryHandleFolderSyncAsync(request, ct);
                return;
            case ClientAction.SynchronizeFolder:
                await StartFolderSyncAsync(ct);
                return;
            case ClientAction.CancelFolderSync:
                CancelFolderSync();
                return;
            case ClientAction.LoadRewriteSettings:
            case ClientAction.ValidateRewriteSettings:
            case ClientAction.ApplyRewriteSettings:
            case ClientAction.InstallRewriteCertificate:
            case ClientAction.RemoveRewriteCertificate:
            case ClientAction.ExportRewriteCertificate:
                await HandleRewriteRequestAsync(request, ct);
                return;
            case ClientAction.ClearRewriteScriptCache:
            case ClientAction.CancelRewriteScriptCacheClear:
                await ClearRewriteScriptCacheAsync(request, ct);
                return;
            case ClientAction.CancelLatency:
                await StopOfflineLatencyCommandAsync();
                return;
            case ClientAction.LoadNodeInventory:
                await ExecuteNodeInventoryAsync(request, ct);
                return;
            case ClientAction.RefreshNodeProviders:
                await ExecuteNodeSourceRefreshAsync(request, ct);
                return;
            case ClientAction.StartNodeDetection:
                await ExecuteNodeDetectionAsync(request, ct);
                return;
            case ClientAction.CancelNodeDetection:
                await CancelNodeDetectionAsync(request.NodeDetectionRunId);
                return;
            case ClientAction.SaveNodeDetectionOptions:
                await SaveNodeDetectionOptionsAsync(request, ct);
                return;
            case ClientAction.LoadGeoResources:
            case ClientAction.ImportGeoResource:
            case ClientAction.UseDefaultGeoResource:
            case ClientAction.ResetGeoResources:
            case ClientAction.UpdateGeoResources:
                await UpdateGeoResourcesCoreAsync(request, ct);
                return;
            case ClientAction.LoadScriptNotifications:
            case ClientAction.TestScriptNotification:
            case ClientAction.DeleteScriptNotification:
            case ClientAction.ClearScriptNotifications:
            case ClientAction.PerformScriptNotificationAction:
            case ClientAction.CancelScriptNotificationMedia:
            case ClientAction.OpenScriptNotificationSettings:
                await RunNotificationAction(request, ct);
                return;
            case ClientAction.CheckForUpdates:
            case ClientAction.DownloadUpdate:
            case ClientAction.InstallUpdate:
                await RunUpdateActionAsync(request, ct);
                return;
            case ClientAction.InspectProxyRecovery:
                await RunProxyRecoveryAsync(null, false, ct);
                return;
            case ClientAction.EndProxyRecovery:
                await RunProxyRecoveryAsync(request.Secret ?? request.Id, false, ct);
                return;
            default:
                // Sent by the first commit, but no code does the job (README: client actions).
                throw new NotSupportedException(request.Action.ToString());
        }
    }

    /// <summary>
    /// Writes one event to the diagnostics journal. A connection failure gives its failure code
    /// and native code; any other error is recorded as Unknown.
    /// </summary>
    private DiagnosticEvent RecordDiagnostic(DiagnosticEventKind kind, Exception? error = null)
    {
        var entry = error switch
        {
            null => new DiagnosticEvent(DateTimeOffset.UtcNow, kind),
            ConnectionFailureException failure => new DiagnosticEvent(DateTimeOffset.UtcNow, kind, DiagnosticCategory.None, failure.FailureCode, failure.NativeCode),
            _ => new DiagnosticEvent(DateTimeOffset.UtcNow, kind, DiagnosticCategory.None, DiagnosticFailureCode.Unknown)
        };
        diagnostics.Record(entry);
        return entry;
    }

    private DiagnosticEvent RecordOperationFailure(Exception error) =>
        RecordDiagnostic(DiagnosticEventKind.OperationFailure, error);

    /// <summary>The source text of a message, in the UI language.</summary>
    private static string Tr(string key) => Dordator.Client.Localization.L.T(key);

    /// <summary>A message written in both languages: the Chinese text under a Chinese UI, else the English.</summary>
    private static string Tr(string chinese, string english) =>
        Dordator.Client.Localization.L.CurrentLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? chinese : english;

    /// <summary>Messages of the geo resource actions, and the configuration key they read.</summary>
    private static class Text
    {
        /// <summary>The core's switch that takes the geo data (.dat) files instead of the databases.</summary>
        internal const string UseManualGeo = "geodata-mode";
        internal const string ConnectionChanged = "The connection changed while the geo resources were prepared.";
        internal const string GeoCanceled = "The geo resource update was cancelled.";
        internal const string GeoChanged = "The geo resources changed. Refresh and try again.";
        internal const string GeoCurrent = "The geo resources are up to date.";
        internal const string GeoNeedsRestart = "The geo resources were updated; they take effect on the next connection.";
        internal const string GeoUpdated = "The geo resources were updated.";
        internal const string NoAppData = "Geo resources cannot be managed now.";
        internal const string NoGeoSource = "No geo resource source is configured.";
        internal const string NothingToImport = "There is nothing to import.";
        internal const string UpdatingCatalog = "Updating the geo resource catalog…";
        internal const string UpdatingGeo = "Updating the geo resources…";
    }

    /// <summary>
    /// Runs one step of shutdown whose failure must not stop the steps after it: the failure is
    /// recorded in the diagnostics journal instead of thrown.
    /// </summary>
    private async Task CompleteAuxiliaryShutdownAsync(Func<Task> step)
    {
        try { await step().ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception error) { RecordOperationFailure(error); }
    }

    /// <summary>Writes the journal out before exit, waiting one second at most.</summary>
    private async Task FlushDiagnosticsForExitAsync()
    {
        try { await diagnostics.FlushAsync().WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Keeps the service's lease on this client while the exit disconnect runs: the connection
    /// monitor has stopped, and the service ends a connection whose client sends no heartbeat for
    /// 30 seconds.
    /// </summary>
    private async Task KeepLeaseDuringExitAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await service.SendAsync(new ServiceRequest(ServiceAction.Heartbeat), ct).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(10), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A missed heartbeat is tried again; the lease ends only when the exit is done.
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    /// <summary>Reloads the running core's node groups into the snapshot.</summary>
    private Task RefreshCoreAsync(CancellationToken ct) => RefreshNodesAsync(ct);
}
