/*
 * Presents the client's state to WPF bindings by wrapping an IClientController, whose Snapshot is
 * read fresh as State on every property access. The constructor subscribes ControllerChanged to
 * the controller's Changed event. Most properties are derived: the Can* gates combine local flags
 * such as busy, testing and latencyCancelling with snapshot flags, so one operation in progress
 * disables the others. Setters store local drafts or selections and raise PropertyChanged through
 * Notify or RefreshBindings, so dependent bindings re-read. Geo-source edits stay in draft fields
 * that shadow the saved settings until they match again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Cancelled to end the object's lifetime; ProxyRecoveryLifetimeActive checks it together with
    /// disposed, and ProxyRecoveryLifetime hands out its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly IClientController controller;
    private readonly Dispatcher dispatcher;
    private string nodeSearch = "";
    private string connectionSearch = "";
    private string requestedNodeGroup = "";
    private string nodeRowsLanguage = "";
    private NodeItem[] memberRows = [];
    private NodeItem[] inventoryRows = [];
    private readonly ObservableCollection<NodeItem> visibleNodeRows = [];
    /// <summary>
    /// Keyed by reference, so two NodeItem rows that compare equal by value still map to their own
    /// inventory targets.
    /// </summary>
    private readonly Dictionary<NodeItem, NodeInventoryTarget?> nodeRowTargets = new(ReferenceEqualityComparer.Instance);
    private int selectedPage;
    private int selectedAccountSection;
    private bool busy;
    private bool disposed;
    private bool stoppingConnection;
    private bool stopRetry;
    private CancellationTokenSource? foregroundCancellation;
    private CancellationTokenSource? connectionPreparation;
    private ClientAction? foregroundAction;
    private long foregroundGeneration;
    private bool testing;
    private bool refreshingNodeSources;
    /// <summary>
    /// Holds the (account identity, profile id) pair of a manual node update; readers compare it
    /// with the current State, so an update started for another account or profile does not show as
    /// active.
    /// </summary>
    private (string, string)? manualNodeUpdate;
    /// <summary>
    /// Feedback is shown only while its account, profile and outcome still match the current State;
    /// see NodeSourceRefreshStatus.
    /// </summary>
    private (string, string, string, object?, string)? nodeUpdateFeedback;
    private ClientAction? preparingAction;
    private int profileRefreshCalls;
    private CancellationTokenSource? latencyCancellation;
    private CancellationTokenSource? mainLatencyCancellation;
    private CancellationTokenSource? inventoryCancellation;
    private bool inventoryPending;
    private Task<bool>? latencyCancelRun;
    private bool latencyCancelling;
    private (string, string, string)? latencyScope;
    private (string, string, string)? inventoryScope;
    private string? error;
    private string? localErrorKey;
    private string? message;
    private (string, string)? localizedMessage;
    private string? geoUrlsDraft;
    private string? geoIntervalDraft;
    private int? geoAutoDraft;
    private ClientSnapshot? geoDraftScope;
    private ClientSnapshot? geoRequestScope;
    private ClientSettings? geoSavedSettings;
    private CancellationTokenSource? geoSourceCancellation;
    private bool loginFormRequested;
    private ClientSnapshot? inboundDraftScope;
    private ClientSettings? inboundSavingSettings;
    private ClientSnapshot? inboundRequestScope;
    private CancellationTokenSource? inboundCancellation;
    private bool? preserveInboundDraft;
    private string? listenersDraft;
    private bool showAllGroupMembers;
    private (string Account, string Profile, string Mode)? nodeGroupScope;
    private ClientSnapshot? nodeRowsState;
    private string? nodeRowsGroup;
    private bool selectingNode;

    /// <summary>
    /// Application.Current is dereferenced here, so the view model must be created after the WPF
    /// Application exists; the UI dispatcher is captured once.
    /// </summary>
    public MainViewModel(IClientController controller)
    {
        this.controller = controller;
        dispatcher = Application.Current.Dispatcher;
        controller.Changed += ControllerChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Never cached: each read goes back to the controller, so derived properties always reflect
    /// the newest snapshot.
    /// </summary>
    public ClientSnapshot State => controller.Snapshot;
    /// <summary>
    /// Null unless the controller is the concrete Runtime.ClientController.
    /// </summary>
    internal Client.Runtime.RequestRouteMemory? DownloadRoutes =>
        (controller as Client.Runtime.ClientController)?.DownloadRoutes;

    internal Func<CancellationToken, Task<bool>>? PrepareConnectionAsync { get; set; }

    /// <summary>
    /// The label key changes once the summary carries an estimated reset start, matching the window
    /// format that AccountTrafficReset then returns.
    /// </summary>
    public string AccountTrafficResetLabel =>
        L.T(State.SubscriptionSummary?.EstimatedResetStart is null
            ? "account.trafficReset"
            : "account.trafficResetWindow");

    /// <summary>
    /// Tries three sources in order: an estimated start gives a two-day window, a day count gives a
    /// formatted phrase, otherwise the raw account detail is converted.
    /// </summary>
    public string AccountTrafficReset
    {
        get
        {
            if (State.SubscriptionSummary?.EstimatedResetStart is { } start)
            {
                // GetCultureInfo throws CultureNotFoundException if L.CurrentLanguage is not a
                // known culture name.
                var culture = CultureInfo.GetCultureInfo(L.CurrentLanguage);
                // The window runs from the start day to the following day, both formatted as
                // yyyy-MM-dd.
                return start.ToString("yyyy-MM-dd", culture) + " - " +
                       start.AddDays(1).ToString("yyyy-MM-dd", culture);
            }
            if (State.SubscriptionSummary?.TrafficResetDays is { } days)
                return L.F("account.trafficResetDays", days);
            // Falls back to "-" when no detail with the label "account.trafficReset" exists.
            return DetailValueConverter.Reset(
                State.AccountDetails.FirstOrDefault(item => item.Label == "account.trafficReset")?.Value ?? "-");
        }
    }

    /// <summary>
    /// True before initialization and while a login, guest login or logout is the foreground
    /// action.
    /// </summary>
    internal bool IsChangingAnnouncementAccount =>
        !State.IsInitialized ||
        foregroundAction is ClientAction.Login or ClientAction.LoginGuest or ClientAction.Logout;

    public int SelectedAccountSection
    {
        get => selectedAccountSection;
        set
        {
            if (value == selectedAccountSection) return;
            selectedAccountSection = value;
            Notify(nameof(SelectedAccountSection));
        }
    }

    /// <summary>
    /// Page indexes follow PageTitle's array: 1 is the node list, and any value other than 5 drops
    /// a pending login-form request.
    /// </summary>
    public int SelectedPage
    {
        get => selectedPage;
        set
        {
            if (selectedPage == value) return;
            // Computed before selectedPage is overwritten, because it needs the old page.
            bool leavingNodes = selectedPage == 1 && value != 1;
            selectedPage = value;
            // Clearing the flag changes which top-level surfaces are visible, so every binding
            // that depends on it is notified.
            if (value != 5 && loginFormRequested)
            {
                loginFormRequested = false;
                Notify(nameof(ShowWorkspace));
                Notify(nameof(ShowStartup));
                Notify(nameof(ShowOrdinaryProxyEntry));
                Notify(nameof(CanOpenProxyRecovery));
                Notify(nameof(ShowProxyRecoveryErrorEntry));
                Notify(nameof(ProxyRecoveryLifetimeActive));
            }
            // Leaving the node page cancels the main latency run.
            if (leavingNodes) CancelMainLatency();
            Notify(nameof(SelectedPage));
            Notify(nameof(PageTitle));
            Notify(nameof(SelectedNodePage));
        }
    }

    /// <summary>
    /// Out-of-range pages are clamped: 9 shows the last title (index 7), -1 shows the first.
    /// </summary>
    public string PageTitle =>
        new[] {
            L.T("nav.current"),
            L.T("nodes.title"),
            L.T("profiles.title"),
            L.T("nav.announcements"),
            L.T("menu.name"),
            L.T("updates.title"),
            L.T("logs.title"),
            L.T("help.title")
        }[Math.Clamp(SelectedPage, 0, 7)];

    /// <summary>
    /// Also reports busy while a connection stop is in progress; the setter only writes busy and
    /// refreshes bindings, even when the value is unchanged.
    /// </summary>
    public bool IsBusy
    {
        get => busy || stoppingConnection;
        private set
        {
            busy = value;
            RefreshBindings();
        }
    }

    /// <summary>
    /// True if either the local flag or the controller snapshot reports a latency test.
    /// </summary>
    public bool IsTesting => testing || State.IsTestingLatency;

    public bool IsLoadingNodeInventory => inventoryPending || State.IsLoadingNodeInventory;

    /// <summary>
    /// Requires the snapshot's permission plus the absence of every other local or snapshot
    /// operation, including a latency cancel in flight.
    /// </summary>
    public bool CanLoadNodeInventory =>
        State.CanLoadNodeInventory && !IsBusy && !IsTesting && !IsLoadingNodeInventory &&
        !latencyCancelling && !IsRefreshingNodeSources && !IsRefreshingProfiles && !IsConnectionChanging &&
        !NeedsStopRetry && !State.RecoveryWaiting && !State.PortableRecoveryRequired &&
        !State.FolderSyncBusy;

    public bool IsRefreshingNodeSources => refreshingNodeSources || State.IsRefreshingNodeSources;

    /// <summary>
    /// Needs HTTP node sources, and the proxy must either be connected or the inventory loadable.
    /// </summary>
    public bool CanRefreshNodeSources =>
        !IsBusy && !IsTesting && !IsLoadingNodeInventory && !latencyCancelling && !IsRefreshingNodeSources &&
        State.HasHttpNodeSources && (State.Phase == ConnectionPhase.Connected || CanLoadNodeInventory);

    private bool IsSelectedProfileRefreshing =>
        State.RefreshingProfileIds.Contains(State.ProfileId);

    /// <summary>
    /// Covers both the preparation step and the busy foreground run of SetTunEnabled.
    /// </summary>
    public bool IsChangingTun =>
        preparingAction == ClientAction.SetTunEnabled ||
        busy && foregroundAction == ClientAction.SetTunEnabled;

    /// <summary>
    /// Any one of five conditions counts; the last one covers a signed-in, non-guest account whose
    /// node sync has neither finished nor failed.
    /// </summary>
    public bool IsRefreshingNodes
    {
        get
        {
            var manual = manualNodeUpdate;
            var account = State.AutomationAccountIdentity;
            var profileId = State.ProfileId;
            // When manual is null this comparison is false, so only a pending update for the
            // current account and profile counts.
            return manual == (account, profileId) ||
                   IsSelectedProfileRefreshing ||
                   IsRefreshingNodeSources ||
                   busy && foregroundAction == ClientAction.RefreshSubscription ||
                   (State.IsAuthenticated && !State.IsGuest && !State.IsAccountReady &&
                    !State.AccountNodeSyncFailed);
        }
    }

    /// <summary>
    /// The skeleton only replaces an empty list with no search text; a search with no results keeps
    /// the normal empty view.
    /// </summary>
    public bool ShowNodeLoadingSkeleton =>
        (IsRefreshingNodes || IsLoadingNodeInventory) && string.IsNullOrWhiteSpace(NodeSearch) && NoNodes;

    /// <summary>
    /// While the selected profile refreshes, only IsBusy blocks. Otherwise no manual update may be
    /// pending, and either an account subscription update is possible, a refreshable profile passes
    /// the full idle check, or the node-source gate applies.
    /// </summary>
    public bool CanRefreshSelectedNodes =>
        IsSelectedProfileRefreshing
            ? !IsBusy
            : manualNodeUpdate is null &&
              (CanUpdateAccountSubscription ||
               (State.Profiles.FirstOrDefault(p => p.Id == State.ProfileId)?.CanRefresh == true
                   ? !IsBusy && !IsTesting && !IsLoadingNodeInventory && !latencyCancelling &&
                     !IsRefreshingNodeSources && !IsRefreshingProfiles && !IsConnectionChanging &&
                     !NeedsStopRetry && !State.RecoveryWaiting && !State.PortableRecoveryRequired &&
                     !State.FolderSyncBusy
                   : CanRefreshNodeSources));

    public string RefreshNodeSourcesLabel =>
        !IsSelectedProfileRefreshing
            ? IsRefreshingNodeSources ? L.T("nodes.updatingSource") : L.T("nodes.updateSource")
            : L.T("profiles.TRANSIENT");

    /// <summary>
    /// Priority: a pending manual update, then matching stored feedback, then the live status from
    /// CurrentNodeSourceStatus.
    /// </summary>
    public string NodeSourceRefreshStatus
    {
        get
        {
            var manual = manualNodeUpdate;
            var account = State.AutomationAccountIdentity;
            var profileId = State.ProfileId;
            if (manual is not null && manual == (account, profileId))
                return L.T("nodes.ACCOUNT_UPDATE_ACTIVE");
            if (!IsSelectedProfileRefreshing && !IsRefreshingNodeSources &&
                nodeUpdateFeedback is var (feedbackAccount, feedbackProfile, Localize, outcome, text) &&
                feedbackAccount == State.AutomationAccountIdentity &&
                feedbackProfile == State.ProfileId &&
                outcome == CurrentNodeRefreshOutcome &&
                State.Profiles.Any(p => p.Id == feedbackProfile))
            {
                // An empty feedback text yields an empty status without going through L.T.
                return text.Length == 0 ? "" : L.T(text);
            }
            return CurrentNodeSourceStatus;
        }
    }

    /// <summary>
    /// Typed as object, so the feedback check's == is reference equality: stored feedback shows
    /// only while this same result instance is still current.
    /// </summary>
    private object? CurrentNodeRefreshOutcome =>
        State.Profiles.FirstOrDefault(p => p.Id == State.ProfileId)?.CanRefresh == true
            ? (object?)
              State.ProfileRefreshResults.LastOrDefault(r => r.ProfileId == State.ProfileId)
            : State.NodeSourceRefresh;

    /// <summary>
    /// Order matters: an active profile refresh beats a stored profile result, which beats an
    /// active source refresh, which beats the last source outcome.
    /// </summary>
    private string CurrentNodeSourceStatus
    {
        get
        {
            if (IsSelectedProfileRefreshing)
                return L.T("nodes.UNMANAGED_CONFIGURATION_READING");
            if (State.Profiles.FirstOrDefault(p => p.Id == State.ProfileId)?.CanRefresh == true &&
                State.ProfileRefreshResults.Any(x => x.ProfileId == State.ProfileId))
                return new ProfileRefreshPresentation().Convert(
                    [State.ProfileId, State], typeof(string), "",
                    System.Globalization.CultureInfo.InvariantCulture).ToString() ?? "";
            if (IsRefreshingNodeSources)
                return State.Phase == ConnectionPhase.Disconnected
                    ? L.T("nodes.SAVE_AFTER_SWITCH")
                    : L.T("nodes.RECORD_SOURCE_OPERATION");
            // Patterns are tried top-down, so a failure naming its source is formatted before the
            // generic failure case can match.
            return State.NodeSourceRefresh switch
            {
                null => "",
                { Outcome: NodeSourceRefreshOutcome.Updated } result =>
                    L.F("nodes.SOURCES_UPDATED", result.SourceCount),
                { Outcome: NodeSourceRefreshOutcome.Unchanged } =>
                    L.T("nodes.DESTINATION_CONFIGURATION_CHANGED"),
                { Outcome: NodeSourceRefreshOutcome.Failed, FailedSource: { } failed } =>
                    L.F("nodes.CONFIG_UPDATE_FAILED", failed),
                { Outcome: NodeSourceRefreshOutcome.Failed } =>
                    L.T("nodes.CONFIG_UPDATE_FAILED_GENERIC"),
                { Outcome: NodeSourceRefreshOutcome.Restored } =>
                    L.T("nodes.CONFIG_UPDATE_FAILED_RESTORED"),
                { Outcome: NodeSourceRefreshOutcome.RecoveryFailed } =>
                    State.Phase == ConnectionPhase.Connected
                        ? L.T("nodes.SAVE_COMPLETED_PROXY_CHECK_FAILED")
                        : L.T("nodes.PROXY_CHECK_FAILED"),
                _ => L.T("nodes.CONFIG_UPDATE_UNKNOWN")
            };
        }
    }

    /// <summary>
    /// Same idle rule as inventory loading, but gated by the snapshot's CanTestLatency.
    /// </summary>
    public bool CanTestLatency =>
        State.CanTestLatency && !IsBusy && !IsTesting && !IsLoadingNodeInventory &&
        !latencyCancelling && !IsRefreshingNodeSources && !IsRefreshingProfiles &&
        !IsConnectionChanging && !NeedsStopRetry && !State.RecoveryWaiting &&
        !State.PortableRecoveryRequired && !State.FolderSyncBusy;

    /// <summary>
    /// While a test runs, the gate checks only cancelling, busy, inventory loading and the
    /// snapshot's stop-retry flag; otherwise it equals CanTestLatency.
    /// </summary>
    public bool CanToggleLatency =>
        IsTesting
            ? !latencyCancelling && !IsBusy && !IsLoadingNodeInventory && !State.NeedsStopRetry
            : CanTestLatency;

    public string TestLatencyLabel => L.T("nodes.TEST_LATENCY");

    /// <summary>
    /// Empty when idle; cancelling wins over the connection-based text, and offline text is used
    /// when the test is offline or the proxy is not connected.
    /// </summary>
    public string LatencyStatus
    {
        get
        {
            if (!IsTesting)
                return "";
            return latencyCancelling
                ? L.T("nodes.CANCELING")
                : State.IsOfflineLatency || State.Phase != ConnectionPhase.Connected
                ? L.T("nodes.TESTING_OFFLINE")
                : L.T("nodes.TESTING_CONNECTED");
        }
    }

    public bool CanInteract => !IsBusy;

    public bool CanOpenGeoResources =>
        !IsBusy && State.CanManageGeoResources && !State.GeoResourcesBusy;

    /// <summary>
    /// Reads the saved setting until a draft exists; the first edit records the snapshot it started
    /// from, and later edits keep that scope because of ??=.
    /// </summary>
    public string GeoUrlsDraft
    {
        get => geoUrlsDraft ?? State.Settings.GeoUrls;
        set
        {
            // Edits after disposal and edits that change nothing are ignored.
            if (disposed || GeoUrlsDraft == value) return;
            geoDraftScope ??= State;
            geoUrlsDraft = value;
            RefreshBindings();
        }
    }

    /// <summary>
    /// Maps the saved nullable flag to a choice: null is 0, true is 1, false is 2.
    /// </summary>
    public int GeoAutoUpdateChoice
    {
        get => geoAutoDraft ?? State.Settings.GeoAutoUpdate switch
        {
            null => 0,
            true => 1,
            false => 2
        };
        set
        {
            // Values outside 0 to 2 are silently rejected.
            if (disposed || value is < 0 or > 2 || value == GeoAutoUpdateChoice) return;
            geoDraftScope ??= State;
            geoAutoDraft = value;
            RefreshBindings();
        }
    }

    public string GeoUpdateIntervalDraft
    {
        // Formatted with the invariant culture so it compares exactly with the text
        // GeoUrlsHaveChanges builds.
        get => geoIntervalDraft ?? State.Settings.GeoUpdateInterval?.ToString(CultureInfo.InvariantCulture) ?? "";
        set
        {
            if (disposed || value == GeoUpdateIntervalDraft) return;
            geoDraftScope ??= State;
            geoIntervalDraft = value;
            RefreshBindings();
        }
    }

    /// <summary>
    /// Compares each draft with the saved setting, so typing a value back to the saved one reports
    /// no change even though the draft field stays set.
    /// </summary>
    public bool GeoUrlsHaveChanges =>
        GeoUrlsDraft != State.Settings.GeoUrls ||
        GeoAutoUpdateChoice != (State.Settings.GeoAutoUpdate switch
        {
            null => 0,
            true => 1,
            false => 2
        }) || GeoUpdateIntervalDraft != (State.Settings.GeoUpdateInterval?
            .ToString(CultureInfo.InvariantCulture) ?? "");

    /// <summary>
    /// Saving needs a pending change; updating needs no pending change and metadata not marked
    /// invalid; both wait while a geo-source request is in flight.
    /// </summary>
    public bool CanSaveGeoSources =>
        CanOpenGeoResources && geoSourceCancellation is null && GeoUrlsHaveChanges;

    public bool CanUpdateGeoSources =>
        CanOpenGeoResources && geoSourceCancellation is null && !GeoUrlsHaveChanges &&
        State.GeoResources is not { MetadataInvalid: true };

    public string GeoSourcesStatus =>
        ClientStateDisplay.Geo(State.GeoResourceStatus);

    public string GeoSourceInputStatus =>
        !GeoUrlsHaveChanges ? L.T("geo.hint") : L.T("geo.applyHint");

    /// <summary>
    /// Reset to false whenever Error is set, so the ordinary-proxy entry needs a fresh offer after
    /// each new error.
    /// </summary>
    private bool offerOrdinaryProxy;
    public bool CanOpenProxyRecovery =>
        ProxyRecoveryLifetimeActive && !IsBusy && !State.ProxyRecoveryBusy;

    public bool ShowOrdinaryProxyEntry =>
        offerOrdinaryProxy && HasError && !IsBusy && !IsConnected && !NeedsStopRetry;

    /// <summary>
    /// Shown only for errors raised before the client is initialized.
    /// </summary>
    public bool ShowProxyRecoveryErrorEntry => !State.IsInitialized && HasError;

    internal bool ProxyRecoveryLifetimeActive =>
        !disposed && !lifetime.IsCancellationRequested;
    internal CancellationToken ProxyRecoveryLifetime => lifetime.Token;

    /// <summary>
    /// Needs an initialized, unmanaged client whose selected profile is unmanaged, at least one
    /// inventory target, and a detection that can start, is running or needs cleanup.
    /// </summary>
    public bool CanOpenNodeDetection =>
        !IsBusy && State.IsInitialized && !State.IsManaged &&
        State.Profiles.Any(p => p.Id == State.ProfileId && !p.IsManaged) &&
        State.NodeInventoryTargets.Count > 0 &&
        !IsConnectionChanging && !State.RecoveryWaiting && !State.PortableRecoveryRequired &&
        !State.FolderSyncBusy && (State.CanStartNodeDetection || State.NodeDetection.IsRunning ||
                                  State.NodeDetection.CleanupRequired);

    /// <summary>
    /// A localization key takes precedence over the raw text; the setter discards any key, so the
    /// raw value wins afterwards.
    /// </summary>
    public string Error
    {
        get => localErrorKey is null ? error : L.T(localErrorKey);
        private set
        {
            localErrorKey = null;
            offerOrdinaryProxy = false;
            error = value;
            Notify(nameof(Error));
            Notify(nameof(HasError));
            Notify(nameof(ShowOrdinaryProxyEntry));
            Notify(nameof(ShowProxyRecoveryErrorEntry));
        }
    }
    public bool HasError => !string.IsNullOrWhiteSpace(Error);
    /// <summary>
    /// A (key, suffix) pair is rendered as the key's text followed by the suffix; setting raw text
    /// clears the pair.
    /// </summary>
    public string Message
    {
        get
        {
            var localized = localizedMessage;
            return localized is var (key, suffix)
                ? L.T(key) + suffix
                : message;
        }
        private set
        {
            localizedMessage = null;
            message = value;
            Notify(nameof(HasMessage));
            Notify(nameof(MessageGlyph));
        }
    }
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    public bool LoggedOut => !State.IsAuthenticated;
    /// <summary>
    /// Signed-in users see their name; guests and signed-out users get fixed labels.
    /// </summary>
    public string AccountLabel => State.IsAuthenticated
        ? State.UserName
        : State.IsGuest ? L.T("app.USER_PROFILE") : L.T("menu.account.notLoggedIn");
    public bool HasSystemProxyIssue => !string.IsNullOrWhiteSpace(State.SystemProxyIssue);
    public bool ShowSystemProxyRetry => NeedsStopRetry || State.OfferSystemProxyRetry;
    /// <summary>
    /// Warns when a stop must be retried, or when connected with a system proxy issue while TUN is
    /// off.
    /// </summary>
    private bool HasConnectionWarning => NeedsStopRetry ||
                                         IsConnected && HasSystemProxyIssue && !State.Settings.TunEnabled;
    /// <summary>
    /// Priority: stop retry, then a retry in progress, then an externally changed proxy, then the
    /// plain retry label.
    /// </summary>
    public string SystemProxyRetryLabel => NeedsStopRetry
        ? L.T("connection.STOP")
        : State.SystemProxyRetryBusy
            ? L.T("proxyIssue.retrying")
            : State.SystemProxyChangedExternally
                ? L.T("proxyIssue.changedExternally")
                : L.T("proxyIssue.retry");
    /// <summary>
    /// In stop-retry mode the retry button stops the connection, so it reuses CanStopConnection.
    /// </summary>
    public bool CanRetrySystemProxy => NeedsStopRetry ? CanStopConnection
        : !IsBusy && !State.PortableRecoveryRequired && State.CanRetrySystemProxy;
    /// <summary>
    /// Same priority as HasConnectionWarning: the stop-retry text first, then the proxy issue text,
    /// then the phase; any phase not listed falls to the offline label.
    /// </summary>
    public string ConnectionLabel => NeedsStopRetry
        ? L.T("connection.NEED_STOP")
        : IsConnected && HasSystemProxyIssue && !State.Settings.TunEnabled
            ? L.T("connection.proxyIssue")
            : State.Phase switch
            {
                ConnectionPhase.Connected => L.T("connection.CONNECTED"),
                ConnectionPhase.Connecting => L.T("connection.STARTING"),
                ConnectionPhase.Disconnecting => L.T("connection.STOPPING"),
                ConnectionPhase.Faulted => L.T("connection.RECOVERED"),
                _ => L.T("connection.OFFLINE")
            };
}
