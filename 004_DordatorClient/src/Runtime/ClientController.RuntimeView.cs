using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Views of this client's connection and of the settings page, built from the controller's fields
// and snapshot. The core itself runs in the service and is reached through IConnectionService.
public sealed partial class ClientController
{
    private SettingsWindow? settingsView;
    private CoreControllerClient? runtimeController;
    /// <summary>The settings the running core took, with the connection generation they belong to.</summary>
    private (long Generation, ClientSettings Core)? runtimeCore;

    /// <summary>The settings page as the controller drives it; none once the controller is disposed.</summary>
    private SettingsWindow? SettingsView => disposing ? null : settingsView ??= new SettingsWindow(this);

    /// <summary>Held while the running core is replaced, so its health is not judged meanwhile.</summary>
    private QuietScope QuietGuard { get; } = new();

    /// <summary>
    /// The connection this client started and the service still runs for it, while it is connecting
    /// or connected; null otherwise.
    /// </summary>
    private ConnectionRuntime? CurrentRuntime =>
        ownsConnection && Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected
            ? RuntimeView()
            : null;

    /// <summary>The connection that is up (connected), as CurrentRuntime shows it; null otherwise.</summary>
    private ConnectionRuntime? ActiveRuntime =>
        ownsConnection && Snapshot.Phase == ConnectionPhase.Connected ? RuntimeView() : null;

    /// <summary>
    /// The running connection: its core keeps the settings and ports it was started with (or last
    /// took live) while the settings may already name others; its revision is that of the
    /// profiles and settings (the system proxy is none of the core's inputs), bound to the profile
    /// and account it runs for.
    /// </summary>
    private ConnectionRuntime RuntimeView()
    {
        var settings = Snapshot.Settings;
        var generation = Interlocked.Read(ref connectionGeneration);
        if (runtimeCore is not { } held || held.Generation != generation)
            runtimeCore = held = (generation, settings with
            {
                MixedPort = Snapshot.ActiveMixedPort ?? settings.MixedPort,
                ControllerPort = Snapshot.ActiveControllerPort ?? settings.ControllerPort
            });
        var core = held.Core;
        var secret = Snapshot.ProfileId;
        var account = BridgeNames.RuntimeScopeTicket(Snapshot.ProfileId, ownsConnection,
            Snapshot.AutomationAccountIdentity, Snapshot.IsGuest, secret);
        var revision = RuntimeCoreState.ConfigurationRevision(
            RuntimeCoreState.RevisionFor(profiles, settings, Snapshot.Rewrite), settings, core.TunEnabled,
            SystemNetworkInterfaces.Empty, core.MixedPort, account);
        var launch = new ConnectionLaunch(core, core, ServerUrl, revision, RuntimeScope(revision, secret), secret,
            new LaunchProfile(core.TunEnabled), runtimeController ??= new CoreControllerClient(service, SwitchRuntimeModeAsync));
        return new ConnectionRuntime(launch, core, Snapshot.SystemProxyActive ?? core.SystemProxyEnabled,
            Snapshot.ProfileId, new BridgeState(Snapshot.Phase == ConnectionPhase.Connected ? "running" : "starting"),
            !configurationApplyUnknown && controllerReadinessFailures == 0, revision);
    }

    /// <summary>
    /// Points the user's system proxy at <paramref name="runtime"/>'s mixed port, or puts the
    /// user's own setting back; the snapshot then shows what the proxy setting holds.
    /// </summary>
    private void SetRuntimeSystemProxy(ConnectionRuntime runtime, bool enabled)
    {
        var port = runtime.Core.MixedPort;
        if (enabled) proxy.Enable(port, stopping.Token);
        else proxy.Disable();
        var observation = ReadProxyObservation(port);
        systemProxyFailures = 0;
        Set(WithProxyObservation(Snapshot, observation, enabled && observation != SystemProxyObservation.Active), false);
    }

    /// <summary>The routing scope of a core configuration revision: the revision bound to its secret.</summary>
    private static string RuntimeScope(string revision, string secret) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(revision + "\n" + secret)))[..32].ToLowerInvariant();

    /// <summary>The address the profile's nodes come from (its source), which a direct route keeps.</summary>
    private string? ServerUrl => string.IsNullOrEmpty(CurrentProfile.SourceUrl) ? null : CurrentProfile.SourceUrl;

    /// <summary>A settings change has settled: the core's health is judged afresh.</summary>
    private void OnQuiet()
    {
        QuietGuard.Leave();
        ResetHealth();
    }

    /// <summary>The health failures counted so far are dropped.</summary>
    private void ResetHealth()
    {
        controllerReadinessFailures = 0;
        systemProxyFailures = 0;
    }

    /// <summary>
    /// Ends a live settings apply: the core now runs <paramref name="revision"/> in
    /// <paramref name="scope"/>, and the system proxy follows the applied settings.
    /// </summary>
    private async Task CompleteSuccessfulLiveApplyAsync(ClientSettings settings, CoreRuntimeDifferences differences,
        ConnectionLaunch launcher, string revision, string scope, bool modeChanged, ClientSettings previous,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        runtimeCore = (Interlocked.Read(ref connectionGeneration), settings with
        {
            MixedPort = launcher.Core.MixedPort, ControllerPort = launcher.Core.ControllerPort, AllowLan = launcher.Core.AllowLan
        });
        Set(Snapshot with
        {
            Settings = settings,
            RuntimeCoreRevision = revision,
            RuntimeDifferences = differences & ~CoreRuntimeDifferences.Mode
        }, false);
        if (modeChanged) clashApi?.InvalidateProxyReads();
        if (settings.SystemProxyEnabled != previous.SystemProxyEnabled)
            await EnsureSystemProxyGuardAsync(settings.SystemProxyEnabled, ct);
        OnQuiet();
        // The service's core takes TUN only when it starts: the connection is made again, unless
        // the mode switch already made it again with these settings.
        if (differences.HasFlag(CoreRuntimeDifferences.Tun) && !modeChanged && ownsConnection)
        {
            lock (recoveryGate) recovery.ConnectionRequested();
            await DisconnectAsync(ct);
            await ConnectAsync(ct);
        }
    }

    /// <summary>
    /// Has the running core take <paramref name="mode"/>: the service's core takes its mode from
    /// the configuration it starts with, so the connection is made again with the settings that
    /// name it.
    /// </summary>
    private async Task SwitchRuntimeModeAsync(string mode, CancellationToken ct)
    {
        if (Snapshot.Settings.Mode != mode) Set(Snapshot with { Settings = Snapshot.Settings with { Mode = mode } }, false);
        lock (recoveryGate) recovery.ConnectionRequested();
        await DisconnectAsync(ct);
        await ConnectAsync(ct);
    }

    /// <summary>The LAN or TUN interface changed: the service's TUN state is read again.</summary>
    private Task RefreshTrustedInterfaceAsync(CancellationToken ct) => RefreshTunServiceAsync(ct);

    /// <summary>Connects without the geo plan; true when the connection came up.</summary>
    private async Task<bool> StartDirectAsync(CancellationToken ct)
    {
        GeoProxyPlan.Close(ref activeGeoPlan);
        try
        {
            await ConnectAsync(ct);
            return Snapshot.Phase == ConnectionPhase.Connected;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error)
        {
            RecordOperationFailure(error);
            return false;
        }
    }

    /// <summary>
    /// Records a connection that came up as the running one: recovery counts it as connected and
    /// its health starts afresh. A runtime replaced meanwhile is left to its own completion.
    /// </summary>
    private Task CompleteConnectionAsync(string secret, int attempt, bool resumed, CancellationToken ct,
        bool ownsRuntime, bool publish, bool direct, ConnectionRuntime? previous, ConnectionRuntime? revertive,
        ConnectionRuntime? runtime, bool preserveWhenSystemInactiveDuringLateAudit, bool successfulTun)
    {
        ct.ThrowIfCancellationRequested();
        if (secret != Snapshot.ProfileId || Snapshot.Phase != ConnectionPhase.Connected) return Task.CompletedTask;
        lock (recoveryGate) recovery.ConnectionSucceeded();
        ResetHealth();
        if (publish) Set(Snapshot with { RuntimeDifferences = CoreRuntimeDifferences.None }, false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs <paramref name="update"/> on the open chain editor (the profile's chain choices); a
    /// true result means it closed the editor.
    /// </summary>
    private void UpdateChainEditor(Func<ClientSnapshot, bool> update) => update(Snapshot);

    /// <summary>The chain editor shows choices of the running mode's groups.</summary>
    private static bool ShowSettings(ClientSnapshot editor) => editor.ChainExitChoices.Count > 0;

    /// <summary>Closes the chain editor: its choices are stale after a mode change.</summary>
    private void CloseEditor(ClientSnapshot editor) =>
        Set(Snapshot with { ChainEntryNames = [], ChainExitChoices = [] }, false);

    /// <summary>The profile a stored sign-in runs: the current one while signed in.</summary>
    private Task<StoredProfile?> ReadAccessTokenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<StoredProfile?>(Snapshot.IsAuthenticated && profiles.Count > 0 ? CurrentProfile : null);
    }

    /// <summary>The stored access to a profile; <paramref name="allowPersist"/> false keeps it in memory only.</summary>
    private static AccessToken? SavePasswordToken(StoredProfile? profile, bool allowPersist) =>
        profile is null ? null : new AccessToken(profile, allowPersist);

    /// <summary>A profile's stored access and the configuration text it runs.</summary>
    private sealed record AccessToken(StoredProfile Profile, bool Persisted)
    {
        internal string? ReadRuntimeText() => string.IsNullOrWhiteSpace(Profile.Content) ? null : Profile.Content;
    }

    /// <summary>
    /// The settings page as the controller drives it: the TUN service state it shows goes into
    /// the snapshot (TunService), and its prompts become the snapshot's notice. The controller
    /// cannot wait for an answer, so a prompt's answer is what the settings already ask for: while
    /// TUN is switched on, the service is installed when the prompt offers it, else waited for.
    /// </summary>
    private sealed class SettingsWindow(ClientController owner)
    {
        /// <summary>The TUN adapters last shown.</summary>
        internal string[] Adapters { get; private set; } = [];

        /// <summary>True while TUN is shown as locked (not entitled).</summary>
        internal bool Locked { get; private set; }

        /// <summary>True when the user switched TUN on.</summary>
        internal bool Required => owner.Snapshot.Settings.TunEnabled;

        /// <summary>The settings the page shows as applied.</summary>
        internal ClientSettings Applied => owner.Snapshot.Settings;

        /// <summary>True while the client runs.</summary>
        internal bool Running => !owner.disposing;

        internal void SetTunService(bool installed, bool running, string[] adapters, bool locked)
        {
            Adapters = adapters;
            Locked = locked;
            var shown = owner.Snapshot.TunService ?? new TunServiceInfo(TunServiceState.Unknown, "", "", false);
            var state = installed && running ? TunServiceState.Running
                : installed ? TunServiceState.Repair
                : shown.State is TunServiceState.Running or TunServiceState.Repair or TunServiceState.Transitioning
                    ? TunServiceState.Stopped
                    : shown.State;
            owner.Set(owner.Snapshot with { TunService = shown with { State = state } }, false);
        }

        internal TunServicePrompt ShowTunPrompt(bool offerInstall, string message)
        {
            owner.Set(owner.Snapshot with { Notice = message }, false);
            if (!Required) return TunServicePrompt.Cancel;
            return offerInstall ? TunServicePrompt.Install : TunServicePrompt.Wait;
        }

        /// <summary>Whether a failed wait may be tried again: not without the user.</summary>
        internal bool WaitMayRetry() => false;
    }

    /// <summary>A period in which the running core is being replaced.</summary>
    private sealed class QuietScope
    {
        private int held;
        internal bool Held => Volatile.Read(ref held) != 0;
        internal void Enter() => Volatile.Write(ref held, 1);
        internal void Leave() => Volatile.Write(ref held, 0);
    }
}
