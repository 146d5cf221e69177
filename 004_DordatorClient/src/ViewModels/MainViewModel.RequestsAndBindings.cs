/*
 * Routes client requests to the runner for each action and keeps the view model's bindings in step
 * with the controller's state. RunAsync sends each action to its runner, and actions it does not
 * match run in the foreground with the busy flag set and a generation check. When the controller
 * changes, ControllerChanged moves onto the dispatcher, cancels latency or inventory work whose
 * account or profile has changed, and calls RefreshBindings. RefreshBindings drops settings drafts
 * and cancels requests that belong to an old scope, then raises a change event for every property.
 * Node-group views follow an (account, profile, mode) scope, and the visible rows are reconciled
 * in place.
 */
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
    /// A scope is a snapshot taken when a draft or request began. It is current only while the
    /// account identity, the selected profile id and that profile's revision all still match. A
    /// profile that is absent from both snapshots compares as equal.
    /// </summary>
    private bool SettingsProfileScopeCurrent(ClientSnapshot scope) =>
        State.AutomationAccountIdentity == scope.AutomationAccountIdentity
        && State.ProfileId == scope.ProfileId
        && (State.Profiles.FirstOrDefault(item => item.Id == State.ProfileId)?.Revision ?? string.Empty)
            == (scope.Profiles.FirstOrDefault(item => item.Id == scope.ProfileId)?.Revision ?? string.Empty);

    /// <summary>
    /// Beyond the profile scope, the settings must still equal the snapshot's settings or the
    /// settings just saved. This way the state produced by the model's own save does not count as
    /// an outside change.
    /// </summary>
    private bool GeoSourceScopeCurrent(ClientSnapshot scope, ClientSettings? saved = null)
        => SettingsProfileScopeCurrent(scope)
            && (State.Settings == scope.Settings
                || (saved is not null && State.Settings == saved));

    /// <summary>
    /// Only the three geo fields are compared, so changes to unrelated settings leave a geo draft
    /// alone.
    /// </summary>
    private static bool SameGeoSettings(ClientSettings left, ClientSettings right)
        => left.GeoUrls == right.GeoUrls
            && left.GeoAutoUpdate == right.GeoAutoUpdate
            && left.GeoUpdateInterval == right.GeoUpdateInterval;
    internal async Task<ProfileImportResult?> ImportProfileAsync(ClientRequest request, CancellationToken ct)
    {
        // The result counts only if it carries this request's id.
        if (!await RunAsync(request, ct)) return null;
        // ImportRequestId is preferred, and ManualImportId is the fallback.
        var id = request.ImportRequestId ?? request.ManualImportId;
        return State.ProfileImportResult is { } result && result.RequestId == id ? result : null;
    }
    /// <summary>
    /// Connect prepares first and then falls through to RunForegroundAsync, because no later branch
    /// matches it. Disconnect, latency, profile refresh, provider refresh, inventory and node
    /// selection each go to their own runner.
    /// </summary>
    public async Task<bool> RunAsync(ClientRequest request,
        CancellationToken cancellationToken = default)
    {
        // Connecting first lets the window flush its pending settings through
        // PrepareConnectionAsync.
        if (request.Action == ClientAction.Connect
            && !await TryPrepareConnectionAsync(request, cancellationToken))
        {
            return false;
        }
        if (request.Action == ClientAction.Disconnect)
        {
            return await RunConnectionControlAsync(request, cancellationToken);
        }
        if (request.Action is ClientAction.TestLatency or ClientAction.AutomaticTestLatency)
        {
            return await RunLatencyAsync(request, mainPage: true, cancellationToken);
        }
        // The quick-panel test is refused here; it runs only through RunQuickPanelLatencyAsync.
        if (request.Action == ClientAction.TestQuickPanel)
        {
            return false;
        }
        if (request.Action is ClientAction.UpdateProfile or ClientAction.UpdateAllProfiles
            or ClientAction.CancelProfileRefresh)
        {
            return await RunProfileRefreshAsync(request, cancellationToken);
        }
        if (request.Action == ClientAction.RefreshNodeProviders)
        {
            return await RunProfileAvailabilityAsync(request, cancellationToken);
        }
        if (request.Action == ClientAction.LoadNodeInventory)
        {
            return await RunInventoryControlAsync(request, cancellationToken);
        }
        if (request.Action == ClientAction.SelectNode)
        {
            return await RunNodeChoiceAsync(request, cancellationToken);
        }
        return await RunForegroundAsync(request, cancellationToken);
    }

    /// <summary>
    /// Runs any other action in the foreground: the model is busy meanwhile, and a failure shows
    /// its message unless a stop (a newer generation) or a cancellation overtook the run.
    /// </summary>
    private async Task<bool> RunForegroundAsync(ClientRequest request, CancellationToken caller)
    {
        // After disposal, or once the lifetime is cancelled, nothing starts and the call reports
        // failure.
        if (disposed || lifetime.IsCancellationRequested) return false;
        // Because the source is linked, either disposal of the model or the caller's token cancels
        // the run. The using statement disposes the source after the finally block has released
        // the model's reference to it.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, caller);
        // If foregroundGeneration changes while ExecuteAsync is awaited, this run reports false
        // and its error is not shown.
        var generation = foregroundGeneration;
        foregroundCancellation = cancellation;
        foregroundAction = request.Action;
        Error = null;
        IsBusy = true;
        try
        {
            await controller.ExecuteAsync(request, cancellation.Token);
            // Completion alone is not success: the run must also be uncancelled and still the
            // current generation.
            return !cancellation.IsCancellationRequested && generation == foregroundGeneration;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            if (generation == foregroundGeneration && !disposed)
            {
                Error = ex.Message;
                // A connect that fails with TUN on offers the ordinary proxy once.
                offerOrdinaryProxy = request.Action == ClientAction.Connect && State.Settings.TunEnabled;
            }
            return false;
        }
        finally
        {
            // A stop takes the source over; only a run that still owns it ends the busy state.
            if (ReferenceEquals(foregroundCancellation, cancellation))
            {
                foregroundCancellation = null;
                foregroundAction = null;
                // The busy flag is not touched after disposal, so no property change is raised on
                // a disposed model.
                if (!disposed) IsBusy = false;
            }
        }
    }

    /// <summary>
    /// This cancels only the connection preparation in progress, if there is one.
    /// </summary>
    internal void CancelConnectionPreparation() => connectionPreparation?.Cancel();

    /// <summary>
    /// Any action other than TestQuickPanel completes at once with false.
    /// </summary>
    internal Task<bool> RunQuickPanelLatencyAsync(ClientRequest request,
        CancellationToken ownerToken) =>
        request.Action == ClientAction.TestQuickPanel
            ? RunLatencyAsync(request, mainPage: false, ownerToken)
            : Task.FromResult(false);

    internal void CancelMainLatency() => mainLatencyCancellation?.Cancel();

    internal Task<bool> RunNodeInventoryAsync(ClientRequest request,
        CancellationToken ownerToken) => RunInventoryControlAsync(request, ownerToken);

    private bool LatencyScopeCurrent((string Account, string Profile, string Mode) scope) =>
        !disposed
        && State.AutomationAccountIdentity == scope.Account
        && State.ProfileId == scope.Profile
        && State.Profiles.Any(item => item.Id == scope.Profile);

    /// <summary>
    /// Concurrent callers share a cancel that is still running. When neither testing nor inventory
    /// loading is active, the call returns true immediately.
    /// </summary>
    public Task<bool> CancelLatencyAsync()
    {
        if (disposed || lifetime.IsCancellationRequested)
        {
            return Task.FromResult(false);
        }
        var existing = latencyCancelRun;
        if (existing is not null && !existing.IsCompleted)
        {
            return latencyCancelRun;
        }
        if (!IsTesting && !IsLoadingNodeInventory)
        {
            return Task.FromResult(true);
        }
        // The flag is set and the core cancel is started with the current account and profile
        // before either source is cancelled. RefreshBindings then publishes the cancelling state.
        latencyCancelling = true;
        latencyCancelRun = existing = CancelLatencyCoreAsync(State.AutomationAccountIdentity, State.ProfileId);
        var run = existing;
        latencyCancellation?.Cancel();
        inventoryCancellation?.Cancel();
        RefreshBindings();
        return run;
    }

    public Task<bool> RefreshAccountNodesAsync() =>
        RunProfileRefreshAsync(new(ClientAction.RefreshSubscription), CancellationToken.None);
    public Task<bool> RefreshSelectedNodesAsync() =>
        RunProfileRefreshAsync(new(ClientAction.UpdateProfile) { Id = State.ProfileId }, CancellationToken.None);

    /// <summary>
    /// An error and a plain message are mutually exclusive; setting one clears the other.
    /// </summary>
    public void ShowError(string text) { Error = text; Message = null; }
    public void ShowMessage(string text) { Message = text; Error = null; }
    internal void ShowLocalizedMessage(string source, string? suffix = null)
    {
        // The localized message is stored as a source and suffix pair. The backing field for the
        // plain message is cleared directly, so the dependent properties below are raised
        // explicitly.
        localizedMessage = (source, suffix);
        message = null;
        Error = null;
        Notify(nameof(HasMessage));
        Notify(nameof(MessageGlyph));
        Notify(nameof(StartupNoticeText));
        Notify(nameof(SubscriptionUsageText));
    }
    public void DismissNotice() { Error = null; Message = null; }

    /// <summary>
    /// Change events may arrive on any thread. On the dispatcher thread they run inline; otherwise
    /// they are queued with BeginInvoke, and they are dropped once dispatcher shutdown has begun.
    /// </summary>
    private void ControllerChanged(object? sender, EventArgs e)
    {
        void Changed()
        {
            if (disposed)
            {
                return;
            }
            // Since && binds tighter than ||, either stale scope is enough to trigger the cancel.
            // The returned task is discarded.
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
            dispatcher.BeginInvoke(Changed);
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
        // A geo draft is discarded when its profile scope is stale. It is also discarded when the
        // geo fields differ from both the snapshot and the saved settings. For example, after a
        // save lands, the state equals geoSavedSettings, so the draft survives.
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
        // A geo source request in flight is cancelled once its scope no longer matches, with the
        // saved settings still accepted.
        if (geoRequestScope is { } geoRequest && !GeoSourceScopeCurrent(geoRequest, geoSavedSettings))
        {
            geoSourceCancellation?.Cancel();
        }
        // Page 4 is unavailable while invitations are hidden, so the selection moves to page 5.
        // The field is set directly because the blanket notification below covers it.
        if (selectedPage == 4 && !ShowInvitations)
        {
            selectedPage = 5;
        }
        // A null property name tells WPF bindings that every property changed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Repeated calls do nothing. The lifetime is cancelled first so that linked foreground sources
    /// stop before the handler is removed and the source is disposed.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        lifetime.Cancel();
        controller.Changed -= ControllerChanged;
        lifetime.Dispose();
    }
    public bool PreserveInboundPortsDraft
    {
        // A null draft means the property follows the current settings.
        get => preserveInboundDraft ?? State.Settings.PreserveInboundPorts;
        set
        {
            // Setting the current value does nothing. The first real edit captures State as the
            // draft scope, and later edits keep that scope.
            if (disposed || value == PreserveInboundPortsDraft) return;
            inboundDraftScope ??= State;
            preserveInboundDraft = value;
            RefreshBindings();
        }
    }
    public string ListenersDraft
    {
        // Null listeners in the settings read as an empty string, which matches the comparison
        // used in InboundSettingsHaveChanges.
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
    /// <summary>
    /// Saving needs real changes and an initialized, idle client with no connection change, stop
    /// retry, recovery or folder sync pending.
    /// </summary>
    public bool CanSaveInboundSettings
        => InboundSettingsHaveChanges && !IsBusy && State.IsInitialized
            && !IsConnectionChanging && !NeedsStopRetry
            && !State.RecoveryWaiting
            && !State.PortableRecoveryRequired && !State.FolderSyncBusy;
    // Saving goes through RunSettingsAsync, which sends the draft as an ApplySettings request.
    internal Task SaveInboundSettingsAsync() => RunSettingsAsync();
    private void RefreshInboundDraft()
    {
        // This follows the geo pattern: a stale profile scope, or inbound fields that differ from
        // both the snapshot and the settings being saved, resets the draft.
        if (inboundDraftScope is { } scope &&
            (!SettingsProfileScopeCurrent(scope) ||
                (!SameInboundSettings(State.Settings, scope.Settings)
                && (inboundSavingSettings is null
                    || !SameInboundSettings(State.Settings, inboundSavingSettings)))))
            ResetInboundDraft();
        // The inbound request reuses GeoSourceScopeCurrent, with inboundSavingSettings as the
        // accepted saved state.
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
    /// <summary>
    /// First throws when no listed language has the current tag.
    /// </summary>
    public string InterfaceLanguageLabel
        => L.Languages.First(item => item.Tag == L.CurrentLanguage).Name;
    /// <summary>
    /// This applies only to a signed-in, non-guest account that is not ready and has no profile
    /// selected. It shows the first line of EmptyInventoryText, since Split with a count of 2 stops
    /// at the first newline.
    /// </summary>
    private string? AccountProfileStatus
        => State.IsAuthenticated && !State.IsGuest && !State.IsAccountReady
            && State.ProfileId.Length == 0
            ? EmptyInventoryText.Split('\n', 2)[0]
            : null;
    /// <summary>
    /// With no profile id, ProfileName is passed through L.T; otherwise it is shown as it stands.
    /// </summary>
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
            // When both protocols are missing, the combined key is used. Otherwise the TCP key is
            // used when TCP is missing, and the UDP key in every remaining case, including when
            // neither flag is set.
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
        get => isRefreshingLanguage;
        private set => isRefreshingLanguage = value;
    }
    internal void RefreshLanguage()
    {
        // The flag is set while every binding re-reads, and finally clears it even if a handler
        // throws.
        IsRefreshingLanguage = true;
        try { Notify(null); }
        finally { IsRefreshingLanguage = false; }
    }

    internal event Action? NodeSearchScopeChanged
    {
        add => nodeSearchScopeChanged += value;
        remove => nodeSearchScopeChanged -= value;
    }
    internal NodeGroupPresentation? NodeGroupView
    {
        get
        {
            // Reading the view refreshes the scope first, so a read can reset the requested group.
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
            nodeSearchScopeChanged?.Invoke();
        }
    }
    internal bool ShowAllGroupMembers
    {
        get
        {
            // The view is read for its scope check, so a stale scope resets the flag before it is
            // read or compared.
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
        // Only a name offered among the view's choices is accepted. Choosing a group also
        // collapses the show-all list.
        if (view is null || !view.Choices.Any(item => item.Name == name)) return false;
        requestedNodeGroup = name;
        showAllGroupMembers = false;
        RefreshBindings();
        return true;
    }
    internal IEnumerable<NodeItem> MembersFor(NodeGroupItem group)
    {
        var state = State.NodeGrouping;
        // Without grouping data no members are listed.
        if (state is null) return Array.Empty<NodeItem>();
        PrepareNodeRows();
        // In automatic mode the default group lists every matching member row.
        if (State.Settings.Mode == ClientSettings.AutomaticMode
            && group.Name == NodeGroupPresentation.DefaultName)
            return memberRows.Where(x => MatchesNodeMember(x));
        // Otherwise only rows with an empty TargetId are looked up by name, taking the first row
        // for each name with ordinal comparison. The group's names are ordered by OrderedMembers,
        // and names with no row are skipped.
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
        // Every matching inventory row is shown when show-all is on or the view has no primary
        // group; otherwise only the primary group's members are shown.
        IEnumerable<NodeItem> filtered = ShowAllGroupMembers || view?.Primary is not { } group
            ? inventoryRows.Where(row => MatchesNodeMember(row))
            : MembersFor(group);
        var rows = filtered.ToArray();
        // The shown collection is edited in place toward rows rather than rebuilt. For example,
        // with shown [A,B,C] and rows [B,C]: B moves to 0, giving [B,A,C]; C moves to 1, giving
        // [B,C,A]; then the trim removes A.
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
                // A new instance with the same group, name and target replaces the old one at its
                // position without a move.
                if (oldIdentity == newIdentity)
                {
                    visibleNodeRows[index] = rows[index];
                    continue;
                }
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
    /// <summary>
    /// This is the key that decides whether two row objects stand for the same node.
    /// </summary>
    private static (string Group, string Name, string TargetId) RowIdentity(
        NodeItem row) => (row.Group, row.Name, row.TargetId);
}
