/*
 * Computed, view-bound properties of the main view model: connection button state and labels, node
 * and connection search filters, account and invitation visibility flags, startup text and
 * home-page summaries. Nearly every getter is an expression over the controller's `State` snapshot
 * plus private fields such as `busy`, `foregroundAction`, `stoppingConnection`, `stopRetry`,
 * `connectionPreparation` and `loginFormRequested`. Only the two search setters raise
 * notifications themselves, naming each property derived from them. The async methods pass work to
 * `controller` under the `lifetime` token, resuming on the captured context, and call
 * `RefreshBindings` afterwards unless the view model has been disposed.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Dordator.Client.UI;
using Dordator.Client.Runtime;
using Dordator.Client.Localization;
using L = Dordator.Client.Localization.L;
using Dordator.Shared;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The `is ... or ...` pattern binds tighter than `&amp;&amp;`, so the second half reads "busy
    /// and the foreground action is Connect, SwitchProfile or SwitchNode"; a pending preparation
    /// object alone is also enough.
    /// </summary>
    public bool IsPreparingConnection => connectionPreparation is not null || (busy && foregroundAction is ClientAction.Connect or ClientAction.SwitchProfile or ClientAction.SwitchNode);
    public bool NeedsStopRetry => State.NeedsStopRetry || stopRetry;
    /// <summary>
    /// Never true while a stop is already running; otherwise true whenever something exists to
    /// stop: a retry after a failed stop, a recovery wait, a preparation, or a Connecting or
    /// Connected phase.
    /// </summary>
    public bool CanStopConnection =>
        !stoppingConnection
            && (NeedsStopRetry
                || State.RecoveryWaiting
                || IsPreparingConnection
                || State.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected);
    public string ConnectLabel => HomeConnectLabel;
    /// <summary>
    /// The connect button doubles as the stop button, so it is enabled whenever stopping is
    /// possible; otherwise it needs an idle view model, no portable recovery, a phase other than
    /// Disconnecting and a selected profile.
    /// </summary>
    public bool CanConnect =>
        !stoppingConnection && (CanStopConnection
            || (!IsBusy
                && !State.PortableRecoveryRequired
                && State.Phase != ConnectionPhase.Disconnecting
                && !string.IsNullOrEmpty(State.ProfileId)));
    private string EmptyInventoryText
    {
        get
        {
            // Checks run in priority order, so a signed-out or guest user sees the sign-in text
            // even if a node sync failure is also recorded.
            if (!State.IsAuthenticated || State.IsGuest) return L.T(L.SignInAPaidAccountToViewNodes);
            if (State.AccountNodeSyncFailed) return L.T(L.TheNodeListCouldNotBeConnectedCheckYourSub);
            if (!string.IsNullOrEmpty(State.ProfileId)) return L.T(L.NoEligibleNodesAreCurrentlyAvailable);
            if (!State.IsAccountReady) return L.T(L.TheNodeListWillAppearAfterTheAppearAccountConfi);
            return L.T(L.RefreshTheSubscriptionToFetchAvailableNodes);
        }
    }
    public string NodeSearch
    {
        get => nodeSearch;
        set
        {
            // Each filtered and empty-state property is computed from `nodeSearch` on read, so it
            // must be named here or the bound lists and texts keep showing the old search.
            nodeSearch = value;
            Notify(nameof(FilteredNodes));
            Notify(nameof(NoNodes));
            Notify(nameof(NoNodesText));
            Notify(nameof(NoNodesTitle));
            Notify(nameof(NoNodesDetail));
        }
    }
    public string ConnectionSearch
    {
        get => connectionSearch;
        set
        {
            // `HasConnectionSearch` is included because it also reads the search text; the value
            // is stored untrimmed and trimmed only when filtering.
            connectionSearch = value;
            Notify(nameof(FilteredConnections));
            Notify(nameof(HasConnectionSearch));
            Notify(nameof(NoConnections));
            Notify(nameof(NoConnectionsText));
        }
    }
    public IEnumerable<NodeItem> FilteredNodes
    {
        // Rebuilt on every read; `NoNodes` and `NoNodesText` each enumerate it again.
        get => VisibleNodeMembers();
    }

    public bool HasConnectionSearch => !string.IsNullOrWhiteSpace(ConnectionSearch);

    public IEnumerable<ConnectionItem> FilteredConnections
    {
        get
        {
            // A whitespace-only search counts as empty and returns the full list. `Host` and
            // `Rule` pack several values separated by NUL characters, so each piece is matched on
            // its own and a query cannot span two of them.
            var query = ConnectionSearch.Trim();
            if (query.Length == 0) return State.Connections;
            return State.Connections.Where(x =>
                Matches(x.Target, query)
                || Matches(x.Detail, query)
                || x.Host.Split('\0').Any(host => Matches(host, query))
                || x.Rule.Split('\0').Any(rule => Matches(rule, query))
                || Matches(x.ProcessName, query)
                || Matches(x.ProcessPath, query));
        }
    }
    public bool NoNodes => !FilteredNodes.Any();
    public string NoNodesText
    {
        get
        {
            // Priority: a node-group message first; then, if any targets or nodes exist, the
            // filter must be what hid them; then, once every provider has resolved, the
            // account-specific inventory text; otherwise the general no-accessible-nodes text.
            if (NodeGroupEmptyText is { } emptyGroupText)
                return emptyGroupText;
            if (State.NodeInventoryTargets.Count != 0 || State.Nodes.Count != 0)
                return L.T(L.NoMatchingNodesEdit);
            if (!State.NodeInventoryProviders.Any(static x => !x.IsResolved))
                return EmptyInventoryText;
            return L.T(L.NoAccessibleNodes);
        }
    }
    /// <summary>
    /// Title and detail split the message at the first newline only: "A\nB\nC" gives title "A" and
    /// detail "B\nC", and a message with no newline gives an empty detail.
    /// </summary>
    public string NoNodesTitle => NoNodesText.Split('\n', 2)[0];
    public string NoNodesDetail => NoNodesText.Split('\n', 2).ElementAtOrDefault(1) ?? "";
    public bool NoProfiles => State.Profiles.Count == 0;
    public bool HasProfiles => !NoProfiles;
    public bool ShowInvitations => State.IsGuest || State.InvitationsEnabled;
    /// <summary>
    /// A guest sees the login form only after `ShowAccountLogin` sets `loginFormRequested`; a
    /// non-guest sees it whenever logged out.
    /// </summary>
    public bool ShowLoginForm => LoggedOut && (!State.IsGuest || loginFormRequested);
    public bool ShowGuestAccount => State.IsGuest && !State.IsAuthenticated && !loginFormRequested;
    public bool ShowGuestInvitation => State.IsGuest && !State.IsAuthenticated;
    public bool ShowInvitationContent => !ShowGuestInvitation && State.InvitationsEnabled;
    public bool ShowOfficialWebsite => State.IsAuthenticated && SupportDestination.Https(State.OfficialWebsiteUrl) is not null;
    public bool ShowCommunity => State.IsAuthenticated && SupportDestination.Https(State.CommunityUrl) is not null;

    /// <summary>
    /// Details come out in this fixed label order; details with any other label are left out, and
    /// repeated labels are all kept.
    /// </summary>
    public IEnumerable<DetailItem> AccountOverviewDetails =>
        new[] { L.DataUsage, L.Expiration, L.MaximumDevices, L.NodeGroup }
            .SelectMany(label => State.AccountDetails.Where(x => x.Label == label));

    public bool HasSubscriptionSummary => State.SubscriptionSummary is not null;
    public bool CanUpdateAccountSubscription => CanInteract
        && State.IsAuthenticated
        && !State.IsGuest
        && !State.PortableRecoveryRequired
        && !State.FolderSyncBusy;

    public void ShowAccountLogin()
    {
        // For an unauthenticated guest this flag also turns `ShowWorkspace` false, so the startup
        // surface with the login form replaces the workspace.
        loginFormRequested = true;
        SelectedPage = 5;
        RefreshBindings();
    }
    public bool IsConnected => State.Phase == ConnectionPhase.Connected;
    public bool IsIpv4OnlyTun => IsConnected && State.Settings.TunEnabled && !State.Settings.Ipv6;
    /// <summary>
    /// Only an explicit `true` from the snapshot counts as active, and only while connected.
    /// </summary>
    public bool SystemProxySwitchOn => IsConnected && State.SystemProxyActive == true;
    public bool TunSwitchOn => IsConnected && State.Settings.TunEnabled;
    public bool IsInstallingTunService => busy && foregroundAction == ClientAction.InstallTunService;
    /// <summary>
    /// While connected, maintenance is allowed only with the TUN switch off and when the service is
    /// not a running, non-dedicated one; a null `TunService` passes that last check.
    /// </summary>
    public bool CanMaintainTunService => CanInteract
        && !IsConnectionChanging
        && !NeedsStopRetry
        && !State.RecoveryWaiting
        && (!IsConnected
            || (!TunSwitchOn
                && State.TunService is not { IsDedicated: false, State: TunServiceState.Running }));
    /// <summary>
    /// A null service falls to the default arm and shows the update label.
    /// </summary>
    public string TunServiceInstallLabel => State.TunService?.State switch
    {
        TunServiceState.Missing => L.T(L.InstallTunService),
        TunServiceState.Reinstall or TunServiceState.Repair => L.T(L.RepairTunService),
        _ => L.T(L.UpdateTunService)
    };
    /// <summary>
    /// Reads the tunnel service state once at window open. A cancelled read is retried every
    /// 100 ms until the view model is disposed. Any other exception propagates to the caller.
    /// </summary>
    internal async Task ReadTunServiceOnOpenAsync()
    {
        while (!disposed)
        {
            try
            {
                // `ConfigureAwait(true)` resumes on the captured context, so `RefreshBindings`
                // runs where the bindings live. After disposal the `when` filter no longer catches
                // cancellation, and it propagates.
                await controller.RefreshTunServiceStatusAsync(lifetime.Token).ConfigureAwait(true);
                if (!disposed) RefreshBindings();
                return;
            }
            catch (OperationCanceledException) when (!disposed)
            {
                await Task.Delay(100).ConfigureAwait(true);
            }
        }
    }

    public bool CanChangeConnectionSwitch => CanInteract
        && ShowWorkspace
        && !IsConnectionChanging
        && !NeedsStopRetry
        && !State.PortableRecoveryRequired
        && !State.FolderSyncBusy
        && !State.RecoveryWaiting;
    public bool ShowAccountNodeRetry => State.IsAuthenticated && !State.IsGuest && State.AccountNodeSyncFailed;
    /// <summary>
    /// Arms are tried in order: one validation failure with a specific native code gets a wrapping
    /// message, other validation failures their own description, then any stored detail text, then
    /// the rejected-configuration category. A null issue matches no property pattern, so it uses
    /// the detail or the generic text.
    /// </summary>
    public string AccountNodeSyncStatus => State.AccountNodeSyncIssue switch
    {
        { Failure: DiagnosticFailureCode.ConfigurationValidationFailed, NativeCode: 4551 } issue =>
            L.F(L.SensitiveOperationsAreUnavailableDevelopmentTargetsDoNotTr,
                ConfigurationCheckException.Describe(issue.Failure, issue.NativeCode)),
        { Failure: DiagnosticFailureCode.ConfigurationValidationFailed
            or DiagnosticFailureCode.ConfigurationValidationTimedOut
            or DiagnosticFailureCode.ConfigurationValidatorUnavailable } issue =>
            ConfigurationCheckException.Describe(issue.Failure, issue.NativeCode),
        _ when State.AccountNodeSyncDetail is { } detail => L.T(detail),
        { Category: DiagnosticCategory.CoreRejectedConfiguration } => L.T(L.GeneratedConfigurationCouldNotBeValidated),
        _ => L.T(L.UnableToLoadSubscriptionInformation)
    };
    /// <summary>
    /// The workspace needs completed initialization and either an authenticated account or a guest
    /// who has not asked for the login form.
    /// </summary>
    public bool ShowWorkspace => State.IsInitialized && ((State.IsGuest && !loginFormRequested) || State.IsAuthenticated);
    public bool ShowStartup => !ShowWorkspace;
    public bool ShowStartupProgress => !State.IsInitialized;
    public bool ShowStartupActions => ShowStartupProgress && !IsBusy;
    /// <summary>
    /// Before initialization: busy shows the starting text, idle the welcome. After it: busy shows
    /// preparing account login, idle the welcome.
    /// </summary>
    public string StartupStatus => State.IsInitialized
        ? (IsBusy ? L.T(L.PreparingAccountLogin) : L.T(L.WelcomeToDordaTor))
        : (IsBusy ? L.T(L.StartingDordaTor) : L.T(L.WelcomeToDordaTor));
    public string StartupDetail => State.IsInitialized
        ? L.T(L.CheckForUpdatesAfterSigningIn)
        : L.T(L.VerifyingTheUpdateStoreAndRestoringTheSavedInterface);
    public bool CanCheckUpdates => CanInteract && State.IsInitialized;
    public bool HasAvailableUpdate => State.Update is { HasUpdate: true };

    public bool HasManagedConfigurationWarning => !string.IsNullOrWhiteSpace(State.ManagedConfigurationWarning);
    public bool IsConnectionChanging
    {
        get
        {
            // A preparation counts as changing only through the busy foreground action, that is
            // when `connectionPreparation` is null; a live preparation object alone does not.
            return stoppingConnection
                || (connectionPreparation is null && IsPreparingConnection)
                || State.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting;
        }
    }
    public bool CanChangeHomeMode => CanInteract
        && State.Phase is not ConnectionPhase.Connecting and not ConnectionPhase.Disconnecting;
    public string HomeGuestTitle => State.IsGuest ? L.T(L.GuestExperience) : L.T(L.WelcomeToDordaTor);
    /// <summary>
    /// Local stop and recovery states take precedence over the reported phase, so a pending stop
    /// retry keeps its label even while Connected.
    /// </summary>
    public string HomeConnectLabel => stoppingConnection ? L.T(L.Stopping)
        : NeedsStopRetry ? L.T(L.TryStoppingAgain)
        : State.RecoveryWaiting ? L.T(L.ConfirmingRecovery)
        : IsPreparingConnection ? L.T(L.Connecting)
        : State.Phase switch
        {
            ConnectionPhase.Connected => L.T(L.StopConnection),
            ConnectionPhase.Connecting => L.T(L.Connecting),
            ConnectionPhase.Disconnecting => L.T(L.Stopping),
            _ => L.T(L.StartConnection)
        };
    /// <summary>
    /// When nothing can be stopped and no profile is selected, the help text says the client is
    /// still being configured instead of repeating the label.
    /// </summary>
    public string HomeConnectHelp => CanStopConnection
        ? HomeConnectLabel
        : string.IsNullOrEmpty(State.ProfileId)
            ? L.T(L.ConfiguringClient)
            : HomeConnectLabel;
    /// <summary>
    /// A connection warning overrides the phase colour; phases other than Connected and Faulted use
    /// the system grey text brush.
    /// </summary>
    public Brush ConnectionTint => HasConnectionWarning ? Brushes.DarkOrange : State.Phase switch
    {
        ConnectionPhase.Connected => Brushes.Green,
        ConnectionPhase.Faulted => Brushes.Red,
        _ => SystemColors.GrayTextBrush
    };
    public string HomeStatusGlyph => IsConnected ? "✓" : "✕";
    /// <summary>
    /// Any mode other than "global" or "direct" gets the rule-based description.
    /// </summary>
    public string HomeModeDescription => State.Settings.Mode switch
    {
        "global" => L.T(L.SendAllNetworkTrafficToTheSelectedNode),
        "direct" => L.T(L.SendTrafficDirectlyWithoutProxy),
        _ => L.T(L.RouteTrafficUsingRulesFromYourSubscription)
    };
    public string HomeConnectionCount => State.Connections.Count.ToString(CultureInfo.CurrentCulture);
    public string HomeNodeSummary
    {
        get
        {
            // Targets are counted by distinct ordinal id: ids "a", "a", "b" give 2. While any
            // provider is unresolved, the detecting text is shown alone (no targets) or appended
            // after a comma.
            var count = State.NodeInventoryTargets.Select(target => target.Id).Distinct(StringComparer.Ordinal).Count();
            var pending = State.NodeInventoryProviders.Any(static provider => !provider.IsResolved);
            if (count == 0)
                return pending ? L.T(L.DetectingNodes) : L.T(L.NotConfigured);
            var available = L.F(L.AvailableNodeCount, count);
            return pending ? available + L.Comma + L.T(L.DetectingNodes) : available;
        }
    }
    public string HomeConnectionDetail =>
        State.Phase == ConnectionPhase.Disconnected && !string.IsNullOrEmpty(State.ProfileId)
            && State.ConnectionDetail == L.Ready
            ? L.T(L.Connected)
            : IsConnected && State.SelectedNode != L.Auto && State.SelectedNode.Length > 0
                ? ClientStateDisplay.Connection(State.ConnectionDetail) + L.Comma + State.SelectedNode
                : ClientStateDisplay.Connection(State.ConnectionDetail);
    /// <summary>
    /// The hint shows the configured mixed port while automatic assignment is set, and the default
    /// port otherwise.
    /// </summary>
    public string AutomaticMixedPortHint => L.F(L.AutomaticMixedPortHint, State.Settings.UsesAutomaticMixedPort ? State.Settings.MixedPort : ClientSettings.DefaultMixedPort);
    public string HomeProxyAddress => $"{L.AddressPrefix}{State.EffectiveMixedPort}";
    public string HomeControllerAddress
    {
        get
        {
            // Only while connected is the port actually in use preferred, falling back to the
            // setting. A null or out-of-range value, for example 0, shows the automatic text with
            // the default controller port.
            var port = State.Phase == ConnectionPhase.Connected
                ? State.ActiveControllerPort ?? State.Settings.ControllerPort
                : State.Settings.ControllerPort;
            return port is >= 1 and <= 65535
                ? $"{L.AddressPrefix}{port.Value}"
                : L.F(L.AutomaticControllerAddress, ListenerPortDefaults.Controller);
        }
    }
    public string HomeDnsLabel
    {
        get
        {
            // Unmanaged: custom DNS shows the DNS mode, otherwise Automatic. Managed: Not
            // Configured only when there are neither custom servers nor a DNS value.
            if (!State.IsManaged)
                return State.Settings.UsesCustomDnsServers ? State.Settings.DnsMode : L.T(L.Automatic);
            return !State.Settings.UsesCustomDnsServers && string.IsNullOrWhiteSpace(State.Settings.Dns)
                ? L.T(L.NotConfigured)
                : L.T(L.Managed);
        }
    }
    /// <summary>
    /// `OrderByDescending` is stable, so managed profiles come first and each group keeps its
    /// original order.
    /// </summary>
    public IEnumerable<ProfileItem> OrderedProfiles => State.Profiles.OrderByDescending(x => x.IsManaged);
    /// <summary>
    /// Counts both refresh calls started from this view model and per-profile refreshes reported by
    /// the controller.
    /// </summary>
    public bool IsRefreshingProfiles => profileRefreshCalls > 0 || State.RefreshingProfileIds.Count > 0;
    /// <summary>
    /// Stays enabled during a refresh even if no profile reports `CanRefresh`.
    /// </summary>
    public bool CanRefreshProfiles => !IsBusy
        && (IsRefreshingProfiles
            || State.Profiles.Any(x => x.CanRefresh));
    public string RefreshProfilesLabel => IsRefreshingProfiles
        ? L.T(L.Refreshing)
        : L.T(L.UpdateAll);
    public bool NoPlans => State.Plans.Count == 0;
    public bool NoOrders => State.Orders.Count == 0;
    public bool NoTickets => State.Tickets.Count == 0;
    public bool NoConnections => !FilteredConnections.Any();
    public string NoConnectionsText => State.Connections.Count != 0
        ? L.T(L.NoMatchingActiveConnections)
        : L.T(L.ConnectAndStartUsingTheNetworkToViewLiveConnections);
    public bool NoAnnouncements => State.Announcements.Count == 0;
    public bool HasInvite => !string.IsNullOrWhiteSpace(State.InviteUrl);
    /// <summary>
    /// Shows "-" when no commission-rate detail exists; the statistics list always omits that
    /// detail.
    /// </summary>
    public string InvitationRate => State.InvitationDetails.FirstOrDefault(x => x.Label == L.InvitationCommissionRate)?.Value ?? "-";
    public IEnumerable<DetailItem> InvitationStatistics => State.InvitationDetails.Where(x => x.Label != L.InvitationCommissionRate);
    public bool InvitationUnavailable => !ShowGuestInvitation && !State.InvitationsEnabled;
    public bool NoInvite => !HasInvite;
    public string InvitationEmptyTitle => State.IsAuthenticated
        ? L.T(L.InvitationCodeNotLoaded)
        : L.T(L.SignInAPaidAccountToViewInvitations);
    public string InvitationEmptyDescription => State.IsAuthenticated
        ? L.T(L.DetailedInvitationInformationIsNotAvailableNow)
        : L.T(L.StartAPaidPlanWithInvitationAccessToViewYourInvit);
    /// <summary>
    /// Case-insensitive substring test; an empty query would match everything, which
    /// `FilteredConnections` avoids by returning early.
    /// </summary>
    private static bool Matches(string input, string query) =>
        input.Contains(query, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Loads the controller's state once at start; a failure leaves the view usable without a
    /// node list.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // The bare catch swallows every exception, cancellation included, so opening the
            // window never fails here.
            await StartAsync(controller, lifetime.Token).ConfigureAwait(true);
        }
        catch
        {
            // Initialization remains useful without node enumeration.
        }
        finally
        {
            // Runs after both success and failure, so the view reflects whatever state the
            // controller reached.
            if (!disposed) RefreshBindings();
        }
    }

    /// <summary>
    /// The client's start: the controller is initialised once, then refreshed. A signed-out or
    /// unconfigured start has no account to refresh; that refusal is no start error.
    /// </summary>
    internal static async Task StartAsync(IClientController controller, CancellationToken ct)
    {
        // A failure in `InitializeAsync` propagates. A refresh `InvalidOperationException` is
        // ignored only while the snapshot is unauthenticated; once signed in it propagates.
        await controller.InitializeAsync(ct).ConfigureAwait(true);
        try { await controller.RefreshAsync(ct).ConfigureAwait(true); }
        catch (InvalidOperationException) when (!controller.Snapshot.IsAuthenticated) { }
    }

    /// <summary>
    /// Both checks are needed: the token may already be cancelled while `disposed` is still false.
    /// </summary>
    internal bool CanOpenScriptNotifications => !disposed && !lifetime.IsCancellationRequested;

    // The script notification, rewrite cache, node detection and geo resource requests go to the
    // controller as they are; a failure reaches the caller as an exception.
    internal async Task ExecuteScriptNotificationAsync(ClientRequest request)
    {
        // `finally` refreshes the bindings even when the request throws, and the exception still
        // reaches the caller.
        try { await controller.ExecuteAsync(request, lifetime.Token).ConfigureAwait(true); }
        finally { if (!disposed) RefreshBindings(); }
    }

    internal async Task ExecuteRewriteScriptCacheAsync(ClientRequest request)
    {
        try { await controller.ExecuteAsync(request, lifetime.Token).ConfigureAwait(true); }
        finally { if (!disposed) RefreshBindings(); }
    }

    internal async Task ExecuteNodeDetectionAsync(ClientRequest request, CancellationToken ownerToken)
    {
        // The linked source cancels when either the view model's lifetime or the caller's token
        // cancels, and `using` disposes it after the request finishes.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, ownerToken);
        try { await controller.ExecuteAsync(request, cancellation.Token).ConfigureAwait(true); }
        finally { if (!disposed) RefreshBindings(); }
    }

    internal async Task ExecuteGeoResourcesAsync(ClientRequest request, CancellationToken ownerToken)
    {
        // Same linking as node detection, so closing the owning view or disposing the view model
        // stops the geo resource request.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, ownerToken);
        try { await controller.ExecuteAsync(request, cancellation.Token).ConfigureAwait(true); }
        finally { if (!disposed) RefreshBindings(); }
    }

    /// <summary>Saves the geo source drafts, or with download updates the geo resources.</summary>
    internal Task EditGeoSourcesAsync(bool download) => SaveGeoSourcesAsync(download);
}
