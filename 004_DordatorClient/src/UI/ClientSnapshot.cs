/*
 * Holds one immutable view of the client's whole state for the window: connection, system proxy,
 * account, nodes, profiles, purchases, tickets and settings. Producers make new snapshots from old
 * ones with `with` expressions, such as ApplyExecutionStatus, instead of changing one in place.
 * Computed members derive their answers from the stored values each time they are read, so they
 * always match the snapshot that carries them. The only hidden state is the pair of Notice and
 * LocalNoticeKey. Whichever of the two is assigned last decides what Notice returns.
 */
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Shared;

namespace Dordator.Client.UI;

/// <summary>
/// Being a record, two snapshots compare equal when every property and the notice field match. List
/// and dictionary properties compare by reference, not by their items.
/// </summary>
public sealed record ClientSnapshot
{
    /// <summary>The home page's text while no profile is chosen.</summary>
    internal const string WaitingMessage = "Waiting for a profile";
    /// <summary>
    /// Properties with no initializer start as null or false, and stay that way until a producer
    /// sets them in a new snapshot.
    /// </summary>
    public TunServiceInfo TunService { get; init; }
    public ProfileImportResult ProfileImportResult { get; init; }
    public ProxyRecoveryInfo ProxyRecovery { get; init; }
    public bool ProxyRecoveryBusy { get; init; }
    public DnsListenerIssue DnsListenerIssue { get; init; }
    public string SystemProxyIssue { get; init; }
    public bool SystemProxyRetryBusy { get; init; }
    public bool? SystemProxyActive { get; init; }
    public bool SystemProxyChangedExternally { get; init; }
    public bool OfferSystemProxyRetry { get; init; }
    /// <summary>
    /// Offers a retry only when all seven conditions hold together. For example, a connected
    /// snapshot with the system proxy enabled, a retry offered and an issue text still gives false
    /// while SystemProxyRetryBusy is set, or while a stop retry or a recovery wait is pending. An
    /// empty or null issue text also gives false.
    /// </summary>
    public bool CanRetrySystemProxy =>
        Phase == ConnectionPhase.Connected &&
        Settings.SystemProxyEnabled &&
        OfferSystemProxyRetry &&
        !string.IsNullOrEmpty(SystemProxyIssue) &&
        !SystemProxyRetryBusy &&
        !NeedsStopRetry &&
        !RecoveryWaiting;
    public bool IsInitialized { get; init; }
    public bool NeedsStopRetry { get; init; }
    public bool RecoveryWaiting { get; init; }
    public bool FolderSyncBusy { get; init; }
    public string FolderSyncStatus { get; init; }
    public string AutomationAccountIdentity { get; init; } = "";
    public PortableImportPreview PortablePreview { get; init; }
    public bool PortableRecoveryRequired { get; init; }
    public ConnectionPhase Phase { get; init; } = ConnectionPhase.Disconnected;
    /// <summary>
    /// L.T runs when the snapshot is created, so this default text stays in the language that was
    /// active then. A later language change does not alter it.
    /// </summary>
    public string ConnectionDetail { get; init; } = L.T("ClientSnapshotStatus.ReadyToConnect");
    public int? ActiveControllerPort { get; init; }
    public int? ActiveMixedPort { get; init; }
    /// <summary>
    /// Prefers the port the running core reports. When ActiveMixedPort is null it falls back to
    /// Settings.MixedPort, which starts at ClientSettings.DefaultMixedPort.
    /// </summary>
    public int EffectiveMixedPort => ActiveMixedPort ?? Settings.MixedPort;
    /// <summary>
    /// Unlike EffectiveMixedPort, this gives a port only while connected, and only if the reported
    /// port is a valid TCP port. Connected with ActiveMixedPort 8080 gives 8080. Connected with 0,
    /// or with null, gives null. Disconnected always gives null.
    /// </summary>
    public int? ConnectedProxyPort => Phase == ConnectionPhase.Connected && ActiveMixedPort is >= 1 and <= 65535
        ? ActiveMixedPort
        : null;
    public bool IsAuthenticated { get; init; }
    public bool IsAccountReady { get; init; }
    public bool AccountNodeSyncFailed { get; init; }
    internal DiagnosticEvent AccountNodeSyncIssue { get; init; }
    internal string AccountNodeSyncDetail { get; init; }
    internal ProfileRefreshOutcome? AccountNodeUpdateOutcome { get; init; }
    public bool RememberLogin { get; init; }
    public string AuthenticationStorageWarning { get; init; }
    public bool IsGuest { get; init; }
    public bool QuickStartCompleted { get; init; }
    public long? AvailableCommissionCents { get; init; }
    public WithdrawalOptions Withdrawal { get; init; }
    public CommissionMutationResult LastCommissionMutation { get; init; }
    public string UserName { get; init; } = "";
    public string Email { get; init; } = "";
    public string ProfileId { get; init; } = "";
    public bool IsManaged { get; init; }
    public bool HasHttpNodeSources { get; init; }
    public bool IsRefreshingNodeSources { get; init; }
    public bool CanTestLatency { get; init; }
    public bool CanStartNodeDetection { get; init; }
    /// <summary>
    /// Both node-detection members start as new instances, so a fresh snapshot never holds null for
    /// them.
    /// </summary>
    public NodeDetectionOptions NodeDetectionOptions { get; init; } = new();
    public NodeDetectionState NodeDetection { get; init; } = new();
    public GeoResourceSnapshot GeoResources { get; init; }
    public bool GeoResourcesBusy { get; init; }
    public bool CanManageGeoResources { get; init; }
    public string GeoResourceStatus { get; init; }
    public bool IsTestingLatency { get; init; }
    public bool IsOfflineLatency { get; init; }
    public NodeSourceRefreshResult NodeSourceRefresh { get; init; }
    public string ProfileName { get; init; } = L.T("ClientSnapshotUnsetProfile");
    public string SelectedNode { get; init; } = L.T("ClientSnapshotNoneSelected");
    /// <summary>
    /// The traffic texts show "-" until a producer assigns real values.
    /// </summary>
    public string UploadRate { get; init; } = "-";
    public string DownloadRate { get; init; } = "-";
    public string UploadTotal { get; init; } = "-";
    public string DownloadTotal { get; init; } = "-";
    public string TransferTotal { get; init; } = "-";
    public string SubscriptionName { get; init; } = L.T("ClientSnapshotDefaultSubscription");
    public string SubscriptionUsage { get; init; } = L.T("ClientSnapshotFallbackTrafficSummary");
    public SubscriptionSummary SubscriptionSummary { get; init; }
    public string InviteCode { get; init; } = "";
    public string InviteUrl { get; init; } = "";
    public string LastUpdated { get; init; } = L.T("ClientSnapshotNotUpdated");
    /// <summary>
    /// When set, Notice is looked up through L.T on every read, so the text follows the current
    /// language. Setting Notice clears this key.
    /// </summary>
    internal string LocalNoticeKey { get; init; }
    /// <summary>
    /// Its init stores the literal text and nulls LocalNoticeKey. In an initializer,
    /// `LocalNoticeKey = k, Notice = t` therefore ends with the literal t. `Notice = t,
    /// LocalNoticeKey = k` ends with k's translation.
    /// </summary>
    public string Notice
    {
        get => LocalNoticeKey is null ? notice : L.T(LocalNoticeKey);
        init
        {
            notice = value;
            LocalNoticeKey = null;
        }
    }
    /// <summary>
    /// The backing text for Notice, written only by Notice's init accessor. It is ignored whenever
    /// LocalNoticeKey is non-null.
    /// </summary>
    readonly string notice;
    public string ManagedConfigurationWarning { get; init; }
    /// <summary>True while the managed configuration is being fetched again.</summary>
    public bool ManagedConfigurationLoading { get; init; }
    /// <summary>The run whose status is shown, and that status (see ApplyExecutionStatus).</summary>
    internal Guid? ExecutionRunId { get; init; }
    internal ExecutionState? ExecutionState { get; init; }
    /// <summary>The account section's providers, as their last probe (ClientAction.ProbeProvider) left them.</summary>
    public IReadOnlyList<ProviderItem> Providers { get; init; } = [];
    /// <summary>The snapshot with the run's status taken in; no status leaves it as it is.</summary>
    internal static ClientSnapshot ApplyExecutionStatus(ClientSnapshot snapshot, Execution.AccountStatus? status) =>
        status is null ? snapshot : snapshot with { ExecutionRunId = status.RunId, ExecutionState = status.State };
    public DiagnosticSnapshot Diagnostics { get; init; } = new(true, false, []);
    /// <summary>
    /// System.Text.Json leaves the log entries out when the snapshot is serialized.
    /// CoreLogsAvailable is still written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<CoreLogEntry> CoreLogs { get; init; } = [];
    public bool CoreLogsAvailable { get; init; } = true;
    public IReadOnlyList<string> RequestRouteLines { get; init; } = [];
    public bool InvitationsEnabled { get; init; } = true;
    public bool RegistrationEnabled { get; init; }
    public AuthenticationOptions AuthenticationOptions { get; init; }
    /// <summary>
    /// Keys are built by EmailCodeKey, so registration and password-reset deadlines for the same
    /// address are kept apart.
    /// </summary>
    public IReadOnlyDictionary<string, DateTimeOffset> EmailCodeDeadlines { get; init; } = new Dictionary<string, DateTimeOffset>();
    public static string EmailCodeKey(string email, bool passwordReset) =>
        (passwordReset ? ClientSettings.PasswordResetCodeDeadlinePrefix : ClientSettings.RegistrationCodeDeadlinePrefix) +
        email?.Trim().ToLowerInvariant();
    /// <summary>
    /// An address with no recorded deadline yields default(DateTimeOffset), which is
    /// DateTimeOffset.MinValue. Callers therefore see a time long past instead of a missing value.
    /// </summary>
    public DateTimeOffset EmailCodeDeadline(string email, bool passwordReset) =>
        EmailCodeDeadlines.GetValueOrDefault(EmailCodeKey(email, passwordReset));
    public bool SupportEnabled { get; init; }
    public string OfficialWebsiteUrl { get; init; }
    public string CommunityUrl { get; init; }
    public WindowsUpdateStatus Update { get; init; }
    public bool UpdateDownloaded { get; init; }
    public bool AllowNewPeriod { get; init; }
    public string LastUploadedTicketImage { get; init; }
    public IReadOnlyList<RecordRow> TrafficRecords { get; init; } = [];
    public IReadOnlyList<RecordRow> InvitationRecords { get; init; } = [];
    public long TrafficTotal { get; init; }
    public long InvitationTotal { get; init; }
    /// <summary>
    /// The record pages, the ticket pages and the order pages all start at page 1 with 20 rows per
    /// page.
    /// </summary>
    public int TrafficPage { get; init; } = 1;
    public int InvitationPage { get; init; } = 1;
    public int TrafficPageSize { get; init; } = 20;
    public int InvitationPageSize { get; init; } = 20;
    public long TicketsTotal { get; init; }
    public int TicketsPage { get; init; } = 1;
    public int TicketsPageSize { get; init; } = 20;
    public IReadOnlyList<ProfileItem> Profiles { get; init; } = [];
    public ProfileEditResult LastProfileEdit { get; init; }
    public IReadOnlyList<string> RefreshingProfileIds { get; init; } = [];
    public IReadOnlyList<string> QueuedProfileRefreshIds { get; init; } = [];
    public IReadOnlyList<ProfileRefreshResult> ProfileRefreshResults { get; init; } = [];
    public int? ManagedSubscriptionRefreshSeconds { get; init; }
    public int? ManagedLatencyTimeoutMs { get; init; }
    public double? ManagedLatencyMultiplier { get; init; }
    public string EditingProfileId { get; init; } = "";
    public string ConfigurationRevision { get; init; } = "";
    public IReadOnlyList<EditableNodeItem> EditableNodes { get; init; } = [];
    public IReadOnlyList<ProfileChainItem> ProfileChains { get; init; } = [];
    public IReadOnlyList<string> ChainEntryNames { get; init; } = [];
    public IReadOnlyList<ChainExitChoice> ChainExitChoices { get; init; } = [];
    /// <summary>
    /// Recomputed on every access and evaluated lazily. The plain entry names come first, each
    /// wrapped through ChainExitChoice's one-argument constructor. They are followed by the exit
    /// choices that have a non-null Provider, in their stored order.
    /// </summary>
    public IEnumerable<ChainExitChoice> ChainEntryChoices =>
        ChainEntryNames.Select(n => new ChainExitChoice(n)).Concat(ChainExitChoices.Where(c => c.Provider is not null));
    public IReadOnlyList<NodeItem> Nodes { get; init; } = [];
    public NodeGroupState NodeGrouping { get; init; }
    /// <summary>
    /// Maps a group name to that group's own targets, keyed by target Id. TargetForLatencyGroup
    /// reads latency from here instead of from the shared inventory.
    /// </summary>
    internal IReadOnlyDictionary<string, Dictionary<string, NodeInventoryTarget>> GroupLatencyTargets { get; init; }
    /// <summary>
    /// Returns the target unchanged when there is no group, no map, or no entry for the group. When
    /// the group has an entry but no copy of this target's Id, it returns a copy with both delays
    /// null and the stale and testing flags false. In that case the target shows no latency at all
    /// for that group.
    /// </summary>
    internal NodeInventoryTarget TargetForLatencyGroup(NodeInventoryTarget target, string group)
    {
        if (group is null || GroupLatencyTargets is null || !GroupLatencyTargets.TryGetValue(group, out var targetsById))
            return target;
        return targetsById.TryGetValue(target.Id, out var scoped)
            ? scoped
            : target with { RawDelayMs = null, DelayMs = null, IsLatencyStale = false, IsTesting = false };
    }
    public IReadOnlyList<NodeInventoryTarget> NodeInventoryTargets { get; init; } = [];
    public IReadOnlyList<NodeInventoryProvider> NodeInventoryProviders { get; init; } = [];
    public string NodeInventoryRevision { get; init; } = "";
    public string NodeInventoryError { get; init; }
    public bool IsLoadingNodeInventory { get; init; }
    public bool CanLoadNodeInventory { get; init; }
    public string NodeInventoryLoadError { get; init; }
    /// <summary>
    /// True only when no targets are loaded, no load error is recorded, and at least one provider
    /// is unresolved. An empty provider list therefore gives false, as does any recorded load
    /// error.
    /// </summary>
    internal bool HasUnloadedNodeInventory => NodeInventoryTargets.Count == 0 &&
        NodeInventoryLoadError is null && NodeInventoryProviders.Any(provider => !provider.IsResolved);

    public IReadOnlyList<PlanItem> Plans { get; init; } = [];
    public string CurrentPlanId { get; init; }
    public OrderItem PendingOrder { get; init; }
    public DepositContextItem DepositContext { get; init; }
    public DepositMutationResult LastDepositMutation { get; init; }
    public int OrdersPage { get; init; } = 1;
    public int OrdersPageSize { get; init; } = 20;
    public long OrdersTotal { get; init; }
    public bool OrdersPageLoaded { get; init; }
    /// <summary>
    /// The default filter label is translated once, when the snapshot is created, like the other
    /// L.T defaults.
    /// </summary>
    public string OrdersFilter { get; init; } = L.T("OrdersPageAll");
    public CouponResult Coupon { get; init; }
    public string CreatedOrderId { get; init; }
    public IReadOnlyList<OrderItem> Orders { get; init; } = [];
    public OrderDetailItem OrderDetail { get; init; }
    public IReadOnlyList<PaymentMethodItem> PaymentMethods { get; init; } = [];
    public CheckoutItem Checkout { get; init; }
    public IReadOnlyList<TicketItem> Tickets { get; init; } = [];
    public TicketMutationResult LastTicketMutation { get; init; }
    public IReadOnlyList<ConnectionItem> Connections { get; init; } = [];
    public IReadOnlyList<DetailItem> AccountDetails { get; init; } = [];
    public IReadOnlyList<DetailItem> InvitationDetails { get; init; } = [];
    public IReadOnlyList<AnnouncementItem> Announcements { get; init; } = [];
    public AnnouncementItem ClientAnnouncement { get; init; }
    public string AnnouncementServiceIdentity { get; init; } = "";
    /// <summary>
    /// The starting settings use the default mixed port with automatic port choice and IPv6 on.
    /// EffectiveMixedPort falls back to this port until the core reports its own.
    /// </summary>
    public ClientSettings Settings { get; init; } = new()
    {
        MixedPort = ClientSettings.DefaultMixedPort,
        AutomaticMixedPort = true,
        Ipv6 = true,
    };
    public RewriteSettings Rewrite { get; init; } = new();
    public bool RewriteCacheClearPending { get; init; }
    public string RewriteCacheMessage { get; init; }
    /// <summary>Why the rewrite route runs degraded, when it does.</summary>
    public string? RewriteBypassedReason { get; init; }
    /// <summary>The note that the system proxy was put back, shown until the core is replaced.</summary>
    public string? SystemProxyRestoredMessage { get; init; }
    /// <summary>The configuration revision the running core was last live-applied with.</summary>
    internal string? RuntimeCoreRevision { get; init; }
    /// <summary>Core inputs that differ between the settings and what the running core took live.</summary>
    internal Dordator.Client.Runtime.CoreRuntimeDifferences RuntimeDifferences { get; init; }
    /// <summary>
    /// Notifications start from ScriptNotificationSnapshot.Empty, so a fresh snapshot never holds
    /// null here.
    /// </summary>
    public ScriptNotificationSnapshot ScriptNotifications { get; init; } = ScriptNotificationSnapshot.Empty;
    public long ScriptNotificationDroppedCount { get; init; }
    // The account and purchase workspace (ClientController.AccountWorkspaceRequests.cs): the registration step's busy
    // text and captcha, the plan chosen for purchase with its rows, period, coupon and payment
    // method, the purchase awaiting payment, and the commission page.
    public string Busy { get; init; } = "";
    public string CaptchaSitekey { get; init; }
    /// <summary>
    /// The purchase lists start empty and the text fields start as empty strings. The selected
    /// plan, previous plan and payment method ids start as null.
    /// </summary>
    public IReadOnlyList<PurchasablePlanType> PurchasableTypes { get; init; } = [];
    public bool PurchasableEditorOpen { get; init; }
    public long? PurchaseSelectedPlanId { get; init; }
    public IReadOnlyList<DetailItem> PurchasePlans { get; init; } = [];
    public string PurchasePeriod { get; init; } = "";
    public string PurchaseCoupon { get; init; } = "";
    public string PurchaseEmailCode { get; init; } = "";
    public bool PurchaseCouponVerified { get; init; }
    public string PurchaseTicket { get; init; }
    public long? PurchasePreviousPlanId { get; init; }
    public long? PurchaseSelectedPaymentMethodId { get; init; }
    public PanelSession PendingPurchaseContext { get; init; }
    public long? PendingPurchaseCoupon { get; init; }
    public decimal PendingPurchaseDiscount { get; init; }
    public int? PendingPurchaseMonths { get; init; }
    public bool PendingPurchaseReferencesBalance { get; init; }
    public IReadOnlyList<CommissionCodeItem> InvitationCodes { get; init; } = [];
    public bool CommissionAvailable { get; init; }
    public int PrivateRewardRate { get; init; }
    public int PublicRewardRate { get; init; }
    public bool CanGenerateInvitationCode { get; init; }
    public DateTimeOffset? NextInviteGenerationAt { get; init; }
    public bool CanTransferCommission { get; init; }
    /// <summary>The order whose plan is starting, when the window picked one from the order pages.</summary>
    public long? ActivationStartingOrderId { get; init; }
    /// <summary>The account and its subscription are shown (the account workspace's overview).</summary>
    public bool AccountOverviewApplied { get; init; }
    /// <summary>The node list needs upkeep before the next sign-in sync; the workspace clears it.</summary>
    public bool NodeListMaintenanceRequired { get; init; }
    /// <summary>The panel asks this device to pass its portal's two-factor check before a session is kept.</summary>
    public bool RequirePortalTwoFactor { get; init; }
    /// <summary>The proxy runs on the account's private nodes only (its own, not the panel's shared ones).</summary>
    public bool IsPrivateProxyScope { get; init; }
    // The signed-in account as the account refresh (ClientController.AccountRuntime) shows it.
    public long? BalanceCents { get; init; }
    /// <summary>
    /// The account refresh values are nullable and have no initializers, so a snapshot that never
    /// received a refresh holds null for each of them.
    /// </summary>
    public string? ExpiryTime { get; init; }
    public long? UploadBytes { get; init; }
    public long? DownloadBytes { get; init; }
    public long? TrafficTotalBytes { get; init; }
    public DateTimeOffset? TrafficUpdatedAt { get; init; }
    /// <summary>The session's account summary without its tokens (PanelSession.SafeSummary).</summary>
    public string? Account { get; init; }
    /// <summary>The operator's page facts read with the account.</summary>
    public OperatorPage? Operator { get; init; }
    public string? DomesticUrl { get; init; }
    public string? OverseasUrl { get; init; }
    /// <summary>
    /// Starts as an empty list, unlike the nullable account texts around it.
    /// </summary>
    public IReadOnlyList<string> ConfigurationHelpers { get; init; } = [];
    public int? DeviceLimit { get; init; }
    public string? ConfigurationNotice { get; init; }
    public string? AnnouncementCommandLabelBalanceRaw { get; init; }
    public string? AnnouncementCommandLabelBalanceMirror { get; init; }
    public string? AnnouncementCommandLabelBalanceList { get; init; }
    /// <summary>Balance, plan and traffic of the account as one comparable text each.</summary>
    public string? AccessAccountBalance { get; init; }
    public string? AccessAccountPlan { get; init; }
    public string? AccessAccountSurplus { get; init; }
    /// <summary>The account the downloaded configuration names, and the session's account name.</summary>
    public string? AccountKey { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, matching AutomationAccountIdentity and
    /// AnnouncementServiceIdentity.
    /// </summary>
    public string AccountIdentity { get; init; } = "";
    public string? ManagedLatestVersion { get; init; }
    /// <summary>The nodes chosen per group; a node-selection reset empties it.</summary>
    public IReadOnlyList<string> ActiveNodes { get; init; } = [];
    /// <summary>The traffic each source of the account's configuration reports.</summary>
    public IReadOnlyList<SubscriptionSourceView> SourceViews { get; init; } = [];
}
