using Dordator.Client.UI;
using Dordator.Client.Backend;
using System.Text.Json;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// The dispatch behind <see cref="ExecuteAsync"/>: every action that ExecuteAsync does not run
    /// itself goes to the code that does its job. Actions that are sent but that no code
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
                // The window's sign-in (e-mail in Text, password in Secret, remembering in Flag).
                await SignInAsync(await RequireBackendAsync(ct), request, ct);
                return;
            case ClientAction.Logout:
                await LeaveAccountAsync(false, ct);
                return;
            case ClientAction.SendEmailCode:
                await SendEmailCodeAsync(request, await RequireBackendAsync(ct), ct);
                return;
            case ClientAction.LoadAuthenticationOptions:
                await LoadAuthenticationOptionsAsync(await RequireBackendAsync(ct), ct);
                return;
            case ClientAction.ImportProfileText:
                await SaveCoreAsync(null, request.Text ?? throw new InvalidOperationException(nameof(request.Text)), null, null,
                    request.SecondaryText, null, null, request.ImportRequestId, null, ct);
                return;
            case ClientAction.ImportProfileUrl:
            {
                var address = request.Text ?? throw new InvalidOperationException(nameof(request.Text));
                var downloaded = await FetchOrdinarySubscriptionAsync(new Uri(address.Trim()), request.SubscriptionDownload ?? new(), ct);
                await SaveCoreAsync(address.Trim(), downloaded, null, null, request.SecondaryText, request.SubscriptionDownload,
                    null, request.ImportRequestId, null, ct);
                return;
            }
            case ClientAction.DeleteProfile:
                await DeleteProfileAsync(request, ct);
                return;
            case ClientAction.Disconnect:
                await DisconnectAsync(ct, manual: true);
                return;
            case ClientAction.LoadDiagnostics:
                await diagnostics.FlushAsync();
                Set(Snapshot, false);
                return;
            case ClientAction.ClearDiagnostics:
                await ClearCoreLogsAsync(ct);
                return;
            case ClientAction.LoadInvitationRecords:
                await LoadInvitationsAsync(await RequireSessionAsync(ct), request.PageSize, request.Page, ct);
                return;
            case ClientAction.InstallTunService:
                if (service is not AdaptiveConnectionService installer)
                    throw new NotSupportedException(request.Action.ToString());
                await EnsureTunServiceWithDispatchAsync(installer, ct);
                return;
            case ClientAction.CloseConnection:
            case ClientAction.CloseAllConnections:
                await CloseConnectionsAsync(request, ct);
                return;
            case ClientAction.RefreshBusinessState:
            {
                var session = await RequireSessionAsync(ct);
                await RefreshBusinessStateAsync(request, session, ct);
                return;
            }
            case ClientAction.ImportProfileFile:
            {
                var draft = await ImportConfigurationAsync(request.Text ?? throw new InvalidOperationException(nameof(request.Text)), true, ct)
                    ?? throw new InvalidDataException(nameof(ClientAction.ImportProfileFile));
                await SaveCoreAsync(null, draft.Configuration.ToJsonString(), draft.Summary, ProfilePreparation.ImportWarnings(draft),
                    request.SecondaryText, null, draft.FileSources, request.ImportRequestId, null, ct);
                return;
            }
            case ClientAction.EditProfile:
                await EditProfileAsync(request, ct);
                return;
            case ClientAction.UpdateProfile:
                await StartProfileRefreshAsync(request.Id, false, ct);
                return;
            case ClientAction.UpdateAllProfiles:
                await StartProfileRefreshAsync(null, true, ct);
                return;
            case ClientAction.Connect:
                // The window's "ordinary proxy once" start (.10).
                if (request.OrdinaryProxyOnce) { await ConnectOrdinaryOnceAsync(ct); return; }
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
            case ClientAction.EditNode:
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
                // The window's paging and filter (page in Page, size in PageSize, filter in Text).
                await LoadOrdersAsync(request.Text, request.PageSize, request.Page, ct, false);
                return;
            case ClientAction.LoadTickets:
                await RefreshTicketsAsync(request.Page, request.PageSize, false, ct);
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
                // .35 LoadCommissionsAsync loads what the commission window reads (balance,
                // withdrawal options, the last mutation's refresh).
                await LoadCommissionsAsync(await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.TransferCommission:
                await TransferCommissionAsync(await RequireSessionAsync(ct), ct, request.Text ?? string.Empty);
                return;
            case ClientAction.RequestWithdrawal:
                await WithdrawCommissionAsync(await RequireSessionAsync(ct), request.Text ?? string.Empty, request.SecondaryText ?? string.Empty, ct);
                return;
            case ClientAction.LoadDepositContext:
                await PrepareDepositAsync(await RequireSessionAsync(ct), request, ct);
                return;
            case ClientAction.CreateDeposit:
                await CreateDepositAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.Register:
                await RegisterAccountAsync(await RequireBackendAsync(ct), request, ct);
                return;
            case ClientAction.ResetPassword:
                await ResetPasswordAsync(await RequireBackendAsync(ct), request, ct);
                return;
            case ClientAction.ChangePassword:
                await ChangePasswordAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.CreateInvite:
                await CreateInviteAsync(await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.CheckIn:
                await CheckInAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.RenewPeriod:
                await RenewPeriodAsync(request, ct);
                return;
            case ClientAction.CreateTicket:
                await CreateTicketAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.UploadTicketImage:
                await UploadTicketImageAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.RedeemGiftCard:
                await RedeemGiftCardAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.CancelOrder:
                await CancelOrderAsync(request, await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.LoadPaymentMethods:
                await LoadPaymentMethodsAsync(await RequireSessionAsync(ct), ct);
                return;
            case ClientAction.CheckoutOrder:
                await CheckoutOrderAsync(request, await RequireSessionAsync(ct), ct);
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
                // Sent, but no code does the job (README: client actions).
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
        internal const string GeoAssetConflict = "A geo resource the configuration needs conflicts with a local selection of another kind.";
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

    /// <summary>
    /// The inventory's nodes that a full latency run measures: all of them, or the members of one
    /// group when the request names it.
    /// </summary>
    private IReadOnlyList<NodeInventoryTarget> PhysicalLatencyTargets(string? group)
    {
        if (group is null) return Snapshot.NodeInventoryTargets;
        if (Snapshot.NodeGrouping?.Groups.Any(g => g.Name == group) != true)
            throw new InvalidOperationException(Tr("LatencyGroupChanged"));
        var members = GlobalNodePicker.Rows(Snapshot)
            .Where(n => n.Group == group)
            .Select(n => n.TargetId)
            .ToHashSet(StringComparer.Ordinal);
        return [.. Snapshot.NodeInventoryTargets.Where(t => members.Contains(t.Id))];
    }

    /// <summary>The account sections that LoadAccountSection names (ClientController.SignOutAndAccountContent.cs).</summary>
    private static class Sections
    {
        internal static string Plans => baa.dli.aSR();
        internal static string Orders => baa.dli.aQR();
        internal static string Tickets => baa.dli.Hc();
        internal static string Invitations => baa.dli.aSr();
    }

    /// <summary>
    /// A check to run before each commit step of a save: it throws once the caller cancelled, the
    /// controller began disposing, or the account changed since the capture.
    /// </summary>
    private Action CaptureFieldAuditCommitGuard(CancellationToken ct)
    {
        var intent = Volatile.Read(ref authenticationIntent);
        var identity = Snapshot.AutomationAccountIdentity;
        return () =>
        {
            ct.ThrowIfCancellationRequested();
            if (disposing || intent != Volatile.Read(ref authenticationIntent)
                || identity != Snapshot.AutomationAccountIdentity)
                throw new OperationCanceledException(Tr("AccountChangedBeforeCommit"), ct);
        };
    }

    /// <summary>
    /// The rewrite engine stopped by itself: the exit is recorded and, while this client owns a
    /// connection, recovery is queued so the connection is rebuilt with the engine in place.
    /// </summary>
    private void RewriteExited()
    {
        RecordDiagnostic(DiagnosticEventKind.RewriteExit);
        if (ownsConnection && !disposing) QueueRecovery(true);
    }

    /// <summary>
    /// Where the rewrite engine's script notifications go: the notification queue, for as long as
    /// the connection they were started with is current.
    /// </summary>
    private Action<ScriptNotificationEvent> CaptureRewriteNotificationSink()
    {
        var generation = Interlocked.Read(ref connectionGeneration);
        return value => QueueScriptNotification(value, () => generation == Interlocked.Read(ref connectionGeneration));
    }

    /// <summary>Throws unless the session is still the account's current one and the authentication scope still holds.</summary>
    private void CheckSessionAndAuthentication(PanelSession session, AuthenticationScope authentication, CancellationToken ct)
    {
        CheckAuthentication(authentication, ct);
        if (!ReferenceEquals(accountSession, session))
            throw new OperationCanceledException(baa.dli.avH(), ct);
    }

    /// <summary>The field audit of a profile's configuration, as the callers name it (see PrepareFieldAuditedConfigurationAsync).</summary>
    private Task<string[]> AuditProfileFieldsAsync(StoredProfile profile, ClientSettings settings, CancellationToken ct, string? preparedConfiguration) =>
        PrepareFieldAuditedConfigurationAsync(profile, settings, preparedConfiguration, ct);

    /// <summary>Cancels the latency run in progress and stops its offline session, as the CancelLatency action does.</summary>
    private Task CancelLatencyAsync() => StopOfflineLatencyCommandAsync();

    /// <summary>
    /// Measures one node of a full latency run through the core; the core keeps the delay in the
    /// node's history, which the node refresh after the run reads.
    /// </summary>
    private async ValueTask RunFullTargetLatencyAsync(string profileId, LatencyState state, long generation,
        NodeInventoryTarget target, string? testUrl, CancellationToken ct)
    {
        if (!IsCurrentLatency(profileId, state, generation, ct)) return;
        await MeasureTargetAsync(target, state.Policy, testUrl ?? state.TestUrl(null), null, ct);
    }

    /// <summary>
    /// Stops the core through the service, restoring the system proxy first when asked; the
    /// failure is returned rather than thrown so the caller's cleanup goes on.
    /// </summary>
    private async Task<Exception?> StopCoreWithProxyAsync(bool restoreProxy, CancellationToken ct)
    {
        if (restoreProxy) return await AbortHijackForStopAsync(true, ct);
        try
        {
            var stop = await service.SendAsync(new ServiceRequest(ServiceAction.Stop), ct);
            if (!stop.Success) throw new InvalidOperationException(stop.Error ?? stop.State);
            cleanupPending = false;
            return null;
        }
        catch (Exception error) { return error; }
    }

    /// <summary>Everything the controller owns is released by its full shutdown.</summary>
    private Task DisposeOwnedResourcesAsync() => DisposeAsync();

    /// <summary>Keeps the service's probe of an offline latency session alive between measurements.</summary>
    private async Task HeartbeatOfflineLatencyAsync(OfflineLatencySession session, CancellationToken ct)
    {
        if (!session.StartConfirmed || session.StopFailed) return;
        try { await service.SendAsync(new ServiceRequest(ServiceAction.ProbeKeepAlive, ProbeId: session.Id), ct); }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A lost heartbeat lets the service end the probe; the next measurement then fails
            // and the session is stopped.
        }
    }

    /// <summary>
    /// Schedules the automatic geo resource update for the connection just made, by the profile's
    /// geo policy; no schedule while disconnected or with the update off.
    /// </summary>
    private void RebuildGeoSchedule()
    {
        // While disconnected (a geo change with no profile selected too) there is nothing to schedule.
        if (!ownsConnection)
        {
            geoSchedule = null;
            return;
        }
        var profile = CurrentProfile;
        var settings = Snapshot.Settings;
        (bool Enabled, TimeSpan Interval) policy;
        try { policy = GeoResourceSources.Policy(ProfilePreparation.PrepareSource(profile, settings).Configuration, settings); }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or JsonException)
        {
            geoSchedule = null;
            return;
        }
        if (!policy.Enabled)
        {
            geoSchedule = null;
            return;
        }
        var now = DateTimeOffset.UtcNow;
        geoSchedule = new GeoSchedule(profile, settings, Snapshot.AutomationAccountIdentity, CurrentAccountScope,
            backend!, accountSession!, Volatile.Read(ref authenticationIntent), Interlocked.Read(ref connectionGeneration),
            policy.Interval, now + policy.Interval, now, Snapshot.IsAuthenticated, Snapshot.IsGuest, Snapshot.Email);
    }

    /// <summary>An attempt the user asked for (not a recovery) records the intent to be connected.</summary>
    private void BeforeConnectionAttempt(bool recoveryAttempt)
    {
        if (recoveryAttempt) return;
        lock (recoveryGate) recovery.ConnectionRequested();
    }

    /// <summary>
    /// The work of a latency or inventory request made while this client owns no connection:
    /// the profile's node inventory is built offline (from its downloaded node sources when the
    /// request refreshes them); for a latency request the service then starts a probe core on the
    /// profile, measures the nodes through it and stops it.
    /// </summary>
    private async Task RunOfflineLatencyAsync(OfflineLatencySession session, ClientRequest request, CancellationTokenSource cancellation)
    {
        // The caller holds the operation gate while it starts the run; the work begins after it
        // releases the gate.
        await Task.Yield();
        var ct = cancellation.Token;
        var scope = session.Scope;
        Exception? failure = null;
        try
        {
            var metadata = session.RefreshSources
                ? await CaptureDownloadedSourceMetadataAsync(scope.Profile, scope.Settings, ct)
                : OfflineNodeInventory.Build(scope.Profile, scope.Settings, new Dictionary<string, string>(nodeSelections ?? [], StringComparer.Ordinal)).Metadata;
            await operation.WaitAsync(ct);
            try
            {
                CheckLatencyScope(scope, null, ct);
                inventoryProfile = scope.Profile;
                inventorySettings = scope.Settings;
                inventoryMetadata = metadata;
                nodeInventoryCache = new Dictionary<string, OfflineNodeInventory.Metadata>(nodeInventoryCache, StringComparer.Ordinal)
                {
                    [InventoryCacheKey(scope.Profile, scope.Identity)] = metadata
                };
                Set(Snapshot, false);
            }
            finally { operation.Release(); }
            if (session.InventoryOnly) return;

            var targets = request.Action == ClientAction.TestQuickPanel ? QuickPanelTargets(request) : PhysicalLatencyTargets(request.Group);
            var configuration = await PrepareRuntimeAsync(scope.Profile, scope.Settings, ct);
            session.StartAttempted = true;
            var started = await service.SendAsync(new ServiceRequest(ServiceAction.StartProbe, configuration, ProbeId: session.Id), ct);
            if (!started.Success) throw new InvalidOperationException(started.Error ?? started.State);
            session.StartConfirmed = true;
            var state = LatencyFor(scope.Profile);
            var testUrl = state.TestUrl(request.LatencyUrlGroup ?? request.Group);
            foreach (var target in targets)
            {
                var delay = await MeasureTargetAsync(target, state.Policy, testUrl, session.Id, ct);
                await operation.WaitAsync(ct);
                try
                {
                    CheckLatencyScope(scope, null, ct);
                    state.Readings[(target.Id, testUrl)] = (delay, DateTimeOffset.UtcNow, false);
                    testingNodes.Remove(target.Id);
                    Set(Snapshot, false);
                }
                finally { operation.Release(); }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception error) { failure = error; }
        finally
        {
            await operation.WaitAsync(CancellationToken.None);
            try
            {
                if (failure is not null && session.InventoryOnly)
                {
                    inventoryFailureScope = scope;
                    inventoryLoadError = failure.Message;
                }
                if (ReferenceEquals(offlineLatency, session))
                {
                    try { await StopOfflineLatencyAsync(session); }
                    catch (Exception stopFailure) { failure ??= stopFailure; }
                }
                if (ReferenceEquals(testCancellation, cancellation))
                {
                    testing = false;
                    testCancellation = null;
                    testingNodes.Clear();
                }
                Set(Snapshot with { IsRefreshingNodeSources = false }, false);
            }
            finally
            {
                operation.Release();
                cancellation.Dispose();
            }
        }
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>
    /// Throws when the connection, profile or account that a read from the running core was
    /// started under has changed, so a late reply never overwrites newer state.
    /// </summary>
    private void EnsureProductCurrent(long generation, string profileId, string identity)
    {
        if (generation != Interlocked.Read(ref connectionGeneration)
            || !string.Equals(profileId, Snapshot.ProfileId, StringComparison.Ordinal)
            || !string.Equals(identity, Snapshot.AutomationAccountIdentity, StringComparison.Ordinal))
            throw new OperationCanceledException(Tr("ConnectionChangedWhileProcessing"));
    }

    private void EnsureStillCurrent(long generation, string profileId, string identity, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        EnsureProductCurrent(generation, profileId, identity);
    }

    /// <summary>The first of the values that holds non-empty text, else empty.</summary>
    private static string FirstText(params System.Text.Json.Nodes.JsonNode?[] values) =>
        values.Select(value => value?.ToString()).FirstOrDefault(text => !string.IsNullOrEmpty(text)) ?? string.Empty;

    /// <summary>Messages of the default geo resource checks, by their source keys.</summary>
    private static class SR
    {
        internal static string Fmt(string key, params object?[] arguments) => Dordator.Client.Localization.L.F(key, arguments);
    }

    /// <summary>
    /// Throws when a geo operation was overtaken: cancelled, a newer geo intent, or another
    /// backend, session or account scope than the one it started under.
    /// </summary>
    private void ThrowIfGeoOperationInterrupted(long intent, object? operationBackend, object? operationSession,
        string operationScope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (intent != Interlocked.Read(in geoIntent) || !ReferenceEquals(operationBackend, backend)
            || !ReferenceEquals(operationSession, accountSession)
            || !string.Equals(operationScope, CurrentAccountScope, StringComparison.Ordinal))
            throw new OperationCanceledException(Text.GeoChanged, ct);
    }

    /// <summary>
    /// Deletes the profile the request names (ProfileForDeletion refuses a managed, changed or
    /// live one), saves the remaining profiles, drops its node selections (saved again with the
    /// preferences), cached inventory and latency, and moves the selection off a deleted selected
    /// profile.
    /// </summary>
    private async Task DeleteProfileAsync(ClientRequest request, CancellationToken ct)
    {
        var target = ProfileForDeletion(request);
        var remaining = profiles.Where(p => p.Id != target.Id).ToList();
        await LoadNodeSelectionsAsync(false, ct);
        await repository.SaveAsync(remaining, ct);
        profiles = remaining;
        RemoveProfileNodeSelections(target);
        InvalidateLatency(target.Id);
        if (Snapshot.ProfileId == target.Id)
            Set(Snapshot with { ProfileId = remaining.FirstOrDefault()?.Id ?? string.Empty }, false);
        await SavePreferencesAsync(ct);
        UpdateProfiles();
    }

    /// <summary>
    /// Closes connections of the running core: the one the request names, the listed ones, or
    /// all of them when a close-all names none; the list is read again afterwards.
    /// </summary>
    private async Task CloseConnectionsAsync(ClientRequest request, CancellationToken ct)
    {
        if (!ownsConnection || Snapshot.Phase != ConnectionPhase.Connected)
            throw new InvalidOperationException(Tr("ExecuteRequiresConnection"));
        IReadOnlyList<string>? ids = request.Action == ClientAction.CloseConnection
            ? [request.Id ?? throw new InvalidOperationException(nameof(request.Id))]
            : request.ConnectionIds;
        var paths = ids is null
            ? ["/connections"]
            : ids.Select(id => "/connections/" + Uri.EscapeDataString(id)).ToArray();
        foreach (var path in paths)
        {
            var reply = await service.SendAsync(new ServiceRequest(ServiceAction.CoreDelete, Path: path), ct);
            if (!reply.Success) throw new InvalidOperationException(reply.Error ?? reply.State);
        }
        await RefreshConnectionsAsync(ct);
    }

    /// <summary>A login node sync stays current while it is not cancelled and the same backend and sign-in are in place.</summary>
    private bool IsLoginNodeSyncCurrent(ManagedClient client, long intent, CancellationToken ct) =>
        !ct.IsCancellationRequested && !disposing && ReferenceEquals(backend, client)
        && intent == Volatile.Read(ref authenticationIntent) && Snapshot.IsAuthenticated && !Snapshot.IsGuest;

    /// <summary>The commit check of saved node detection options: the same profile and sign-in as when the save began.</summary>
    private void CheckNodeDetectionCommit(ClientRequest request, long intent, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (intent != Volatile.Read(ref authenticationIntent))
            throw new OperationCanceledException(Tr("AccountChangedBeforeCommit"), ct);
        CheckNodeDetectionRequest(request, false);
    }

    /// <summary>A version text as the diagnostics export carries it: no control characters, at most 128 characters.</summary>
    private static string? SafeBuildIdentity(string? value) =>
        value is null ? null : new string([.. value.Where(c => !char.IsControl(c)).Take(128)]);

    private const string SlowModeRequiresStopMessage = "Disconnect before starting the slow mode.";
}
