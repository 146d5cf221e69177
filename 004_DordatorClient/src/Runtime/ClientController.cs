/*
 * Handles account sign-in, session restore and the remember-login preference, and turns the
 * panel's registration settings into sign-in options. Login, deposit and logout each advance a
 * shared authentication counter. Panel work captures that counter, the backend client and the
 * shown account in an AuthenticationScope, and rechecks it after each await, so work begun for an
 * earlier sign-in ends with OperationCanceledException. A restore reads the stored preference,
 * refreshes the stored session and then loads the account. A fresh login saves the remember choice
 * through the scope's RememberedSessionPolicy, rereading storage when a write fails or a clear
 * races it. Panel and transport errors are mapped to PanelRequestException kinds with a retry
 * flag.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Counter of sign-in generations. Login, CreateDeposit and Logout increment it through
    /// InvalidateAuthenticationIntent, and the parameterless overload increments it when the panel
    /// rejects the held session. Operations keep the value they started with and stop once it no
    /// longer matches.
    /// </summary>
    private long authenticationIntent;
    /// <summary>
    /// Whether the current session was recorded as one to restore at the next start. It is set
    /// after a login or restore stores the choice, and reset when a later reread finds the
    /// preference cleared.
    /// </summary>
    private bool rememberCurrentSession;
    /// <summary>
    /// One-slot gate for credential writes; DrainAuthenticationStorageAsync takes and releases it
    /// at once to wait out any write in progress.
    /// </summary>
    private readonly SemaphoreSlim credentialMutation = new(1, 1);
    private const string UncertainRememberingWarning = """
当前登录可以继续使用，但保存登录偏好和清理旧记录未完成；下次启动仍可能恢复旧登录。请重试退出登录或修复本机存储权限。
""";
    private Uri officialWebsite = new("https://example.invalid/");
    /// <summary>
    /// Supplies the e-mail code deadlines copied into the snapshot each time authentication options
    /// are cleared or loaded.
    /// </summary>
    private VerificationCooldown emailCodeCooldown = new();
    /// <summary>
    /// The panel client; while it is null RequireBackendAsync throws with BackendNotConfigured.
    /// </summary>
    private ManagedClient? backend;
    /// <summary>
    /// Session held for the signed-in account. Readers compare it by reference, so
    /// RequireSessionAsync swaps in a refreshed session only while this field still holds the one
    /// it refreshed.
    /// </summary>
    private PanelSession? accountSession;
    private JsonElement? operatorConfiguration;
    /// <summary>
    /// Gateway binding recorded at sign-in or restore; while it is null, the remembered-session
    /// policy is keyed by the client's current GatewayBinding instead.
    /// </summary>
    private string? backendScope;
    private const string BackendNotConfigured = """
Windows 账户服务尚未配置，可先使用游客模式导入配置。
""";
    private readonly object loginNodeSyncLock = new();
    private CancellationTokenSource? loginNodeCancellation;
    private Task? loginNodeWork;
    private Task? manualAccountNodeWork;
    private Task? manualAccountDrain;
    private long manualAccountIntent;
    private long loginDownloadsCommitted;
    private PanelSubscription? workspaceSubscription;
    private PanelSubscription? managedAccessSubscription;
    private PanelAccount? purchaseAccount;
    private HashSet<string> configurationHelpers = new(StringComparer.Ordinal);
    private HashSet<string> chainedEntries = new(StringComparer.Ordinal);
    internal const string UnconfirmedSourceNotice = "本地代理仍可用，来源更新结果未确认。重新连接后可再次更新。";
    private string? runtimeRevision;
    private volatile bool configurationApplyUnknown;
    private int controllerReadinessFailures;
    private int systemProxyFailures;
    private CancellationTokenSource? systemProxyRetryCancellation;
    private const string CoreStatisticsUnavailableNotice = "状态暂时无法刷新，内核仍有响应；流量合计为上次记录。";
    private readonly string directory;
    private ProfileRepository repository;
    private readonly SystemProxyManager proxy;
    private readonly IConnectionService service;
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Cancelled when the controller stops; a login links it with the caller's token so shutdown
    /// also aborts the panel request.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private readonly Task monitor;
    private List<StoredProfile> profiles = [];
    private bool loaded;
    private bool repairStartupPreferenceLock;
    private volatile bool startupStorageBusy;
    private const string StorageBusyNotice = "本机数据文件正被占用，解除占用后客户端会自动重试。";
    private volatile bool connectionLifecycleStarted;
    private readonly bool suppressLaunchResume;
    private bool ownsConnection;
    private string? runningCoreVersion;
    private int? pendingProxyRecoveryPort;
    private bool cleanupPending;
    private readonly object disposalLock = new();
    private bool disposing;
    private Task? disposal;
    private bool retainingProxyListener;
    private CancellationTokenSource? exitLeaseStop;
    private Task? exitLease;
    private long connectionGeneration;
    private bool testing;
    private CancellationTokenSource? testCancellation;
    private Task? latencyRun;
    private DateTimeOffset lastConnectionSample = DateTimeOffset.UtcNow;
    private long lastUpload;
    private long lastDownload;
    private ClientSnapshot? snapshot;
    private EventHandler? snapshotChanged;
    /// <summary>
    /// Account scope copied into each AuthenticationScope; a restore sets it from the refreshed
    /// session and the account's e-mail.
    /// </summary>
    private string CurrentAccountScope = "";
    private const string DepositUnknown = """
充值提交结果尚未确认。请核对订单，必要时联系客服；不会自动重复提交。
""";
    private readonly DiagnosticsJournal diagnostics;
    private bool? directTrayAdded;
    private bool? desktopTrayRegistered;
    private readonly IConfigurationFieldAuditRunner fieldAuditRunner;
    private string[] configurationWarnings = [];
    private FileSystemWatcher? fileProviderWatcher;
    private readonly Dictionary<string, ProviderSourceId> fileProviderNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<ProviderSourceId, DateTimeOffset> fileProviderDue = [];
    private readonly object folderSyncLock = new();
    private CancellationTokenSource? folderSyncCancellation;
    private Task? folderSyncRun;
    private Task? folderSyncMonitor;
    private string? folderSyncDeviceId;
    private bool folderSyncInitialized;
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "Disposal coordinates cancellation, observation, exit lease, and shared pending-script draining.")]
    private GeoSchedule? geoSchedule;
    private Task? automaticGeoRun;
    private GeoResourceStore? geoStore;
    private readonly GeoResourceDownload geoResourceDownload = new();
    private readonly object geoStoreLock = new();
    private GeoRuntimePlan? activeGeoPlan;
    private CancellationTokenSource? geoChangeCancellation;
    private readonly HashSet<Task> geoOperations = [];
    private long geoIntent;
    private string geoRuntimeFingerprint = "";
    [SuppressMessage("Reliability", "CA2213:Disposable fields should be disposed", Justification = "Continuous latency work stops during controller disposal and is owned by the controller lifecycle.")]
    private readonly AutomaticLatencySchedule automaticLatency = new();
    private long manualLatencyIntent;
    private ConcurrentBag<Task<ServiceReply>> latencyRequests = [];
    private readonly Dictionary<string, LatencyState> latencyStates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> latencyPreparedSources = new(StringComparer.Ordinal);
    private DateTimeOffset latencyHistoryAfter = DateTimeOffset.UtcNow;
    private (string Url, int TimeoutMilliseconds) savedLatencySettings = (ClientSettings.DefaultTestUrl, ClientSettings.DefaultTestTimeoutMs);
    private string? testingUrl;
    private readonly HashSet<string> testingNodes = new(StringComparer.Ordinal);
    private string[] latencySourceNames = [];
    private JsonObject latencyInventory = new();
    private JsonObject latencyProviders = new();
    private ManagedAccessSnapshot? managedAccess;
    private ManagedAccessProof? managedAccessProof;
    private Func<AccessClock> accessClock = AccessClock.Read;
    private DiscoveryOptions? backendDiscovery;
    private Dordator.Client.Storage.ICredentialStore? backendCredentials;
    private SiteResolution? managedResolution;
    private HttpClient? managedPublicHttp;
    private TimeProvider managedRefreshClock = TimeProvider.System;
    private readonly object managedRefreshSync = new();
    private CancellationTokenSource? managedRefreshCancellation;
    private Task? managedRefreshRun;
    private readonly HashSet<string> loadedAccountSections = new(StringComparer.Ordinal);
    private readonly IMrsRuleConverter mrsRuleConverter;
    private readonly Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> providerBytesFetcher;
    private readonly object mrsPreparationLock = new();
    private readonly Dictionary<CancellationTokenSource, TaskCompletionSource> mrsPreparations = [];
    private readonly HashSet<CancellationTokenSource> mrsCompletedPreparations = [];
    private long mrsPreparationIntent;
    private volatile bool mrsCleanupPending;
    private readonly INodeDetectionCoreFactory nodeDetectionCoreFactory;
    private readonly INodeDetectionRunner nodeDetectionRunner;
    private NodeDetectionSession? nodeDetectionSession;
    private NodeDetectionScope? completedNodeDetectionScope;
    private string? completedNodeDetectionTarget;
    private long nodeDetectionIntent;
    private Dictionary<string, string>? nodeSelections;
    private bool nodeSelectionsLoaded;
    private Dictionary<string, long> nodeSelectionTickets = [];
    private long nodeSelectionSequence;
    private Dictionary<string, OfflineNodeInventory.Metadata> nodeInventoryCache = [];
    private StoredProfile? inventoryProfile;
    private ClientSettings? inventorySettings;
    private OfflineNodeInventory.Metadata? inventoryMetadata;
    private OfflineNodeInventory.Metadata? inventoryLive;
    private string? inventoryIdentity;
    private bool inventoryHasHttpSources;
    private ScriptNotificationCenter? scriptNotifications;
    /// <summary>
    /// Notification queue holding at most 64 items for a single reader; when it is full, a writer
    /// waits instead of dropping or overwriting an item.
    /// </summary>
    private readonly Channel<QueuedNotification> notificationQueue = Channel.CreateBounded<QueuedNotification>(new BoundedChannelOptions(64)
    {
        SingleReader = true,
        FullMode = BoundedChannelFullMode.Wait
    });
    private Task? notificationPump;
    private long rewriteNotificationGeneration;
    private long droppedNotifications;
    private Func<ScriptNotificationActivation, CancellationToken, Task>? notificationRewriteRefresh;
    private Func<CancellationToken, Task>? notificationSubscriptionRefresh;
    private Func<Guid?, CancellationToken, Task>? notificationCommandRefresh;
    private OfflineLatencySession? offlineLatency;
    private long utilityIntent;
    private LatencyScope? inventoryFailureScope;
    private string? inventoryLoadError;
    private PortableCandidate? portableCandidate;
    private readonly Func<Uri, SubscriptionDownloadOptions, int?, CancellationToken, Task<string>> subscriptionFetcher;
    private readonly SemaphoreSlim profileSelections = new(1, 1);
    private RequestRouteMemory routeMemory = new(TimeProvider.System);
    private readonly object profileRefreshSync = new();
    private readonly Dictionary<string, CancellationTokenSource> profileRefreshCancellations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> manualProfileRefreshCancellations = new(StringComparer.Ordinal);
    private readonly HashSet<string> cancelledQueuedProfiles = [];
    private CancellationTokenSource? profileRefreshBatchCancellation;
    private Task? manualProfileRefreshRun;
    private readonly ProviderMaterialCache providerMaterialCache;
    private readonly object providerCacheCommitLock = new();
    private long providerCacheIntent;
    private readonly SemaphoreSlim providerIntervalWake = new(0);
    private readonly Dictionary<ProviderSourceId, ProviderIntervalEntry> providerIntervals = [];
    private StoredProfile? providerIntervalProfile;
    private ClientSettings? providerIntervalSettings;
    private string providerIntervalAccountIdentity = "";
    private string? providerIntervalAccountScope;
    private object? providerIntervalBackend;
    private object? providerIntervalSession;
    private (bool Resolved, bool Authorized, string? Scope) providerIntervalAccountState = (false, false, null);
    private long providerIntervalGeneration;
    private long providerIntervalAuthentication;
    private DateTimeOffset providerIntervalObservedAt;
    private int manualNodeSourceRefreshWaiters;
    private bool nodeSourceRefreshAutomatic;
    private readonly Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<string>> providerFetcher;
    private readonly object nodeSourceRefreshLock = new();
    private CancellationTokenSource? nodeSourceRefreshCancellation;
    private Task? nodeSourceRefreshRun;
    private long nodeSourceRefreshIntent;
    private readonly SemaphoreSlim proxyRecoveryGate = new(1, 1);
    private CancellationTokenSource? proxyRecoveryCancellation;
    private CancellationTokenSource proxyRecoveryCommands = new();
    private volatile bool proxyRecoveryMutation;
    private long proxyRecoveryIntent;
    private Action? connectionChanged;
    private readonly object recoveryGate = new();
    private readonly ConnectionRecoveryPolicy recovery = new();
    private readonly HashSet<Task> recoveryTasks = [];
    private IConnectionEnvironment environment;
    private CancellationTokenSource recoveryCancellation = new();
    private long recoveryWork;
    private ConnectionResumeRecord? launchResume;
    private ConnectionResumeRecord? recoveryScope;
    private string? resumeClearFailure;
    private Func<TimeSpan, CancellationToken, Task>? delay;
    private readonly RewriteManager rewrite;
    private readonly object rewriteCacheStateLock = new();
    private bool rewriteCachePending;
    private bool rewriteCacheClearing;
    private string? rewriteCacheMessage;
    private long rewriteCacheIntent;
    private string rewriteCacheAccount = "";
    private readonly IConfigurationSemanticValidationRunner semanticValidationRunner;
    private readonly ConcurrentDictionary<CancellationTokenSource, byte> semanticValidations = [];
    private long semanticValidationIntent;
    private (bool IPv6, bool Core)? ordinaryPreference;
    /// <summary>
    /// Sampled before a remember preference is saved. If it has moved by the end of the save,
    /// PersistSessionChoiceCoreAsync rereads storage to see whether a clear landed in between.
    /// </summary>
    private long connectionChangeIntent;
    private CancellationTokenSource? subscriptionRestore;
    private readonly Task subscriptionMonitor;
    private readonly SemaphoreSlim automaticSubscriptionGate = new(1, 1);
    private Task? subscriptionRefreshRun;
    private string activeConfiguration = "";
    private const string AutomaticRefreshFailed = "账户订阅自动刷新未完成，已保留原配置；稍后会重试。";
    private WindowsUpdateManager updates;
    private int updateOperation;
    private readonly object updateCancellationSync = new();
    private CancellationTokenSource? updateCancellation;

    /// <summary>
    /// Starts a new sign-in generation for actions that change who is signed in. Login,
    /// CreateDeposit, Logout and RefreshSubscription cancel the login node sync. The first three
    /// also cancel managed refresh and pending updates, and return the incremented counter; every
    /// other action returns the counter unchanged. For example, with the counter at 5, Login
    /// returns 6 and makes any ticket 5 stale, while RefreshSubscription cancels the node sync and
    /// returns 5.
    /// </summary>
    private long InvalidateAuthenticationIntent(ClientAction action)
    {
        if (action is ClientAction.Login or ClientAction.CreateDeposit or ClientAction.Logout or ClientAction.RefreshSubscription)
        {
            CancelLoginNodes();
        }

        if (action is ClientAction.Login or ClientAction.CreateDeposit or ClientAction.Logout)
        {
            CancelManagedRefresh();
            CancelUpdateForAuthenticationChange();
            return Interlocked.Increment(ref authenticationIntent);
        }

        return Volatile.Read(ref authenticationIntent);
    }

    /// <summary>
    /// Validates a ticket from InvalidateAuthenticationIntent. Cancellation is checked first. The
    /// ticket is compared only for the four account-changing actions, so any other action accepts a
    /// stale ticket. A mismatch raises OperationCanceledException carrying ct, so callers treat a
    /// superseded sign-in like a cancelled one.
    /// </summary>
    private void CheckAuthenticationIntent(ClientAction action, long ticket, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (action is ClientAction.Login or ClientAction.CreateDeposit or ClientAction.Logout or ClientAction.RefreshSubscription &&
            ticket != Volatile.Read(ref authenticationIntent))
        {
            throw new OperationCanceledException(baa.dli.avH(), ct);
        }
    }

    /// <summary>
    /// Makes every captured scope and ticket stale without cancelling any work.
    /// </summary>
    private void InvalidateAuthenticationIntent() => Interlocked.Increment(ref authenticationIntent);

    /// <summary>
    /// Captures what a sign-in operation must still match when it ends: the client, the counter
    /// value, the account identity shown in the snapshot, and a remembered-session policy for this
    /// data directory. The policy is keyed by backendScope when that is set, otherwise by the
    /// client's gateway binding, so a restore before any sign-in still finds a store.
    /// </summary>
    private AuthenticationScope CaptureAuthentication(ManagedClient client) => new(
        client,
        Volatile.Read(ref authenticationIntent),
        Snapshot.AutomationAccountIdentity,
        new RememberedSessionPolicy(directory, backendScope ?? client.GatewayBinding))
    { AccountScope = CurrentAccountScope };

    /// <summary>
    /// A scope stays current only while all of these hold: the controller is not disposing, the
    /// same client object is installed, no newer sign-in generation has begun, and the snapshot
    /// shows the same account. A change to any one of them makes it stale.
    /// </summary>
    private bool AuthenticationIsCurrent(AuthenticationScope scope) =>
        !disposing && ReferenceEquals(backend, scope.Client) &&
        scope.Intent == Volatile.Read(ref authenticationIntent) &&
        scope.AccountIdentity == Snapshot.AutomationAccountIdentity;

    /// <summary>
    /// Cancellation is checked before staleness, and both surface as OperationCanceledException, so
    /// callers need only one handler.
    /// </summary>
    private void CheckAuthentication(AuthenticationScope scope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!AuthenticationIsCurrent(scope))
        {
            throw new OperationCanceledException(baa.dli.avH(), ct);
        }
    }

    /// <summary>
    /// Exception types treated as an unreadable or unwritable credential store: file, data, access,
    /// cryptography, Win32 or JSON faults. Exceptions of any other type are not matched by the
    /// filters that use this.
    /// </summary>
    private static bool CredentialStorageFailure(Exception error) =>
        error is IOException or InvalidDataException or UnauthorizedAccessException or
            System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception or JsonException;

    /// <summary>
    /// Restores a session saved at an earlier start. A refresh rejected for authentication logs the
    /// client out. Any other refresh failure keeps the stored session as it is, so the account
    /// stays usable while the panel is out of reach. After a successful refresh the account is read
    /// and applied, and the remember choice is saved again. Each step that writes shared state
    /// checks the scope first, so a sign-in or logout started in the meantime wins.
    /// </summary>
    private async Task RestoreRememberedSessionCoreAsync(AuthenticationScope scope, CancellationToken ct)
    {
        var client = scope.Client;
        // Only a session the user chose to remember is restored; a choice that cannot be read
        // counts as not remembered.
        bool? remembered;
        try { remembered = await scope.Policy.ReadAsync(ct).ConfigureAwait(false); }
        catch (Exception error) when (CredentialStorageFailure(error)) { remembered = null; }
        // Restore goes ahead only when the stored preference reads true and the client still holds
        // a stored session.
        if (remembered != true || await client.StoredSessionAsync(ct).ConfigureAwait(false) is not { } session)
        {
            return;
        }

        PanelSession current;
        try
        {
            current = await RefreshAccountSessionAsync(client, session, ct).ConfigureAwait(false);
        }
        catch (PanelRequestException error) when (error.Kind == PanelFailureKind.Authentication)
        {
            if (!AuthenticationIsCurrent(scope))
            {
                return;
            }
            // The refused session is forgotten here and at the panel.
            await client.LogoutAsync(CancellationToken.None).ConfigureAwait(false);
            CheckAuthentication(scope, ct);
            return;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            if (!AuthenticationIsCurrent(scope))
            {
                return;
            }
            accountSession = session;
            backendScope = scope.BackendScope;
            CheckAuthentication(scope, ct);
            return;
        }

        if (!AuthenticationIsCurrent(scope))
        {
            return;
        }
        accountSession = current;
        backendScope = scope.BackendScope;
        // Sampled so that a failed account read starts the node sync only if no new sign-in began
        // while it ran.
        long authenticationStarted = Volatile.Read(ref authenticationIntent);
        try
        {
            // The restored session is signed in as a sign-in leaves it: its account shown and the
            // account scope that the account rereads check.
            var account = await client.AccountAsync(current, ct).ConfigureAwait(false);
            CheckAuthentication(scope, ct);
            purchaseAccount = account;
            CurrentAccountScope = AccountScopeOf(current, account.Email);
            ApplyAccountPresentation(account);
            UpdateProfiles();
            await RefreshAccountCoreAsync(ct, account, backgroundLogin: true).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // A failed account read keeps the refreshed session. If nothing changed meanwhile, the
            // login node sync still starts, and the method returns without saving the remember
            // choice.
            if (!AuthenticationIsCurrent(scope) || authenticationStarted != Volatile.Read(ref authenticationIntent))
            {
                return;
            }

            // The login node sync (ScheduleLoginNodes) starts only for a signed-in, non-guest
            // account, and at most once at a time.
            ScheduleLoginNodes(purchaseAccount!, true);
            CheckAuthentication(scope, ct);
            return;
        }

        // The session was restored from storage and refreshed successfully, so it is remembered by
        // definition. The save below only records that choice again.
        rememberCurrentSession = true;
        if (accountSession is not null && AuthenticationIsCurrent(scope))
        {
            try { await PersistSessionChoiceCoreAsync(scope, accountSession, true, ct, client).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // The account is already usable; a storage write failure must not discard it
                // or erase the remembered session that still matches the running configuration.
            }
        }
    }

    /// <summary>
    /// Refreshes the session, confirms it with a subscription read, and then normalises failures.
    /// ClassifyPanelFailure decides which exceptions are handled; those it returns null for pass
    /// through unchanged. An authentication failure becomes a non-retryable one with BindingProven
    /// set. A Forbidden reply is also treated as authentication when the session's ExpiresAt has
    /// passed: with ExpiresAt at 10:00 and the clock at 10:05 it is, and with no ExpiresAt it stays
    /// Forbidden. Other kinds keep their kind and retry flag.
    /// </summary>
    private async Task<PanelSession> RefreshAccountSessionAsync(ManagedClient client, PanelSession session, CancellationToken ct)
    {
        try
        {
            var refreshed = await client.RefreshAsync(session, ct).ConfigureAwait(false);
            // The subscription read confirms that the refreshed session still reaches the account,
            // so a session the panel refuses fails here rather than in later work.
            await client.SubscriptionAsync(refreshed, ct).ConfigureAwait(false);
            return refreshed;
        }
        catch (Exception error) when (ClassifyPanelFailure(error) is { } failure)
        {
            if (failure.Kind == PanelFailureKind.Authentication)
            {
                throw new PanelRequestException(failure.Kind, baa.dli.axg(), retryable: false) { BindingProven = true };
            }
            if (failure.Kind == PanelFailureKind.Forbidden && session.ExpiresAt is { } expiry &&
                DateTimeOffset.UtcNow >= expiry)
            {
                throw new PanelRequestException(PanelFailureKind.Authentication, baa.dli.axg(), retryable: false) { BindingProven = true };
            }
            throw new PanelRequestException(failure.Kind, baa.dli.axf(), null, retryable: failure.Retryable);
        }
    }

    /// <summary>
    /// Saves the remember preference and reports what storage ended up holding: Ignored for a stale
    /// scope, Saved or Cleared on success, and Unavailable when storage can't be used. With
    /// credentialClient null, the scope must be current and the snapshot must already show the same
    /// choice. With a client given, only the backend's gateway binding must match the scope.
    /// </summary>
    private async Task<RememberResult> PersistSessionChoiceCoreAsync(AuthenticationScope scope, PanelSession session,
        bool remember, CancellationToken ct, ManagedClient? credentialClient)
    {
        // The panel client keeps the session itself in its credential store; the scope's policy
        // records whether that session is restored at the next start.
        var client = credentialClient;
        RememberedSessionPolicy policy = scope.Policy;
        // The connection-change intent is sampled before anything is written. A clear accepted
        // while this save is in progress can then be detected afterwards.
        long policyIntent = Volatile.Read(ref connectionChangeIntent);
        // Credential writes are serialised: the caller (PersistSessionChoiceAsync) holds
        // credentialMutation, so a save and a clear for the same store never interleave.
        try
        {
            bool current = client is null ? AuthenticationIsCurrent(scope) && Snapshot.RememberLogin == remember : backend?.GatewayBinding == scope.BackendScope;
            if (!current)
            {
                return RememberResult.Ignored;
            }

            await policy.SaveAsync(remember, ct).ConfigureAwait(false);
            rememberCurrentSession = remember;
            // A requested clear returns Cleared at once, without the reread that follows for
            // saves.
            if (!remember)
            {
                return RememberResult.Cleared;
            }
            // The connection-change intent moved during the save and the store now reads false.
            // This means a logout's clear landed after the save, and the clear is honoured instead
            // of reporting Saved.
            if (Volatile.Read(ref connectionChangeIntent) != policyIntent && await policy.ReadAsync(ct).ConfigureAwait(false) == false)
            {
                rememberCurrentSession = false;
                return RememberResult.Cleared;
            }
            return RememberResult.Saved;
        }
        catch (InvalidOperationException)
        {
            return RememberResult.Unavailable;
        }
        catch (Exception error) when (CredentialStorageFailure(error))
        {
            // A storage fault leaves it unclear whether the write landed. The store is re-read,
            // and the choice is reported only when the store reads it back.
            try
            {
                // For example, a save of true that throws IOException but then reads back true is
                // reported as Saved. A read of false or null gives Unavailable.
                return await policy.ReadAsync(ct).ConfigureAwait(false) == remember
                    ? remember ? RememberResult.Saved : RememberResult.Cleared
                    : RememberResult.Unavailable;
            }
            catch (OperationCanceledException) { throw; }
            catch { return RememberResult.Unavailable; }
        }
    }

    /// <summary>
    /// Waits until no credential write holds credentialMutation, then releases it at once. It
    /// blocks nothing afterwards and takes no cancellation token.
    /// </summary>
    private async Task DrainAuthenticationStorageAsync()
    {
        await credentialMutation.WaitAsync().ConfigureAwait(false);
        credentialMutation.Release();
    }

    /// <summary>
    /// Writes a cleared remember preference with no cancellation token, so the clear is not
    /// abandoned partway. Returns whether the write succeeded: every failure except cancellation
    /// becomes false.
    /// </summary>
    private static async Task<bool> DisableRememberingAsync(AuthenticationScope scope, ManagedClient credentialClient)
    {
        try
        {
            await scope.Policy.SaveAsync(false, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (Exception error) when (CredentialStorageFailure(error))
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the panel's registration settings into AuthenticationOptions for the sign-in form. The
    /// snapshot's options are cleared first, so the form shows no stale options while the read runs
    /// or after it fails. If the configuration or its registration entry is not a JSON object, the
    /// method throws InvalidDataException and the options stay null.
    /// </summary>
    private async Task<AuthenticationOptions> LoadAuthenticationOptionsAsync(ManagedClient client, CancellationToken ct)
    {
        Set(Snapshot with
        {
            AuthenticationOptions = null,
            EmailCodeDeadlines = emailCodeCooldown.Deadlines()
        }, false);
        // The panel's client configuration carries its registration page settings.
        JsonElement page = await client.ClientConfigurationAsync(ct).ConfigureAwait(false);
        if (page.ValueKind != JsonValueKind.Object || !page.TryGetProperty(baa.dli.awh(), out JsonElement register) ||
            register.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(Dordator.Client.Localization.L.T(baa.dli.awi()));
        }

        // Reads a short display string from a JSON object. A missing, non-string or over-long
        // value gives the fallback. Otherwise control characters are removed and the rest is
        // trimmed, and an empty result also gives the fallback. For example, "\tEmail " with
        // maximum 40 becomes "Email". A 50-character value with maximum 40 gives the fallback,
        // even if stripping would have shortened it, because length is checked first.
        string text(JsonElement container, string name, int maximum, string fallback)
        {
            if (!container.TryGetProperty(name, out JsonElement value) || value.ValueKind != JsonValueKind.String ||
                value.GetString() is not { } content || content.Length > maximum)
            {
                return fallback;
            }
            string clean = string.Concat(content.Where(character => !char.IsControl(character))).Trim();
            return clean.Length == 0 ? fallback : clean;
        }
        // Hand processing applies only when this registration property is an integer equal to 2.
        // It then turns off both the e-mail and image code requirements.
        bool handProcessing = register.TryGetProperty(baa.dli.awj(), out JsonElement codeDisplay) &&
                              codeDisplay.TryGetInt64(out long code) && code == 2;
        // A field list that is a JSON array takes precedence; without one, the flat registration
        // properties in the else branch are read.
        JsonElement fields = register.TryGetProperty(baa.dli.awk(), out JsonElement items) && items.ValueKind == JsonValueKind.Array
            ? items
            : default;

        bool emailCode = false;
        bool imageCode = false;
        int inviteField = 0;
        if (fields.ValueKind == JsonValueKind.Array)
        {
            // Requirements accumulate across items, so one matching field is enough to set the
            // e-mail or image code flag. The invite mode comes from the first invite-like field
            // only, since both branches need inviteField still at 0. For example, a plain invite
            // field followed by a sealed one gives mode 2, and no invite is required.
            foreach (JsonElement item in fields.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string kind = text(item, baa.dli.awl(), 40, "");
                emailCode |= kind == baa.dli.awf() && !handProcessing;
                imageCode |= kind == baa.dli.awc() && !handProcessing && !string.Equals(text(item, baa.dli.awm(), 80, ""), baa.dli.axh(), StringComparison.Ordinal);
                if (kind == baa.dli.awn() && item.TryGetProperty(baa.dli.awo(), out JsonElement seal) && seal.ValueKind == JsonValueKind.True && inviteField == 0)
                {
                    inviteField = 1;
                }
                else if ((kind == baa.dli.awp() || string.Equals(text(item, baa.dli.awg(), 80, ""), baa.dli.awp(), StringComparison.Ordinal) || (string.Equals(text(item, baa.dli.awm(), 80, ""), baa.dli.awH(), StringComparison.Ordinal) && text(item, baa.dli.awq(), 40, "") == baa.dli.awr())) && inviteField == 0)
                {
                    inviteField = 2;
                }
            }
        }
        else
        {
            // Without a field list, the e-mail code needs its property to be the integer 1, and
            // the image code is on when its property is missing or JSON false. A true sealed
            // property gives invite mode 1; otherwise a positive display count gives mode 2;
            // otherwise the mode is 0.
            emailCode = register.TryGetProperty(baa.dli.aws(), out JsonElement email) && email.TryGetInt32(out int emailValue) && emailValue == 1;
            imageCode = !register.TryGetProperty(baa.dli.awj(), out JsonElement manualCode) || manualCode.ValueKind == JsonValueKind.False;
            inviteField = register.TryGetProperty(baa.dli.awt(), out JsonElement seal) && seal.ValueKind == JsonValueKind.True
                    ? 1
                    : register.TryGetProperty(baa.dli.awu(), out JsonElement inviteDisplay) && inviteDisplay.TryGetInt32(out int displayed) && displayed > 0
                    ? 2
                    : 0;
        }

        // An invite is required only for mode 1 (a sealed invite field). Registrations the site
        // processes by hand (display code 2) are made on the website, not here.
        var options = new AuthenticationOptions(officialWebsite.AbsoluteUri, handProcessing, emailCode, inviteField == 1, []) { ImageCaptchaRequired = imageCode };
        // Published after parsing with fresh cooldown deadlines, since the options were cleared
        // while the read ran.
        Set(Snapshot with
        {
            AuthenticationOptions = options,
            EmailCodeDeadlines = emailCodeCooldown.Deadlines()
        }, false);
        return options;
    }

    /// <summary>
    /// Only the listed billing period codes (BillingPeriods) are accepted. Any other value throws
    /// instead of being sent to the service.
    /// </summary>
    private static (string Value, string Label, string Description) PurchasePeriod(string value) =>
        BillingPeriods.FirstOrDefault(period => period.Code == value) is { Code: not null } match
            ? match
            : throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.avh()));

    /// <summary>
    /// Returns the panel client once any work holding authenticationLock has finished. The lock is
    /// taken and released at once, only to wait. Throws InvalidOperationException when no client is
    /// configured, and honours ct while waiting.
    /// </summary>
    private async Task<ManagedClient> RequireBackendAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (backend is null)
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(BackendNotConfigured));
        }
        await authenticationLock.WaitAsync(ct).ConfigureAwait(false);
        authenticationLock.Release();
        return backend;
    }

    /// <summary>
    /// Returns a session newly confirmed with the panel for the current sign-in. The held session
    /// is used only while the same client and generation are current, and it is refreshed on every
    /// call. If the panel rejects it for authentication, the generation is advanced, the login node
    /// sync is cancelled and HandleServiceAuthenticationAsync runs; the method then throws
    /// InvalidOperationException as in the no-session case. With deferSessionRevocation true, that
    /// rejection propagates instead, leaving the session and counter untouched. Other refresh
    /// failures also propagate.
    /// </summary>
    private async Task<PanelSession> RequireSessionAsync(CancellationToken ct, bool deferSessionRevocation = false)
    {
        ManagedClient client = await RequireBackendAsync(ct).ConfigureAwait(false);
        long ticket = Volatile.Read(ref authenticationIntent);
        if (accountSession is { } session && ReferenceEquals(backend, client) && AuthenticationIsCurrent(new AuthenticationScope(client, ticket, Snapshot.AutomationAccountIdentity, new RememberedSessionPolicy(directory, backendScope ?? client.GatewayBinding))))
        {
            // Still accepted by the service; only a verification attempt is coalesced and time-bounded.
            try
            {
                PanelSession refreshed = await RefreshAccountSessionAsync(client, session, ct).ConfigureAwait(false);
                // The panel client keeps the refreshed session (ManagedClient adopts it); it becomes
                // the held one too while the same sign-in is current, so the readers that compare a
                // session with accountSession (ReferenceEquals) accept it.
                if (ReferenceEquals(accountSession, session) && ticket == Volatile.Read(ref authenticationIntent))
                {
                    accountSession = refreshed;
                }
                return refreshed;
            }
            catch (PanelRequestException error) when (!deferSessionRevocation && error.Kind == PanelFailureKind.Authentication)
            {
                InvalidateAuthenticationIntent();
                CancelLoginNodes();
                string? binding = backend?.GatewayBinding;
                bool current = ReferenceEquals(backend, client) && ticket == Volatile.Read(ref authenticationIntent) && error.BindingProven;
                if (current) accountSession = null;
                await HandleServiceAuthenticationAsync(error.Kind, current, error.BindingProven, binding).ConfigureAwait(false);
                ticket = Interlocked.Increment(ref authenticationIntent);
                if (current) RecordDiagnostic(DiagnosticEventKind.OperationFailure);
            }
        }
        throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.ayk()));
    }

    /// <summary>
    /// Account refresh with no account already read, unlike the restore path, which passes the
    /// account it has just loaded.
    /// </summary>
    private Task RefreshAccountAsync(CancellationToken ct) =>
        RefreshAccountCoreAsync(ct, null);

    /// <summary>
    /// Chooses between two failure messages, depending on whether the account read itself
    /// succeeded.
    /// </summary>
    private static string AccountReadFailure(bool accountRead) => accountRead
        ? baa.dli.avi()
        : baa.dli.avI();

    /// <summary>
    /// True when the profile's saved source yields at least one node target. It uses cached
    /// inventory metadata for this profile and account, and the empty dictionary supplies no live
    /// data. Parse or inventory failures count as no usable nodes instead of throwing.
    /// </summary>
    private bool HasUsableManagedNodes(StoredProfile profile)
    {
        try
        {
            OfflineNodeInventory.Metadata? cached = nodeInventoryCache.GetValueOrDefault(InventoryCacheKey(profile, Snapshot.AutomationAccountIdentity));
            return OfflineNodeInventory.Build(profile.SavedSource(), Snapshot.Settings, new Dictionary<string, string>(), cached).Metadata.Targets.Length > 0;
        }
        catch (Exception error) when (IsNodeInventoryFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Failures that a malformed profile or node list can raise while an inventory is built;
    /// exceptions of other types propagate to the caller.
    /// </summary>
    private static bool IsNodeInventoryFailure(Exception error) => error is
        InvalidDataException or JsonException or YamlDotNet.Core.YamlException or
        FormatException or ArgumentException or InvalidOperationException or OverflowException;

    /// <summary>
    /// Decides whether a managed candidate must still fetch node sources. It throws
    /// InvalidDataException when the candidate has no targets and every provider is already
    /// resolved or has the status from baa.dli.aHX(), since nothing more could be fetched. A
    /// candidate with no targets and no providers also throws, because All is true on an empty
    /// list. Otherwise it returns true only when the configuration carries no inline managed nodes.
    /// </summary>
    private static bool ManagedCandidateNeedsNodeSources(StoredProfile candidate, ClientSettings settings)
    {
        JsonObject configuration = ProfileRepository.Parse(candidate.Content);
        ProfilePreparation.CheckManagedSubscriptionSource(configuration);
        OfflineNodeInventory.Metadata discovered = OfflineNodeInventory.Build(candidate, settings, new Dictionary<string, string>(), live: null).Metadata;
        if (discovered.Targets.Length == 0 && discovered.Providers.All(static provider =>
                provider.IsResolved || provider.Status == baa.dli.aHX())) throw new InvalidDataException(Dordator.Client.Localization.L.T(baa.dli.aiw()));

        return !ProfilePreparation.HasInlineManagedNodes(configuration);
    }

    /// <summary>
    /// Signs in with the request's identifier and secret, then records the session and the remember
    /// choice. The identifier must classify as a known login kind. The panel call runs under a
    /// token linked to controller shutdown, and the scope is checked before and after it, so a
    /// newer sign-in or logout discards the result. Returns the ticket from
    /// InvalidateAuthenticationIntent for later checks.
    /// </summary>
    private async Task<long> LoginAccountAsync(ManagedClient client, ClientRequest request, CancellationToken ct)
    {
        var publicAddress = request.Text ?? throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.avZ()));
        LoginIdentifierKind identifierKind = LoginIdentity.Classify(publicAddress);
        if (identifierKind == LoginIdentifierKind.Unknown)
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awa()));
        }

        string? indexCode = request.Find(baa.dli.awb());
        string? imageCode = request.Find(baa.dli.awc());
        if (string.IsNullOrWhiteSpace(request.VisibleImageCaptcha))
        {
            imageCode = null;
        }

        var options = Snapshot.AuthenticationOptions;
        // An indexCode given when the loaded options require neither an image captcha nor an
        // e-mail code is refused before any panel call.
        if (indexCode is not null && options?.ImageCaptchaRequired != true && options?.EmailCodeRequired != true)
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awd()));
        }

        if (options?.ImageCaptchaRequired == true && indexCode is null)
        {
            if (string.IsNullOrWhiteSpace(indexCode) ||
                imageCode is not { Length: >=4 and <=6 } || !char.IsAsciiDigit(imageCode[0]))
            {
                throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awe()));
            }
        }
        // Only an e-mail code that is present but blank is refused here; a missing one passes this
        // check.
        if (options?.EmailCodeRequired == true && request.Find(baa.dli.awf()) is { } emailCode &&
            string.IsNullOrWhiteSpace(emailCode))
        {
            throw new InvalidOperationException(Dordator.Client.Localization.L.T(baa.dli.awg()));
        }
        // A VisibleIntent of 0 or less skips saving the remember preference, and the sign-in then
        // counts as remembered.
        long visibleIntent = request.VisibleIntent;
        long ticket = InvalidateAuthenticationIntent(ClientAction.Login);
        var scope = CaptureAuthentication(client);
        PanelSession result;
        try {
            using var operationCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token); var operationToken = operationCancellation.Token;
            CheckAuthentication(scope, operationToken);
            result = await client.LoginAsync(publicAddress, request.Secret ?? "", operationToken).ConfigureAwait(false);
            CheckAuthentication(scope, operationToken);
        } catch (OperationCanceledException cancelled) when (cancelled.CancellationToken == stopping.Token) {
            throw new OperationCanceledException(cancelled.Message, cancelled, ct);
        }
        // With a positive VisibleIntent the preference is saved first, and the sign-in counts as
        // remembered when storage reports Saved or Cleared; Ignored or Unavailable leaves it
        // unremembered.
        bool remember = visibleIntent <= 0 || await PersistSessionChoiceCoreAsync(scope, result, true, ct, client).ConfigureAwait(false) is { } choice && (choice == RememberResult.Saved || choice == RememberResult.Cleared);
        if (!AuthenticationIsCurrent(scope))
        {
            // A new session that became stale only because the shown account changed is logged out
            // at the panel, so it is not left open. A newer sign-in or a replaced client leaves it
            // alone. Either way the login ends in cancellation.
            if (AuthenticationIsCurrent(scope with { AccountIdentity = Snapshot.AutomationAccountIdentity }))
            {
                try { await client.LogoutAsync(CancellationToken.None).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
            }
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        accountSession = result;
        // Keeps a binding recorded earlier; only when none is set is the client's current binding
        // recorded.
        backendScope ??= client.GatewayBinding;
        // When remembering could not be recorded, a cleared preference is written so a later start
        // won't restore this session; the result of that write is not checked.
        if (!remember)
        {
            await DisableRememberingAsync(scope, client).ConfigureAwait(false);
        }
        // Checked again because the preference write awaited, and a newer sign-in may have begun
        // during it.
        if (!AuthenticationIsCurrent(scope))
        {
            throw new OperationCanceledException(baa.dli.avW(), ct);
        }
        rememberCurrentSession = remember;
        return ticket;
    }

    /// <summary>
    /// Asks the panel to send a verification code to the given address, passing request.Flag
    /// through, and converts failures to PanelRequestException so callers handle one type.
    /// HttpRequestException and TimeoutException become retryable Network failures. Malformed
    /// replies and backend response errors become Service failures. Other backend errors are
    /// Service failures, retryable only when a retry time is given or the error kind is Transport.
    /// A PanelRequestException is passed through as it is.
    /// </summary>
    private async Task SendEmailCodeAsync(ManagedClient client, ClientRequest request, CancellationToken ct)
    {
        string address = Required(request.Text ?? "", baa.dli.axi());
        try
        {
            await client.SendVerificationAsync(address, request.Flag, null, ct).ConfigureAwait(false);
        }
        catch (PanelRequestException)
        {
            throw;
        }
        catch (HttpRequestException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, baa.dli.axj(), error, retryable: true);
        }
        catch (TimeoutException error)
        {
            throw new PanelRequestException(PanelFailureKind.Network, baa.dli.axk(), error, retryable: true);
        }
        catch (InvalidDataException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axl(), error);
        }
        catch (JsonException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axl(), error);
        }
        catch (BackendException error) when (error.Kind == BackendErrorKind.Response)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axl(), error);
        }
        catch (BackendException error)
        {
            throw new PanelRequestException(PanelFailureKind.Service, baa.dli.axm(error.Message), error, retryable: error.RetryAt is not null || error.Kind == BackendErrorKind.Transport);
        }
    }
}
