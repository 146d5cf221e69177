namespace Dordator.Client.UI;

/// <summary>
/// Each member names one user-initiated or automatic operation the controller can run. No numeric
/// values are assigned, so members take their declaration order; inserting or reordering shifts the
/// values of everything after.
/// </summary>
public enum ClientAction
{
    Refresh,
    EnterGuest,
    Login,
    Logout,
    Register,
    SendEmailCode,
    ResetPassword,
    ImportProfileUrl,
    ImportProfileFile,
    ImportProfileText,
    SelectProfile,
    DeleteProfile,
    UpdateProfile,
    EditProfile,
    Connect,
    Disconnect,
    SelectNode,
    TestLatency,
    ApplySettings,
    CloseConnection,
    CloseAllConnections,
    CreateInvite,
    CopyInvite,
    CreateOrder,
    CancelOrder,
    RefreshOrder,
    CheckIn,
    RenewPeriod,
    CreateTicket,
    LoadTicket,
    ReplyTicket,
    CloseTicket,
    UploadTicketImage,
    ChangePassword,
    RefreshSubscription,
    OpenSupport,
    CheckForUpdates,
    ExportDiagnostics,
    LoadTrafficRecords,
    LoadInvitationRecords,
    LoadRewriteSettings,
    ValidateRewriteSettings,
    ApplyRewriteSettings,
    InstallRewriteCertificate,
    RemoveRewriteCertificate,
    LoadOrderDetail,
    LoadPaymentMethods,
    CheckoutOrder,
    DownloadUpdate,
    InstallUpdate,
    AutomaticTestLatency,
    LoadAuthenticationOptions,
    VerifyCoupon,
    LoadCommissionState,
    TransferCommission,
    RequestWithdrawal,
    CompleteQuickStart,
    LoadEditableNodes,
    SaveNode,
    DeleteNode,
    LoadProfileChains,
    SaveProfileChains,
    LoadPurchaseContext,
    LoadOrders,
    LoadDiagnostics,
    ClearDiagnostics,
    RefreshNodeProviders,
    UpdateAllProfiles,
    CancelProfileRefresh,
    ExportProfile,
    ExportBackup,
    ExportPortable,
    PreviewBackup,
    PreviewPortable,
    ApplyPortableImport,
    CancelPortableImport,
    RetryPortableRecovery,
    SetFolderSyncDirectory,
    SetFolderSyncOptions,
    SynchronizeFolder,
    CancelFolderSync,
    LoadDepositContext,
    CreateDeposit,
    ExportRewriteCertificate,
    CancelLatency,
    LoadNodeInventory,
    TestQuickPanel,
    StartNodeDetection,
    CancelNodeDetection,
    SaveNodeDetectionOptions,
    LoadGeoResources,
    ImportGeoResource,
    UseDefaultGeoResource,
    ResetGeoResources,
    ClearRewriteScriptCache,
    CancelRewriteScriptCacheClear,
    LoadScriptNotifications,
    TestScriptNotification,
    DeleteScriptNotification,
    ClearScriptNotifications,
    PerformScriptNotificationAction,
    CancelScriptNotificationMedia,
    OpenScriptNotificationSettings,
    InspectProxyRecovery,
    EndProxyRecovery,
    UpdateGeoResources,
    LoadTickets,
    RetrySystemProxy,
    SetSystemProxyEnabled,
    SetTunEnabled,
    LoadAccountSection,
    RefreshBusinessState,
    RedeemGiftCard,
    CheckTunService,
    InstallTunService,
    PreferOrdinaryProxy,
    // Named by the controller's node editing (ClientController.ConfigurationEditor.cs); added last so the values
    // above keep their numbers.
    EditNode,
    // Actions that the view model sends and that no controller path handles.
    FetchAccountProfile,
    CancelAccountProfile,
    ConfirmAccountProfile,
    RestoreAccountProfiles,
    OpenRuleFileEditor,
    LoadRuleFileEdit,
    SaveRuleFileEdit,
    PreviewRuleFileEdit,
    LoadDirectHostOperation,
    SaveDirectHostOperation,
    PreviewDirectHostOperation,
    OpenEditorDocument,
    SaveEditorDocument,
    // Named by the account section (ClientController.AccountSection LoadAccountSectionAsync): probe one provider.
    ProbeProvider,

    // The view model names these actions by these names.
    LoginGuest = EnterGuest,
    RefreshState = Refresh,
    SwitchNode = SelectNode,
    SwitchProfile = SelectProfile,
    ImportWholeClipboard = ImportProfileText,
    UpdateNodeInventorySources = RefreshNodeProviders,

    // The record views name the record loads by these names.
    TrafficRecords = LoadTrafficRecords,
    TrafficRecordsPage = LoadTrafficRecords,
    InvitationRecords = LoadInvitationRecords,
    InvitationRecordsPage = LoadInvitationRecords,
}

/// <summary>
/// Disconnecting is kept apart from Disconnected so a teardown still in progress is not read as
/// finished.
/// </summary>
public enum ConnectionPhase
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting,
    Faulted,

    // The views name the disconnected phase by this name.
    Idle = Disconnected,
}

/// <summary>
/// None is the default value of this enum, so an unset field reads as no recovery state.
/// </summary>
public enum ProxyRecoveryKind
{
    None,
    Restorable,
    Blocked,
    Ready,
    Archived,
    PartialFailure,
    // The clear is recorded; the journal still stands until the recovery is committed.
    RecordedClear,
    // Another runtime change held the recovery off; the host retries it.
    RequiresHostRetry,
}

/// <summary>
/// Unknown is the default value of this enum, so a service that was never checked is not reported
/// as Missing or Stopped.
/// </summary>
public enum TunServiceState
{
    Unknown,
    Missing,
    Stopped,
    Running,
    Transitioning,
    // The service is installed but must be installed again, or repaired.
    Reinstall,
    Repair,
}

/// <summary>
/// SavedNotApplied is the one outcome not shared with NodeSourceRefreshOutcome: the refreshed
/// profile was stored but not put into use.
/// </summary>
public enum ProfileRefreshOutcome
{
    Updated,
    Unchanged,
    Failed,
    Restored,
    RecoveryFailed,
    Cancelled,
    SavedNotApplied,
    // Outcomes .48's refresh batch tests for (another storage model's); no path here produces them yet.
    DeletedByUser,
    ManagedOwnership,
    RequiresRepairImport,
}

public enum NodeSourceRefreshOutcome
{
    Updated,
    Unchanged,
    Failed,
    Restored,
    RecoveryFailed,
    Cancelled,
}

/// <summary>
/// Unknown means the request may or may not have taken effect on the server, not that it was
/// rejected.
/// </summary>
public enum DepositMutationOutcome
{
    Accepted,
    Unknown,

    // The deposit window names an accepted deposit by this name.
    Success = Accepted,
}

public enum CommissionMutationKind
{
    Transfer,
    Withdrawal,
}

public enum CommissionMutationOutcome
{
    Accepted,
    Unknown,
}

public enum TicketMutationKind
{
    Reply,
    Close,
}

public enum TicketMutationOutcome
{
    Accepted,
    Unknown,
}

public enum PurchaseIntent
{
    Purchase,
    Renewal,
    Change,
    Reset,
}

/// <summary>
/// This enum has no access modifier, so it is internal to this assembly, unlike the public enums
/// above.
/// </summary>
enum PlanChangeChoice
{
    Cancel,
    Continue,
    Renew,

    // The purchase flow names the unanswered choice by this name.
    None = Cancel,
}

enum RoutingEditorSection
{
    All,
    Rules,
    Transforms,
}
