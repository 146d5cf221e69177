using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// A scope is current while account, profile id and that profile's revision are unchanged; a
    /// missing profile compares as an empty revision.
    /// </summary>
    private bool SettingsProfileScopeCurrent(ClientSnapshot scope) =>
        State.AutomationAccountIdentity == scope.AutomationAccountIdentity
        && State.ProfileId == scope.ProfileId
        && (State.Profiles.FirstOrDefault(item => item.Id == State.ProfileId)?.Revision ?? string.Empty)
            == (scope.Profiles.FirstOrDefault(item => item.Id == scope.ProfileId)?.Revision ?? string.Empty);

    private bool GeoSourceScopeCurrent(ClientSnapshot scope, ClientSettings? saved = null)
        => SettingsProfileScopeCurrent(scope)
            && (State.Settings == scope.Settings
                || (saved is not null && State.Settings == saved));

    private static bool SameGeoSettings(ClientSettings left, ClientSettings right)
        => left.GeoUrls == right.GeoUrls
            && left.GeoAutoUpdate == right.GeoAutoUpdate
            && left.GeoUpdateInterval == right.GeoUpdateInterval;
    internal async Task<ProfileImportResult> ImportProfileAsync(ClientRequest request, CancellationToken ct)
    {
        ProfileImportResult result = await controller.ImportProfileAsync(request, ct);
        if (disposed)
        {
            return result;
        }
        await dispatcher.InvokeAsync(() =>
        {
            if (disposed)
            {
                return;
            }
            localizedMessage = null;
            ShowProfileUpdateMessage("ProfileImportSummary",
                result.DisplayName,
                result.TotalNodes,
                result.ImportedNodes,
                result.ReplacedNodes,
                result.PreservedNodes);
        });
        return result;
    }
    public async Task<bool> RunAsync(ClientRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request.Action == ClientAction.PrepareConnection)
        {
            return await PrepareRequestedConnectionAsync(request, cancellationToken);
        }
        // While a latency test or inventory load runs, Disconnect first cancels it; if that fails
        // and work is still active, the disconnect is refused. After a successful cancel the
        // request falls through to the generic run below.
        if (request.Action == ClientAction.Disconnect && latencyScope is not null)
        {
            bool canceled = await CancelLatencyAsync();
            if (!canceled && (IsTesting || IsLoadingNodeInventory))
            {
                return false;
            }
        }
        else if (request.Action == ClientAction.Disconnect)
        {
            return await RunDisconnectAsync(request, cancellationToken);
        }
        if (request.Action == ClientAction.Test)
        {
            return await RunLatencyAsync(request, cancellationToken);
        }
        // Quick panel tests go only through RunQuickPanelLatencyAsync; arriving here they are
        // rejected.
        if (request.Action == ClientAction.TestQuickPanel)
        {
            return false;
        }
        if (request.Action == ClientAction.RefreshProfile)
        {
            return await RunProfileRefreshAsync(request, cancellationToken);
        }
        if (request.Action is ClientAction.CollectGeo or ClientAction.DownloadGeo)
        {
            return await RunNodeSourceRefreshAsync(request, cancellationToken);
        }
        var snapshot = await controller.RunAsync(request, cancellationToken);
        if (!disposed)
        {
            await dispatcher.InvokeAsync(() => controller.ApplySnapshot(snapshot), DispatcherPriority.Send, cancellationToken);
        }
        return true;
    }

    internal void CancelConnectionPreparation() => connectionPreparation?.Cancel();

    private async Task<bool> PrepareRequestedConnectionAsync(ClientRequest request,
        CancellationToken caller)
    {
        CancellationTokenSource run;
        // Swaps connectionPreparation under the lifetime lock so a concurrent cancel or dispose
        // never sees a disposed source. The new source is linked to the caller and to the view
        // model lifetime.
        lock (lifetime)
        {
            connectionPreparation?.Dispose();
            connectionPreparation = run = CancellationTokenSource.CreateLinkedTokenSource(
                caller, lifetime.Token);
        }
        ClientSnapshot prepared;
        try
        {
            prepared = await controller.PrepareConnectionIntentAsync(
                request, run.Token);
        }
        finally
        {
            // Clears the field only if no later operation replaced it, so a newer run's source is
            // kept.
            lock (lifetime)
                if (ReferenceEquals(connectionPreparation, run))
                    connectionPreparation = null;
        }
        // A disposed view model skips applying the snapshot; the result is reported as not
        // applied.
        if (disposed) return false;
        await dispatcher.InvokeAsync(() =>
            controller.ApplySnapshot(prepared), DispatcherPriority.Send, caller);
        return true;
    }

    private async Task<bool> RunDisconnectAsync(ClientRequest request,
        CancellationToken caller)
    {
        CancellationTokenSource run;
        lock (lifetime)
        {
            // Disconnect cancels any pending preparation before taking its place, and stops a main
            // page latency test.
            connectionPreparation?.Cancel();
            connectionPreparation?.Dispose();
            connectionPreparation = run = CancellationTokenSource.CreateLinkedTokenSource(
                caller, lifetime.Token);
            if (latencyScope is not null)
                mainLatencyCancellation?.Cancel();
        }
        ClientSnapshot snapshot;
        try
        {
            snapshot = await controller.RunAsync(request, run.Token);
        }
        finally
        {
            lock (lifetime)
                if (ReferenceEquals(connectionPreparation, run))
                    connectionPreparation = null;
        }
        if (!disposed)
            await dispatcher.InvokeAsync(() =>
                controller.ApplySnapshot(snapshot), DispatcherPriority.Send, caller);
        return true;
    }

    private async Task<bool> RunLatencyAsync(ClientRequest request,
        CancellationToken caller, bool mainPage = true)
    {
        (string Account, string Profile, string Mode) scope = request.AutomationAccountIdentity is { } account
            ? (account, request.ProfileId ?? string.Empty, request.Mode)
            : (State.AutomationAccountIdentity, State.ProfileId, State.Settings.Mode);
        SingleConnectionSession session = ((IClientRunController)controller).Session;
        SingleConnectionOperation? testOperation = null;
        SingleConnectionTarget? target = null;
        bool disconnectWhenFinished = false;
        // Only the main page test claims the single connection session; a busy session shows its
        // localized reason and the test does not start.
        if (mainPage)
        {
            (testOperation, target, disconnectWhenFinished, bool testCanceled, string? busyMessage) =
                await session.TryEnterTest(scope, null, request.TestNodeName);
            if (testCanceled)
            {
                return false;
            }
            if (busyMessage is not null)
            {
                await dispatcher.InvokeAsync(() => ShowMessage(
                    ((IClientRunController)controller).Localize(busyMessage)), DispatcherPriority.Send);
                return false;
            }
        }
        CancellationTokenSource run;
        lock (lifetime)
        {
            // A main page test replaces the connection preparation and runs under it, so
            // disconnect or a later preparation cancels the test. Quick panel tests link only to
            // the caller.
            if (mainPage)
            {
                connectionPreparation?.Cancel();
                connectionPreparation?.Dispose();
                connectionPreparation = CancellationTokenSource.CreateLinkedTokenSource(
                    caller, lifetime.Token);
            }
            run = CancellationTokenSource.CreateLinkedTokenSource(
                mainPage ? connectionPreparation.Token : caller, lifetime.Token);
            latencyCancellation = run;
            if (mainPage)
                mainLatencyCancellation = run;
            // A new test starts with no cancel pending; latencyScope marks the test as active.
            latencyCancelling = false;
            latencyScope = scope;
        }
        try
        {
            await dispatcher.InvokeAsync(() =>
            {
                inventoryCancellation = null;
                inventoryScope = null;
                if (mainPage)
                    localizedMessage = new((InboundActivation.LatencyTestStartedKey, null));
                else
                    ShowLocalizedMessage(InboundActivation.LatencyTestStartedKey);
                RefreshBindings();
            });
            ClientSnapshot snapshot;
            try
            {
                snapshot = testOperation is null
                    ? await controller.RunLatencyAsync(request with
                    {
                        AutomationAccountIdentity = scope.Account,
                        ProfileId = scope.Profile,
                        Mode = scope.Mode
                    }, run.Token)
                    : await session.RunTestAsync(testOperation, target, (_, _) =>
                        controller.RunLatencyAsync(request with
                        {
                            AutomationAccountIdentity = scope.Account,
                            ProfileId = scope.Profile,
                            Mode = scope.Mode
                        }, run.Token), run.Token);
            }
            finally
            {
                // Always releases the session, even on failure or cancellation, optionally
                // disconnecting if the session was connected only for the test.
                session.ExitTest(testOperation, disconnectWhenFinished);
            }
            if (disposed) return true;
            // Testing state and any message or error carried by the snapshot are cleared so the
            // finished notice is shown.
            var shown = snapshot with
            {
                IsTesting = false,
                Error = null,
                Message = null
            };
            await dispatcher.InvokeAsync(() =>
            {
                localizedMessage = (InboundActivation.LatencyTestFinishedKey, null);
                controller.ApplySnapshot(shown);
            }, DispatcherPriority.Send);
            return true;
        }
        catch when (run.IsCancellationRequested && !disposed)
        {
            if (mainPage)
            {
                var inactive = State with
                {
                    IsTesting = false,
                    Error = null,
                    Message = null
                };
                await dispatcher.InvokeAsync(() =>
                {
                    localizedMessage = (InboundActivation.LatencyTestCancelledKey, null);
                    controller.ApplySnapshot(inactive);
                }, DispatcherPriority.Send);
            }
            return true;
        }
        finally
        {
            lock (lifetime)
            {
                if (mainPage && ReferenceEquals(mainLatencyCancellation, run))
                    mainLatencyCancellation = null;
            }
            if (!disposed)
            {
                await dispatcher.InvokeAsync(() =>
                {
                    // Clears the scope only if no newer test replaced latencyCancellation.
                    if (ReferenceEquals(latencyCancellation, run))
                    {
                        latencyCancellation = null;
                        latencyScope = null;
                    }
                    inventoryCancellation = null;
                    inventoryScope = null;
                    RefreshBindings();
                    CommandManager.InvalidateRequerySuggested();
                }, DispatcherPriority.Send);
            }
        }
    }

    internal Task<bool> RunQuickPanelLatencyAsync(ClientRequest request,
        CancellationToken ownerToken) =>
        request.Action == ClientAction.TestQuickPanel
            ? RunLatencyAsync(request, ownerToken, mainPage: false)
            : Task.FromResult(false);

    internal void CancelMainLatency() => mainLatencyCancellation?.Cancel();

    internal Task<bool> RunNodeInventoryAsync(ClientRequest request,
        CancellationToken ownerToken)
    {
        // No test node name marks a user started load. Automatic loads are skipped silently
        // (reported as success) while the user looks at another account or the client is busy or
        // remotely managed.
        bool manual = request.TestNodeName == null;
        bool visibleAccount = request.AutomationAccountIdentity is null
            || string.Equals(request.AutomationAccountIdentity,
                State.AutomationAccountIdentity, StringComparison.Ordinal);
        if (!manual && (!visibleAccount || State.IsTesting
            || State.IsChangingConnection || State.IsBusy
            || State.RemoteManaged))
            return Task.FromResult(true);
        if (manual && State.IsTesting)
        {
            ShowLocalizedMessage(InboundActivation.NodeInventoryBusyKey);
            return Task.FromResult(false);
        }
        (string Account, string Profile, string Mode) scope = request.AutomationAccountIdentity is { } account
            ? (account, request.ProfileId ?? string.Empty, request.Mode)
            : (State.AutomationAccountIdentity, State.ProfileId, State.Settings.Mode);
        CancellationTokenSource run;
        lock (lifetime)
        {
            if (manual)
            {
                mainLatencyCancellation?.Cancel();
                connectionPreparation?.Cancel();
                connectionPreparation?.Dispose();
                connectionPreparation = CancellationTokenSource.CreateLinkedTokenSource(
                    ownerToken, lifetime.Token);
            }
            // Manual loads run under connectionPreparation so disconnect and new connections
            // cancel them; automatic loads link only to the owner token.
            run = CancellationTokenSource.CreateLinkedTokenSource(
                manual ? connectionPreparation.Token : ownerToken, lifetime.Token);
            inventoryCancellation = run;
            inventoryScope = scope;
        }
        return Task.Run(async () =>
        {
            try
            {
                dispatcher.Invoke(() =>
                {
                    if (manual)
                        localizedMessage = new((InboundActivation.LatencyTestStartedKey, null));
                    else
                        localizedMessage = new((InboundActivation.NodeInventoryStartedKey, null));
                    RefreshBindings();
                });
                var snapshot = await controller.RunLatencyAsync(request with
                {
                    AutomationAccountIdentity = scope.Account,
                    ProfileId = scope.Profile,
                    Mode = scope.Mode,
                    TestNodeName = null,
                    InventoryOnly = true
                }, run.Token);
                if (!disposed)
                    await dispatcher.InvokeAsync(() =>
                    {
                        // The snapshot is applied only if the account and profile are still those
                        // the load started for.
                        if (State.AutomationAccountIdentity
                            == scope.Account
                            && State.ProfileId == scope.Profile)
                            controller.ApplySnapshot(snapshot with
                            {
                                Message = null
                            });
                        if (manual)
                            localizedMessage = (
                                InboundActivation.LatencyTestFinishedKey, null);
                    });
                return true;
            }
            catch when (manual && run.IsCancellationRequested && !disposed)
            {
                await dispatcher.InvokeAsync(() =>
                    localizedMessage = (
                        InboundActivation.LatencyTestCancelledKey, null));
                return true;
            }
            catch
            {
                if (!disposed)
                    await dispatcher.InvokeAsync(() =>
                        localizedMessage = manual
                            ? (InboundActivation.LatencyTestFailedKey, null)
                            : (InboundActivation.NodeInventoryFailedKey,
                                InboundActivation.BackgroundTimeoutDetail));
                // A failed automatic load still reports success so background scheduling
                // continues; a failed manual load reports false.
                return !manual;
            }
            finally
            {
                if (!disposed)
                    await dispatcher.InvokeAsync(() =>
                    {
                        if (ReferenceEquals(inventoryCancellation, run))
                        {
                            inventoryCancellation = null;
                            inventoryScope = null;
                        }
                        RefreshBindings();
                        CommandManager.InvalidateRequerySuggested();
                    });
            }
        });
    }

    private bool LatencyScopeCurrent((string Account, string Profile, string Mode) scope) =>
        !disposed
        && State.AutomationAccountIdentity == scope.Account
        && State.ProfileId == scope.Profile
        && State.Profiles.Any(item => item.Id == scope.Profile);

    public Task<bool> CancelLatencyAsync()
    {
        if (disposed || lifetime.IsCancellationRequested)
        {
            return Task.FromResult(false);
        }
        // Repeated cancel requests share one pending cancellation run instead of starting a second
        // wait on the session.
        var existing = latencyCancelRun;
        if (existing is not null && !existing.IsCompleted)
        {
            return latencyCancelRun;
        }
        if (!IsTesting && !IsLoadingNodeInventory)
        {
            return Task.FromResult(true);
        }
        // Set before the tokens are cancelled so bindings already show the cancelling state when
        // the running operations react.
        latencyCancelling = true;
        latencyCancelRun = existing = CancelLatencyCoreAsync(State.AutomationAccountIdentity, State.ProfileId);
        var run = existing;
        latencyCancellation?.Cancel();
        inventoryCancellation?.Cancel();
        RefreshBindings();
        return run;
    }

    public Task<bool> RefreshAccountNodesAsync() =>
        RunProfileRefreshAsync(new(ClientAction.RefreshAccount, string.Empty,
            controller.Snapshot.Mode), CancellationToken.None);
    public Task<bool> RefreshSelectedNodesAsync() =>
        RunProfileRefreshAsync(new(ClientAction.RefreshProfile, string.Empty,
            controller.Snapshot.Mode), CancellationToken.None);

    private async Task<bool> RunNodeSourceRefreshAsync(ClientRequest request,
        CancellationToken caller)
    {
        var snapshot = await controller.RunAsync(request, caller);
        if (disposed)
            return false;
        await dispatcher.InvokeAsync(() =>
            controller.ApplySnapshot(snapshot),
            DispatcherPriority.Send, caller);
        return true;
    }

    public void ShowError(string text) { Error = text; Message = null; }
    public void ShowMessage(string text) { Message = text; Error = null; }
    internal void ShowLocalizedMessage(string source, string? suffix = null)
    {
        localizedMessage = (source, suffix);
        message = null;
        Error = null;
        Notify(nameof(StartupNoticeText));
        Notify(nameof(SubscriptionUsageText));
    }
    public void DismissNotice() { Error = null; Message = null; }

    private void ControllerChanged(object? sender, EventArgs e)
    {
        void Changed()
        {
            if (disposed)
            {
                return;
            }
            // A scope that no longer matches the visible account or profile, or whose profile was
            // removed, cancels the running test or inventory so its results are not applied to
            // another profile.
            if (latencyScope is { } latency && !LatencyScopeCurrent(latency) ||
                inventoryScope is { } inventory && !LatencyScopeCurrent(inventory))
            {
                _ = CancelLatencyAsync();
            }
            RefreshBindings();
        }
        if (dispatcher.CheckAccess())
        {
            Changed();
        }
        else if (!dispatcher.HasShutdownStarted)
        {
            dispatcher.BeginInvoke((Action)Changed);
        }
    }

    private void RefreshBindings()
    {
        if (disposed)
        {
            return;
        }
        UpdateNodeViewScope();
        RefreshInboundDraft();
        // The geo draft is discarded when the profile changed, or when settings moved to values
        // that match neither the draft base nor the settings being saved.
        if (geoDraftScope is { } geoScope && (!SettingsProfileScopeCurrent(geoScope) ||
            (!SameGeoSettings(State.Settings, geoScope.Settings)
            && (geoSavedSettings is null
                || !SameGeoSettings(State.Settings, geoSavedSettings)))))
        {
            geoUrlsDraft = null;
            geoAutoDraft = null;
            geoIntervalDraft = null;
            geoDraftScope = null;
        }
        // A geo source request whose scope no longer holds is cancelled.
        if (geoRequestScope is { } geoRequest && !GeoSourceScopeCurrent(geoRequest, geoSavedSettings))
        {
            geoSourceCancellation?.Cancel();
        }
        // Page 4 is only available with invitations; otherwise the view moves to page 5.
        if (selectedPage == 4 && !ShowInvitations)
        {
            selectedPage = 5;
        }
        // A null property name asks bindings to refresh every property.
        exg?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => exg?.Invoke(this, new PropertyChangedEventArgs(name));
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        // Marked disposed before cancelling so callbacks triggered by the cancellation see it and
        // stop.
        disposed = true;
        lifetime.Cancel();
        controller.Changed -= ControllerChanged;
        lifetime.Dispose();
    }
    public bool PreserveInboundPortsDraft
    {
        get => preserveInboundDraft ?? State.Settings.PreserveInboundPorts;
        set
        {
            if (disposed || value == PreserveInboundPortsDraft) return;
            // The first edit records the state the draft was based on; later edits keep that base.
            inboundDraftScope ??= State;
            preserveInboundDraft = value;
            RefreshBindings();
        }
    }
    public string ListenersDraft
    {
        get => listenersDraft ?? State.Settings.Listeners ?? string.Empty;
        set
        {
            if (disposed || value == ListenersDraft) return;
            inboundDraftScope ??= State;
            listenersDraft = value;
            RefreshBindings();
        }
    }
    public bool InboundSettingsHaveChanges
        => PreserveInboundPortsDraft != State.Settings.PreserveInboundPorts
            || ListenersDraft != (State.Settings.Listeners ?? string.Empty);
    public bool CanSaveInboundSettings
        => InboundSettingsHaveChanges && !IsBusy && State.IsInitialized
            && !IsConnectionChanging && !NeedsStopRetry
            && !State.RecoveryWaiting
            && !State.PortableRecoveryRequired && !State.FolderSyncBusy;
    internal async Task SaveInboundSettingsAsync()
    {
        var scope = inboundDraftScope ?? State;
        var settings = scope.Settings with
        {
            PreserveInboundPorts = PreserveInboundPortsDraft,
            Listeners = ListenersDraft
        };
        var request = new ClientRequest(ClientAction.Save, scope.ProfileId,
            scope.Settings.Mode) with
            {
                AutomationAccountIdentity = scope.AutomationAccountIdentity,
                Settings = settings
            };
        CancellationTokenSource call;
        lock (lifetime)
        {
            connectionPreparation?.Cancel();
            connectionPreparation?.Dispose();
            // Saving settings replaces and cancels any connection preparation; the save is linked
            // only to the lifetime.
            connectionPreparation = call = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            inboundSavingSettings = settings;
            inboundRequestScope = scope;
            inboundCancellation = call;
        }
        try
        {
            var snapshot = await controller.ApplySettingsAsync(request, call.Token);
            if (!disposed) await dispatcher.InvokeAsync(() =>
            {
                // A newer save took over; this result is dropped.
                if (inboundCancellation != call)
                {
                    inboundSavingSettings = null;
                    return;
                }
                // The saved snapshot is applied only while the profile scope still matches and
                // settings are either unchanged or already the saved ones.
                if (GeoSourceScopeCurrent(scope, settings))
                {
                    ResetInboundDraft();
                    controller.ApplySnapshot(snapshot);
                }
                else
                {
                    inboundSavingSettings = null;
                }
            });
        }
        finally
        {
            // Only the save that still owns inboundCancellation clears the save state.
            lock (lifetime)
            {
                if (ReferenceEquals(inboundCancellation, call))
                {
                    inboundCancellation = null;
                    inboundSavingSettings = null;
                    inboundRequestScope = null;
                    RefreshBindings();
                }
            }
        }
    }
    private void RefreshInboundDraft()
    {
        // Same rule as the geo draft: drop the draft when the profile changed or settings diverged
        // from both the draft base and the pending save.
        if (inboundDraftScope is { } scope &&
            (!SettingsProfileScopeCurrent(scope) ||
                (!SameInboundSettings(State.Settings, scope.Settings)
                && (inboundSavingSettings is null
                    || !SameInboundSettings(State.Settings, inboundSavingSettings)))))
            ResetInboundDraft();
        if (inboundRequestScope is { } request
            && !GeoSourceScopeCurrent(request, inboundSavingSettings))
            inboundCancellation?.Cancel();
    }
    private static bool SameInboundSettings(ClientSettings left,
        ClientSettings right)
        => left.PreserveInboundPorts == right.PreserveInboundPorts
            && left.Listeners == right.Listeners;
    private void ResetInboundDraft()
    {
        inboundDraftScope = null;
        preserveInboundDraft = null;
        listenersDraft = null;
    }
    public string StartupNoticeText => State.Notice;
    public string InterfaceLanguageLabel
        => L.Languages.First(item => item.Id == L.CurrentLanguage).Label;
    private string? AccountProfileStatus
        => State.IsAuthenticated && !State.IsGuest && !State.IsAccountReady
            && State.ProfileId.Length == 0
            ? EmptyInventoryText.Split('\n', 2)[0]
            : null;
    public string ProfileDisplayName
        => AccountProfileStatus
            ?? (State.ProfileId.Length == 0
                ? L.T(State.ProfileName)
                : State.ProfileName);
    public string HomeEmptyProfileText
        => AccountProfileStatus ?? L.T(ClientSnapshot.WaitingMessage);
    public string ConnectionCountLabel
        => L.F(ConnectionCountKey, State.Connections.Count);
    public string AvailableVersionLabel
        => L.F(UpdateVersionKey, State.Update?.FullVersion ?? string.Empty);
    public string UpdateStatusLabel
        => L.T(State.Update?.Message ?? UpdateStatusKey);
    public bool HasDnsListenerIssue => State.DnsListenerIssue is not null;
    public string DnsListenerIssueText
    {
        get
        {
            var issue = State.DnsListenerIssue;
            return issue is null
                ? string.Empty
                : L.F(DnsListenerIssueKey, issue.Endpoint,
                    issue is { MissingTcp: true, MissingUdp: true }
                        ? DnsListenerIssueMissingBothKey
                        : issue.MissingTcp
                            ? DnsListenerIssueMissingTcpKey
                            : DnsListenerIssueMissingUdpKey);
        }
    }
    public string SystemProxyIssueText
        => ClientStateDisplay.SystemProxy(State.SystemProxyIssue);
    public string AuthenticationStorageWarningText
        => ClientStateDisplay.Authentication(State.AuthenticationStorageWarning);
    public string ManagedConfigurationWarningText
        => ClientStateDisplay.ManagedConfiguration(State.ManagedConfigurationWarning);
    public string SubscriptionDisplayName
        => !State.IsAuthenticated && State.SubscriptionName == SubscriptionStatusKey
            ? L.T(SubscriptionStatusKey)
            : State.SubscriptionName;
    public string SubscriptionUsageText
        => State.SubscriptionSummary is null
            && State.SubscriptionUsage == SubscriptionIdleKey
            ? L.T(SubscriptionIdleKey)
            : State.SubscriptionUsage;
    internal bool IsRefreshingLanguage
    {
        get => exh;
        private set => exh = value;
    }
    internal void RefreshLanguage()
    {
        IsRefreshingLanguage = true;
        try { Notify(null); }
        finally { IsRefreshingLanguage = false; }
    }

    internal event Action? NodeSearchScopeChanged
    {
        add => exi += value;
        remove => exi -= value;
    }
    internal NodeGroupPresentation? NodeGroupView
    {
        get
        {
            UpdateNodeViewScope();
            var group = State.NodeGrouping;
            return group is null
                ? null
                : NodeGroupPresentation.Create(group, State.Settings.Mode, requestedNodeGroup);
        }
    }
    private void UpdateNodeViewScope()
    {
        (string Account, string Profile, string Mode) scope = (State.AutomationAccountIdentity, State.ProfileId, State.Settings.Mode);
        if (nodeGroupScope == scope)
        {
            return;
        }
        var previous = nodeGroupScope;
        nodeGroupScope = scope;
        requestedNodeGroup = string.Empty;
        if (previous is { } old
            && (old.Account != scope.Account || old.Profile != scope.Profile))
        {
            showAllGroupMembers = false;
            nodeSearch = string.Empty;
            exi?.Invoke();
        }
    }
    internal bool ShowAllGroupMembers
    {
        get
        {
            // Reading NodeGroupView first applies any pending scope reset before the flag is used.
            _ = NodeGroupView;
            return showAllGroupMembers;
        }
        set
        {
            _ = NodeGroupView;
            if (showAllGroupMembers == value) return;
            showAllGroupMembers = value;
            RefreshBindings();
        }
    }
    internal bool ViewNodeGroup(string name)
    {
        var view = NodeGroupView;
        if (view is null || !view.Choices.Any(item => item.Name == name)) return false;
        requestedNodeGroup = name;
        showAllGroupMembers = false;
        RefreshBindings();
        return true;
    }
    internal IEnumerable<NodeItem> MembersFor(NodeGroupItem group)
    {
        var state = State.NodeGrouping;
        if (state is null) return Array.Empty<NodeItem>();
        PrepareNodeRows();
        // In automatic mode the default group lists every row that matches the filter.
        if (State.Settings.Mode == ClientSettings.AutomaticMode
            && group.Name == NodeGroupPresentation.DefaultName)
            return memberRows.Where(x => MatchesNodeMember(x));
        // Rows with a target id are excluded; for duplicate names the first row wins.
        var byName = memberRows.Where(x => x.TargetId.Length == 0)
            .GroupBy(x => x.Name, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
        return NodeGroupPresentation.OrderedMembers(group, state.Groups,
                State.Settings.Mode)
            .Where(byName.ContainsKey)
            .Select(x => byName[x])
            .Where(MatchesNodeMember);
    }
    private IEnumerable<NodeItem> VisibleNodeMembers()
    {
        var view = NodeGroupView;
        PrepareNodeRows();
        IEnumerable<NodeItem> filtered = ShowAllGroupMembers || view?.Primary is not { } group
            ? inventoryRows.Where(row => MatchesNodeMember(row))
            : MembersFor(group);
        var rows = filtered.ToArray();
        // Reconciles visibleNodeRows in place against the filtered rows, so the bound collection
        // sees moves, inserts and replacements instead of a full reset. Example: old [A,B,C], new
        // [B,C] moves B to 0 and C to 1, then trims A from the tail.
        for (int index = 0; index < rows.Length; index++)
        {
            if (index == visibleNodeRows.Count)
            {
                visibleNodeRows.Add(rows[index]);
                continue;
            }
            if (!ReferenceEquals(visibleNodeRows[index], rows[index]))
            {
                var oldIdentity = RowIdentity(visibleNodeRows[index]);
                var newIdentity = RowIdentity(rows[index]);
                // Same group, name and target but a new instance: replace in place so the row
                // keeps its position and is not moved or reinserted.
                if (oldIdentity == newIdentity)
                {
                    visibleNodeRows[index] = rows[index];
                    continue;
                }
                // A row already in the list further down is moved up; only a row not present at
                // all is inserted. Rows at or past rows.Length are trimmed by the loop below.
                int source = visibleNodeRows.IndexOf(rows[index]);
                if (source >= 0) visibleNodeRows.Move(source, index);
                else visibleNodeRows.Insert(index, rows[index]);
            }
        }
        while (visibleNodeRows.Count > rows.Length)
        {
            visibleNodeRows.RemoveAt(visibleNodeRows.Count - 1);
        }
        return visibleNodeRows;
    }
    private static (string Group, string Name, string TargetId) RowIdentity(
        NodeItem row) => (row.Group, row.Name, row.TargetId);
}
