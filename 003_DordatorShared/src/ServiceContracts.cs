using System.Text.Json;

namespace Dordator.Shared;

/// <summary>
/// The numbers are implicit, so new actions belong at the end to keep existing values unchanged.
/// </summary>
public enum ServiceAction
{
    Status,
    Connect,
    Disconnect,
    KeepAlive,
    CoreGet,
    CorePut,
    CoreDelete,
    StartProbe,
    StopProbe,
    ProbeGet,
    ProbeKeepAlive,
    ApplyConfiguration,
    ReadCoreLogs,
    ClearCoreLogs,
    SetCoreLogLevel,
    DisconnectAttempt,
    ActivateTun,
    /// <summary>Asks for the geo resources the caller's isolated probe was started with.</summary>
    ValidateConfiguration,

    // The service names the same wire values by these names.
    Start = Connect,
    Stop = DisconnectAttempt,
    Heartbeat = KeepAlive,
    Stream = CoreGet,
    GetResource = CoreGet,
    Write = CorePut,
    Patch = CorePut,
    Rewrite = CoreDelete,
    Delete = CoreDelete,
    ProbeStart = StartProbe,
    ProbeStop = StopProbe,
    ProbeStream = ProbeGet,
    ProbeHeartbeat = ProbeKeepAlive,
    ConfigurationTransfer = ApplyConfiguration,
    ReadLogs = ReadCoreLogs,
    ClearLogs = ClearCoreLogs,
    SetLogLevel = SetCoreLogLevel,
    ClearTunFallback = ActivateTun,
    CoreProxyGroups = CorePut,

    // The client's controller names the same wire values by these names.
    ConnectConfig = Connect,
    Get = CoreGet,
    Connections = CoreGet,
    Delay = ProbeGet,
    LatencyStop = StopProbe,
    GetLog = ReadCoreLogs,
}

public static class ListenerPortDefaults
{
    public const int Mixed = 17890;
    public const int Controller = 19090;
}

public static class ConfigurationLimits
{
    public const int MaximumBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Twice the limit plus two is 33,554,434 bytes.
    /// </summary>
    public const int MaximumRawFileBytes = 2 * MaximumBytes + 2;
}

/// <summary>
/// The members take implicit numbers in declaration order, so inserting one renumbers every member
/// after it.
/// </summary>
public enum DiagnosticFailureCode
{
    None,
    Unknown,
    ConfigurationRejected,
    ComponentMissing,
    ComponentIntegrity,
    ResourceUnavailable,
    RuntimeDirectory,
    ProcessStart,
    ControllerNotReady,
    MixedListenerNotReady,
    TunNotEnabled,
    TunDeviceMismatch,
    CoreExited,
    CleanupPending,
    ServiceUnavailable,
    ServiceIdentity,
    Timeout,
    ConfigurationApplyUnknown,
    MixedPortOccupied,
    TunDriverMissing,
    TunAccessDenied,
    TunDeviceBusy,
    TunDnsAddressInvalid,
    ServiceUnresponsive,
    ConfigurationCheckStart,
    ConfigurationCheckExit,
    ConfigurationCheckFiles,
    ControllerPortOccupied,
    LocalProxyPeerUnverified,
    LocalProxyProtocolFailed,
    ConfigurationInvalid,
    LocalPortAllocationFailed,
    WindowsFirewallScope,
    TunPreparation,
    JobOwnership,
    /// <summary>The service cannot reload the running core's configuration in place.</summary>
    ReloadUnsupported,
    // Failures that only the client's views name.
    BrowserEnvironmentUnavailable,
    MathJaxFailure,
    OutputSizeLimitExceeded,
    RendererBridgeViolation,
    ConfigurationLocked,
    ConfigurationCorrupt,
    ConfigurationUnreadable,
    ConfigurationIncompatible,
    RequestCancelled,
    MessageTooLarge,
    ResourceLimitExceeded,
    UnsafeFileRejected,
    ExportFileFailure,
    InvalidPredefinedFileName,
    InvalidProjectFormat,

    // The service names the same values by these names. New members go above this block, which
    // would otherwise number them after its last alias.
    Backend = ControllerNotReady,
    ProcessExit = CoreExited,
    ProxyPortConflict = MixedListenerNotReady,
    InvalidRequest = ConfigurationRejected,
    ConfigurationRewrite = ConfigurationRejected,
    TransferOutcomeUnknown = ConfigurationApplyUnknown,
    ConfigurationApply = ConfigurationApplyUnknown,
    RuntimePermissions = RuntimeDirectory,
    RuntimeAssetInstall = ResourceUnavailable,
    NativePreparation = ComponentIntegrity,
    LocalPortOccupied = MixedPortOccupied,
    ProxyOwnerMismatch = MixedPortOccupied,
    ProxyOwnerUnknown = LocalProxyPeerUnverified,
    ChildControllerMismatch = ControllerPortOccupied,
    TunUnavailable = TunNotEnabled,
    TunConflict = TunDeviceMismatch,
    TunPermissions = TunAccessDenied,
    TunDriver = TunDriverMissing,
    CoreFailed = Unknown,
    CleanupUnresolved = CleanupPending,

    // The client's configuration check names its three stages by these names.
    DriverNotInstalled = ConfigurationCheckStart,
    ServiceNotInstalled = ConfigurationCheckExit,
    CertificateMissing = ConfigurationCheckFiles,

    // The client's views name the three stages of the configuration check, and other failures,
    // by these names.
    StartupFailure = ConfigurationCheckExit,
    ServiceStartFailure = ConfigurationCheckStart,
    InvalidConfiguration = ConfigurationCheckFiles,
    ConfigurationValidationFailed = ConfigurationCheckExit,
    ConfigurationValidatorUnavailable = ConfigurationCheckStart,
    ConfigurationValidationTimedOut = ConfigurationCheckFiles,
    CannotStart = ProcessStart,
    IdleTimeout = Timeout,
    UnexpectedExit = CoreExited,
    GenerationFailed = ConfigurationRejected,
    InvalidDocument = ConfigurationInvalid,
    FileReadFailure = ResourceUnavailable,
    ProtocolViolation = LocalProxyProtocolFailed,
    ConfigurationWriteFailed = ConfigurationApplyUnknown,
    PipelineClosed = ServiceUnresponsive,
    ServiceFailure = ServiceUnavailable,
}

public enum DiagnosticCategory
{
    None,
    Network,
    Storage,
    System,
    Client,
    // Categories that the client's views name.
    Session,
    Configuration,
    Engine,
    Desktop,
    CoreRejectedConfiguration,
}

public enum DiagnosticEventKind
{
    Launch,
    Idle,
    Starting,
    Running,
    Stopping,
    Failed,
    OperationFailure,
    CoreExit,
    RewriteExit,
    RecoveryScheduled,
    RecoveryAttempt,
    CleanShutdown,
    // Events that only the client's views name.
    GenerationFailure,
    ProtocolRejection,
    RenderTimeout,
    ClipboardAccessDenied,
    ClipboardAccessRestricted,
    ClipboardWriteFailure,

    // The client's views name these events by these names.
    EngineStart = Starting,
    EngineReady = Running,
    EngineStop = Stopping,
    EngineCrash = CoreExit,
    ServiceFault = Failed,
    ConfigurationError = OperationFailure,
}

public enum GeoResourceKind
{
    GeoIp,
    GeoSite,
    Asn,

    // The service names the kind whose format selects the core's geodata mode by this name.
    Policy = GeoIp,

    // The client names the kinds by these names: the IP database (whichever format), and the
    // site list.
    Geoip = GeoIp,
    Mmdb = GeoIp,
    Dat = GeoIp,
    Country = GeoSite,

    // The client's geo resource view names the three kinds by these names.
    Categories = GeoSite,
    Merchants = Asn,
    Grid2D = GeoIp,
}

public enum GeoResourceFormatKind
{
    Dat,
    Mmdb,

    // The service names the DAT format by this name.
    Directory = Dat,

    // The client names the formats by these names.
    Database = Mmdb,
    GeoIp2Mmdb = Mmdb,
    V2Ray = Dat,
}

public static class Product
{
    public const string Name = "dordator WPF 开发版";
    public const string ServiceName = "DordatorWpfDev";
    public const string TunServiceName = "DordatorTunService";
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide namespace, so it is shared across all
    /// Windows sessions.
    /// </summary>
    public const string CoreSessionMutex = @"Global\DordatorWpfDev.CoreSession.v1";
    public const string PipeName = "dordator-wpf-dev-v1";
    public const string TunPipeName = "dordator-tun-v1";
    public const int LatencyConcurrency = 10;
    public const int ConcurrentServiceRequests = 24;
    /// <summary>
    /// Each pipe message is capped at 2 MiB, which is 2,097,152 bytes.
    /// </summary>
    public const int MaximumMessageBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 2 MiB minus 4 KiB is 2,093,056 bytes, which leaves 4,096 bytes of each message for the
    /// framing around a core response.
    /// </summary>
    public const int MaximumCoreResponseBytes = MaximumMessageBytes - 4 * 1024;
}
