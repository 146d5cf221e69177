/*
 * Manages the TUN service and the switching of connection settings for the client controller.
 * RefreshTunServiceAsync and PrepareTunServiceAsync read, install, repair or verify the service
 * through AdaptiveConnectionService, and report the results to the settings view. Setting changes
 * go through ApplyClientSettingsAsync, which applies them to the running core live, stores them
 * when nothing runs, or rebuilds the connection with DisconnectAsync followed by ConnectAsync.
 * ApplyConnectionSwitchAsync, PreferOrdinaryProxyAsync and the no-runtime branch of
 * ApplyLiveSystemProxyAsync all call into it. Shared state is the Snapshot, replaced only through
 * Set, plus ordinaryPreference and recovery, which is touched only under recoveryGate.
 * BlockingSettingsChange and QuietGuard are released in a finally block.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Numerics;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Makes two reads. When the current service is an AdaptiveConnectionService, its TUN info is
    /// first written into the snapshot. A separate installer instance is then built off the UI
    /// thread, and its status drives the settings view. Both Running and Repair show the service as
    /// running and enabled. Any failure other than cancellation shows it as stopped with no adapter
    /// names. The installer is disposed on every path.
    /// </summary>
    private async Task RefreshTunServiceAsync(CancellationToken ct)
    {
        if (service is AdaptiveConnectionService adaptive)
        {
            var info = await Task.Run(adaptive.ReadTunService, ct);
            Set(Snapshot with { TunService = info });
        }
        // ConfigureAwait(true) resumes on the captured context, so SettingsView is updated from
        // the thread that started the refresh.
        var installer = await Task.Run(() => new AdaptiveConnectionService(directory), ct).ConfigureAwait(true);
        try
        {
            var status = await Task.Run(installer.ReadTunService, ct).ConfigureAwait(true);
            // Checked after the blocking read, so a refresh cancelled during it never writes a
            // stale status into the view.
            ct.ThrowIfCancellationRequested();
            var running = status.State is TunServiceState.Running or TunServiceState.Repair;
            SettingsView?.SetTunService(running, running, VirtualAdapterStatus.Names(),
                !TunCapabilityDetector.HasSubscriptionAuthority());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // The authority flag is still recomputed here, so a failed read only clears the
            // running state and the adapter list.
            SettingsView?.SetTunService(false, false, [], !TunCapabilityDetector.HasSubscriptionAuthority());
        }
        finally { installer.Dispose(); }
    }

    /// <summary>
    /// Returns true when the caller may go on with the TUN service and false when it should not. It
    /// uses at most two attempts spaced 800 ms apart. A state that needs the user (Missing,
    /// Stopped, Reinstall or Unknown) leads to a prompt and then an install, reconnect or
    /// uninstall, checked by VerifyRunning. For Running or Repair, only the first attempt decides
    /// whether a repair probe is needed. It returns false when the service is unavailable or no
    /// settings view exists.
    /// </summary>
    private async Task<bool> PrepareTunServiceAsync(
        AdaptiveConnectionService installer, CancellationToken ct,
        bool repair = false)
    {
        if (!installer.Available || SettingsView is not { } settings) return false;
        const int windowMs = 800;
        const int maxAttempts = 2;
        // This is true while an ordinary override is held, or while the launch-resume record
        // matches the current profile, settings and rewrite. It only gates the passive health
        // request further down.
        var resume = ordinaryPreference != null
            || (launchResume?.Matches(CurrentProfile, Snapshot.Settings, Snapshot.Rewrite) == true);
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Status is re-read on each attempt, so the second attempt sees the result of any
            // uninstall done by the first.
            var status = await Task.Run(installer.ReadTunService, ct).ConfigureAwait(true);
            ct.ThrowIfCancellationRequested();
            if (status.State is TunServiceState.Missing or TunServiceState.Stopped or TunServiceState.Reinstall or TunServiceState.Unknown)
            {
                // The first argument is true for Missing, Stopped and Reinstall and false for
                // Unknown. The message is chosen the same way, with Missing separate from Stopped
                // and Reinstall.
                var answer = settings.ShowTunPrompt(status.State is TunServiceState.Missing or TunServiceState.Stopped or TunServiceState.Reinstall,
                    status.State == TunServiceState.Missing ? baa.dli.aXX() : status.State is TunServiceState.Stopped or TunServiceState.Reinstall ? baa.dli.aXY() : baa.dli.aXZ());
                // Any answer other than Install ends preparation without touching the service.
                if (answer != TunServicePrompt.Install) return false;
                settings.SetTunService(true, true, VirtualAdapterStatus.Names(), !TunCapabilityDetector.HasSubscriptionAuthority());
                // First attempt is healthy. Nothing to prepare.
                if (attempt == 1 && !repair && settings.Required && status.State == TunServiceState.Running) return true;
                // The service is installed whenever it is not currently Running. A Running service
                // is reconnected, or reinstalled when a repair was asked for.
                var install = status.State != TunServiceState.Running;
                var secret = BridgeNames.RandomSecret();
                // The launch is picked in this order. First comes the owned current runtime's
                // launch. A signed-out user gets a guest profile resolved from the applied
                // settings. Next comes a launch built from the active geo plan. Otherwise the
                // stored access token's runtime text is resolved against the current profile. The
                // result is null when the token or its text is missing.
                var launch = ownsConnection && CurrentRuntime != null
                    ? CurrentRuntime.Launch
                    : !Snapshot.IsAuthenticated
                        ? await Task.Run(() => ConnectionLauncher.Resolve(new StoredProfile("guest", "guest", BlankProfile.GuestContent(settings.Applied), "", false, "", DateTimeOffset.UtcNow), settings.Applied, null), ct).ConfigureAwait(true)
                        : activeGeoPlan is { } plan
                            ? ConnectionLauncher.CreateFromGeoPlan(plan, settings.Applied)
                            : SavePasswordToken(await ReadAccessTokenAsync(ct).ConfigureAwait(true), allowPersist: false) is { } p
                            && await Task.Run(() => p.ReadRuntimeText(), ct).ConfigureAwait(true) is { } text
                                ? await Task.Run(() => ConnectionLauncher.Resolve(CurrentProfile, Snapshot.Settings, text), ct).ConfigureAwait(true)
                                : null;
                if (install)
                {
                    // Installing needs a launch, so a missing one is raised as a cancellation tied
                    // to ct rather than as a failure.
                    if (launch is null) throw new OperationCanceledException(baa.dli.aYa(), ct);
                    await Task.Run(() => installer.InstallAndStart(launch, secret), ct).ConfigureAwait(true);
                }
                else if (launch is { } launcher)
                {
                    // A repair of a service that reports Running uninstalls it first and then
                    // reinstalls it with a fresh secret.
                    if (repair && status.State == TunServiceState.Running)
                    {
                        // It is confirmed to be bad. Removing the service denies bridge identities.
                        await Task.Run(installer.Uninstall, ct).ConfigureAwait(true);
                        install = true;
                    }
                    // Otherwise an existing service is only reconnected with the new launch and
                    // secret, passing false as the last argument.
                    if (install) await Task.Run(() => installer.InstallAndStart(launcher, secret), ct).ConfigureAwait(true);
                    else await Task.Run(() => installer.Reconnect(launcher, secret, false), ct).ConfigureAwait(true);
                }
                else
                {
                    // With nothing to install and no launch to reconnect, the service is removed
                    // and preparation reports false.
                    await Task.Run(installer.Uninstall, ct).ConfigureAwait(true);
                    return false;
                }
                // The view shows the service as running before verification, so the user sees
                // progress during the wait of up to 8 seconds.
                settings.SetTunService(true, true, VirtualAdapterStatus.Names(), !TunCapabilityDetector.HasSubscriptionAuthority());
                if (await Task.Run(() => installer.VerifyRunning(TimeSpan.FromSeconds(8)), ct).ConfigureAwait(true)) return true;
                // The failed verification is recorded before deciding between a retry and giving
                // up.
                RecordOperationFailure(new InvalidOperationException(baa.dli.aYb()));
                // On the second failed attempt the user is told, the service is removed, and false
                // is returned.
                if (attempt == maxAttempts)
                {
                    settings.ShowTunPrompt(false, baa.dli.aYc());
                    await Task.Run(installer.Uninstall, ct).ConfigureAwait(true);
                    return false;
                }
                // Leak cleanup is proven before replacing.
                await Task.Run(installer.Uninstall, ct).ConfigureAwait(true);
                // The continue skips the 800 ms delay at the loop's end, so the second attempt
                // re-reads status straight after the uninstall.
                continue;
            }
            // For Running or Repair, only the first attempt judges health. A later attempt in
            // these states only waits, then leaves the loop and returns true.
            if (attempt == 1)
            {
                // A repair is needed when the caller asked for one or the settings do not require
                // the service. It is also needed when the service reports Repair while the owned
                // current runtime belongs to this profile, launched in TUN mode, and its bridge is
                // running.
                var repairing = repair
                    || !settings.Required
                    || (status.State is TunServiceState.Repair
                        && ownsConnection
                        && CurrentRuntime is { } current
                        && current.ProfileId == Snapshot.ProfileId
                        && current.Launch.IsTun
                        && BridgeRuntime.IsRunning(current.BridgeState));
                // With no repair needed, the view's enabled flag is false for Repair, and only a
                // Running service returns true.
                if (!repairing)
                {
                    settings.SetTunService(true, status.State != TunServiceState.Repair, VirtualAdapterStatus.Names(), !TunCapabilityDetector.HasSubscriptionAuthority());
                    return status.State == TunServiceState.Running;
                }
                // The passive request is sent only when resuming, and its failure is ignored.
                if (resume)
                {
                    try { await TunCapabilityDetector.BreakThroughProxyAsync(BridgeNames.HealthCheckUrl, ct: ct).ConfigureAwait(true); } catch { /* passive request */ }
                }
                // Resolves the health-check host and probes its port with a one-second timeout. A
                // successful probe ends preparation with false. Otherwise the loop waits and tries
                // again.
                if (await ConnectionDiagnostics.ProbeAsync(await Dns.GetHostAddressesAsync(BridgeNames.HealthCheckHost, ct).ConfigureAwait(true),
                         BridgeNames.HealthCheckHost, BridgeNames.HealthCheckPort, TimeSpan.FromSeconds(1), ct).ConfigureAwait(true)) return false;
            }
            await Task.Delay(windowMs, ct).ConfigureAwait(true);
        }
        // Reached when the last attempt found the service in a state that needs no prompt. The
        // view then shows it running with an empty adapter list.
        settings.SetTunService(true, true, [], !TunCapabilityDetector.HasSubscriptionAuthority());
        return true;
    }

    // Released ordinary preference restores its mode after shutdown.

    private async Task PreferOrdinaryProxyAsync(CancellationToken ct)
    {
        // Without a settings view nothing is changed, including the stored preference.
        if (SettingsView is not { } settings) return;
        var preferred = Snapshot.Settings;
        // The ??= records the user's original TUN and proxy toggles only the first time. Repeated
        // calls keep that first pair, which later restores the original mode.
        ordinaryPreference ??= (preferred.TunEnabled, preferred.SystemProxyEnabled);
        if (preferred.TunEnabled)
        {
            ct.ThrowIfCancellationRequested();
            // The snapshot is switched to system proxy with TUN off before the switch is applied,
            // so the apply starts from the ordinary mode.
            Set(Snapshot with { Settings = preferred with { TunEnabled = false, SystemProxyEnabled = true } }, false);
            await ApplyConnectionSwitchAsync(new ClientRequest(ClientAction.SetTunEnabled) { Flag = false }, ct);
        }
        // The system proxy guard is ensured even when TUN was already off.
        await EnsureSystemProxyGuardAsync(true, ct);
    }

    /// <summary>
    /// Runs a single ordinary-mode connect. It first forces the system proxy preference, then asks
    /// recovery for a manual ordinary attempt under recoveryGate. The attempt scope is captured
    /// under the same lock and is finished in a finally block, whatever ConnectAsync does.
    /// </summary>
    private async Task ConnectOrdinaryOnceAsync(CancellationToken ct)
    {
        await PreferOrdinaryProxyAsync(ct);
        ConnectionRecoveryScope scope;
        lock (recoveryGate)
        {
            // A refused attempt is raised as a cancellation, so no connect runs and no scope has
            // to be finished.
            if (!recovery.BeginManualOrdinary(ownsConnection)) throw new OperationCanceledException();
            scope = recovery.AttemptScope;
        }
        try
        {
            try { await ConnectAsync(ct); }
            finally { lock (recoveryGate) recovery.Finish(scope); }
        }
        // Ordinary authentication failure remains ordinary failure.
        catch
        {
            // While signed out, any failure also ends the ordinary override, and the exception is
            // then rethrown unchanged.
            if (!Snapshot.IsAuthenticated) EndOrdinaryOverride();
            throw;
        }
    }

    /// <summary>
    /// Because the action is forced to SetTunEnabled, the apply ignores request.Settings and reads
    /// only Flag. The request's Text is still checked later for the machine identity.
    /// </summary>
    private async Task ApplyConnectionSwitchAsync(ClientRequest request, CancellationToken ct)
    {
        // This captures what the running core uses: the active runtime's settings and system
        // proxy, none while no connection is up. It is compared with the settings after the apply
        // below.
        var live = ActiveRuntime is { } active ? active.Core with { SystemProxyEnabled = active.SystemProxyEnabled } : null;
        // The value is copied so the forwarded request does not share state with the caller's
        // request. Its other members are carried along.
        var merged = request with { Action = ClientAction.SetTunEnabled };
        // For example, when Flag is true and the core is running, an apply that leaves the
        // settings equal to the running core's inputs triggers a second call with Flag false.
        await ApplyClientSettingsAsync(merged, ct);
        // Applying the merged request can leave the settings equal to what was already running,
        // which would make the switch a no-op. The inverse toggle is then sent so that the tunnel
        // state still actually moves; with no core running there is nothing to move.
        if (live is not null && SettingsChangePolicy.SameCoreInputs(live, Snapshot.Settings))
            await ApplyClientSettingsAsync(new ClientRequest(ClientAction.SetTunEnabled) { Flag = !merged.Flag }, ct);
    }

    /// <summary>
    /// Applies one settings request, which can end in one of four ways. With no model-rewriting
    /// change and nothing running, it only updates the snapshot. A running core instead gets the
    /// change live through the controller and CompleteSuccessfulLiveApplyAsync. A change that is
    /// safe to route live is stored and returns. Any other change stops the scope, disconnects and
    /// reconnects. On failure the snapshot is rolled back to the active runtime's values and the
    /// exception is rethrown.
    /// </summary>
    private async Task ApplyClientSettingsAsync(ClientRequest request,
        CancellationToken ct, bool startWhenIdle = false, bool forceReconnect = false)
    {
        // The two flag actions change a single toggle on the current settings. Any other action
        // uses request.Settings, or the current settings when that is null.
        var settings = request.Action switch
        {
            ClientAction.SetSystemProxyEnabled => Snapshot.Settings with { SystemProxyEnabled = request.Flag },
            ClientAction.SetTunEnabled => Snapshot.Settings with { TunEnabled = request.Flag },
            _ => request.Settings ?? Snapshot.Settings
        };
        // Validation runs before the try block, so an invalid port throws without setting
        // BlockingSettingsChange or reaching the finally.
        ValidateControllerPortRewrite(settings);
        BlockingSettingsChange = true;
        try
        {
            // Only forceReconnect or a ModelRewriting difference counts as a configuration change.
            // Every other difference is handled by the live path below.
            var runtimeDifferences = CoreRuntimeSemantics.Differences(Snapshot.Settings, settings);
            var configurationChanged = forceReconnect || runtimeDifferences.HasFlag(CoreRuntimeDifferences.ModelRewriting);
            ClientSettings? live = null;
            // The live settings are captured only while this controller owns a connecting or
            // connected runtime. Otherwise live stays null and the later live-route check is
            // false.
            if ((Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected) && ownsConnection && CurrentRuntime is { Launch: var liveLaunch } active)
            {
                // Live state may differ from settings requested after the core started.
                live = active.Core with
                {
                    SystemProxyEnabled = active.SystemProxyEnabled, AutoReconnect = Snapshot.Settings.AutoReconnect,
                    RestoreConnectionOnLaunch = Snapshot.Settings.RestoreConnectionOnLaunch
                };
                // Ordinary overrides restore original toggles; network settings remain staged.
                if (ordinaryPreference is { })
                {
                    // With an override held, the target is rebuilt from the live settings, using
                    // the preferred toggles, mode and ports. It keeps the running core's mixed
                    // port, controller port and AllowLan when the runtime flags that changing them
                    // needs a restart. The differences are then recomputed.
                    var preferred = PreferredTakeoverSettings(settings);
                    var restored = live with
                    {
                        TunEnabled = preferred.TunEnabled, SystemProxyEnabled = preferred.SystemProxyEnabled,
                        Mode = preferred.Mode, MixedPort = active.PortRestartRequired ? active.Core.MixedPort : preferred.MixedPort,
                        ControllerPort = active.RestartRequired ? active.Core.ControllerPort : preferred.ControllerPort,
                        AllowLan = active.RestartRequired ? active.Core.AllowLan : preferred.AllowLan
                    };
                    settings = restored;
                    runtimeDifferences = CoreRuntimeSemantics.Differences(Snapshot.Settings, settings);
                    configurationChanged = forceReconnect || runtimeDifferences.HasFlag(CoreRuntimeDifferences.ModelRewriting);
                }
            }
            // Records whether the final target has the same core inputs as what is running. This
            // decides the live-route shortcut further down.
            var live_route = live is not null && SettingsChangePolicy.SameCoreInputs(live, settings);
            // Called before the snapshot is replaced, so it sees both the old and the new
            // settings.
            ApplyPreferenceRecovery(Snapshot.Settings, settings);
            // Model rewriting changes generated config, ports, interface, and capture.
            Set(Snapshot with { Settings = settings });
            // The port check runs only when the last apply state is known, an owned runtime exists
            // and a controller port is set.
            if (!configurationApplyUnknown && ownsConnection && CurrentRuntime is { } overlay
                && settings.ControllerPort is { } controllerPort)
            {
                // Collects the destinations reused by live connections, plus an enabled rewrite's
                // port, as busy ports. These go to the resolver with a filter that excludes the
                // controller port. Any failure, including a cancellation when startWhenIdle is
                // false, restores the live settings and throws.
                try
                {
                    var rewrite = Snapshot.Rewrite.Enabled
                        ? Snapshot.Rewrite
                        : null;
                    var details = await Task.Run(()
                        => overlay.Launcher.ControllerClient.GetConnections(overlay.RoutingScope, ct), ct)
                            .ConfigureAwait(true);
                    var busy = SwitchChecker.ReusedDestinations(details);
                    if (rewrite?.Port is { } selectedPort) busy.Add(selectedPort);
                    FreePortResolver.Resolve(busy, [port => port != controllerPort]);
                }
                catch (OperationCanceledException) when (startWhenIdle) { throw; }
                catch
                {
                    OnQuiet();
                    Set(Snapshot with { Settings = live });
                    throw new InvalidOperationException(baa.dli.aYd());
                }
            }
            // The core counts as running only while it is connecting or connected and owned by
            // this controller.
            var running = (Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected) && ownsConnection;
            // Without a configuration change, a stopped core needs nothing more, because the
            // snapshot already holds the new settings.
            if (!configurationChanged)
            {
                OnQuiet();
                if (running)
                {
                    // Live state must be safe before applying adapter config.
                    if (runtimeDifferences.HasFlag(CoreRuntimeDifferences.Tun)
                        && await Task.Run(() => TunCapabilityDetector.TunDestroyed(Snapshot.EffectiveMixedPort), ct))
                        throw new InvalidOperationException(baa.dli.aYe());
                    // The mode is switched through the controller only when it differs from the
                    // live mode.
                    if (settings.Mode != live!.Mode)
                        await CurrentRuntime!.Launcher.ControllerClient.SwitchMode(
                            CurrentRuntime.RoutingScope, settings.Mode, ct).ConfigureAwait(true);
                    // The quiet interface is polled only when the AllowLan and TunEnabled pair
                    // changes the inbound interface. Otherwise the empty set is used.
                    var liveInterface = InboundInterfaceNames.HasChanged(live.AllowLan, live.TunEnabled,
                        settings.AllowLan, settings.TunEnabled)
                        ? await Task.Run(() => WindowsNetworkAdapters.PollQuietInterface(stopping.Token), ct).ConfigureAwait(true)
                        : SystemNetworkInterfaces.Empty;
                    var currentActive = ActiveRuntime ?? CurrentRuntime!;
                    var currentOverlay = CurrentRuntime!;
                    // The new revision combines the base revision with the launcher settings at
                    // the current mode, the profile's TUN capture, the polled interface, the
                    // active core's mixed port and the account ticket.
                    var switchedScopeBase = RuntimeCoreState.RevisionFor(profiles, Snapshot.Settings, Snapshot.Rewrite);
                    var switchedScopeSettings = currentOverlay.Launcher.Settings with { Mode = Snapshot.Settings.Mode };
                    var switchedScopeAccount = BridgeNames.RuntimeScopeTicket(Snapshot.ProfileId, ownsConnection,
                        Snapshot.AutomationAccountIdentity, Snapshot.IsGuest, currentOverlay.RoutingSecret);
                    var switchedScopeRevision = RuntimeCoreState.ConfigurationRevision(switchedScopeBase,
                        switchedScopeSettings, currentOverlay.Launcher.Profile.TunCapture, liveInterface,
                        currentActive.Core.MixedPort, switchedScopeAccount);
                    var switchedScope = RuntimeScope(switchedScopeRevision, currentOverlay.RoutingSecret);
                    // The launcher is reused when the recomputed scope matches ordinally.
                    // Otherwise it is retargeted to the same server plan under the new scope,
                    // keeping the profile's TUN capture.
                    var switchedLauncher = switchedScope.Equals(currentOverlay.RoutingScope, StringComparison.Ordinal)
                        ? currentOverlay.Launcher
                        : currentOverlay.Launcher.ForServerPlan(currentOverlay.Launcher.ServerPlan, switchedScope) with
                        {
                            TunCapture = currentOverlay.Launcher.Profile.TunCapture
                        };

                    // TUN counts as unusable when the bridge reports any lifecycle other than
                    // "running" or the TUN service is not Running. The user is then asked
                    // to wait until recovery reports a healthy runtime, or to abort.
                    var tunUnusable = settings.TunEnabled && running
                        && CurrentRuntime is { } capture
                        && (capture.BridgeState is { LifecycleState: not "running" }
                            || Snapshot.TunService?.State != TunServiceState.Running);
                    // The loop prompts on each pass, and any answer other than Wait throws. With
                    // no window there is no prompt. Recover then waits up to 60 seconds. Success
                    // with a healthy runtime breaks out, while success without health prompts
                    // again. A failed recovery returns unless WaitMayRetry is true, leaving the
                    // new settings stored but not applied.
                    if (tunUnusable)
                        while (true)
                        {
                            if (SettingsView is { } window
                                && window.ShowTunPrompt(false, baa.dli.aYf()) != TunServicePrompt.Wait)
                                throw new InvalidOperationException(baa.dli.aYg());
                            if (await Task.Run(() => TunCapabilityDetector.Recover(
                                    TimeSpan.FromSeconds(60), Snapshot.EffectiveMixedPort), ct))
                            {
                                if (CurrentRuntime is { Healthy: true }) break;
                                continue;
                            }
                            if (SettingsView?.WaitMayRetry() != true) return;
                        }
                    // When the kernel rebuild scope has completed, the live apply is abandoned for
                    // a full reconnect, requested from recovery under its lock.
                    if (await Task.Run(() => WindowsProcessTopology.TunKernelRebuildScopeCompleted(
                            currentOverlay.RoutingSecret, Snapshot.EffectiveMixedPort), ct))
                    {
                        // Proven npcap leak cannot be crossed by live mutation.
                        lock (recoveryGate) recovery.ConnectionRequested();
                        await DisconnectAsync(ct);
                        await ConnectAsync(ct);
                        return;
                    }
                    // The mode flag comes from the recomputed differences, and live is the
                    // snapshot of what the core was running before this apply.
                    await CompleteSuccessfulLiveApplyAsync(settings, runtimeDifferences, switchedLauncher,
                        switchedScopeRevision, switchedScope, runtimeDifferences.HasFlag(CoreRuntimeDifferences.Mode),
                        live!, ct);
                }
                // Both the live-applied and the stored case end here, without the restart path.
                return;
            }
            // This is true only when the connection is owned and request.Text equals the canonical
            // JSON form of the machine identity. Such a request always goes through the restart
            // path.
            var acquiredIdentity = ownsConnection
                && request.Text is { } value
                && JsonSemantics.Canonical(JsonValue.Create(GlobalSettings.MachineId))
                    is { } machineId && value == machineId;
            // Live-safe switches do not disturb active service traffic.
            if (live_route && !acquiredIdentity)
            {
                // Live-safe changes store the preferred takeover settings and leave running
                // traffic alone.
                OnQuiet();
                Set(Snapshot with { Settings = PreferredTakeoverSettings(settings) });
                return;
            }
            if (!running)
            {
                // With no owned running core, the change is only stored.
                Set(Snapshot with { Settings = PreferredTakeoverSettings(settings) });
                return;
            }
            // When routing cannot stay live and an override is held or the mode changes, the
            // editor is closed if ShowSettings returns true for it.
            if (!live_route && (ordinaryPreference is not null || live!.Mode != settings.Mode))
                UpdateChainEditor(a => { if (ShowSettings(a)) { CloseEditor(a); return true; } return false; });
            // Process replacement begins only after recovery pause has committed.
            lock (recoveryGate) recovery.ConnectionRequested();
            // QuietGuard is entered before the synchronous scope stop. The stop uses the active
            // runtime's secret and mixed port, or null for each when no runtime is active.
            QuietGuard.Enter();
            WindowsProcessTopology.StopScopeSynchronously(ActiveRuntime?.RoutingSecret, ActiveRuntime?.Core.MixedPort);
            // The restored-proxy message is cleared together with the new settings, before the
            // disconnect and reconnect.
            Set(Snapshot with { Settings = settings, SystemProxyRestoredMessage = null });
            await DisconnectAsync(ct);
            await ConnectAsync(ct);
        }
        catch (Exception)
        {
            // The last active runtime remains the desired configuration.
            if (ActiveRuntime is { } active)
                Set(Snapshot with
                {
                    Settings = PreferredTakeoverSettings(Snapshot.Settings with
                        {
                            Mode = active.Core.Mode,
                            MixedPort = active.Core.MixedPort,
                            ControllerPort = active.Core.ControllerPort,
                            AllowLan = active.Core.AllowLan,
                            TunEnabled = active.Core.TunEnabled,
                            SystemProxyEnabled = active.SystemProxyEnabled,
                            TunOptions = active.Core.TunOptions
                        })
                });
            // Rethrown after the rollback, so callers still see the failure. The finally then
            // leaves QuietGuard and clears BlockingSettingsChange.
            throw;
        }
        finally { QuietGuard.Leave(); BlockingSettingsChange = false; }

    }

    // Payload must equal both the running settings and the running overlay plan.
    private async Task ApplyLiveSystemProxyAsync(bool enabled, CancellationToken ct)
    {
        // Toggles the system proxy. With no active runtime, the toggle becomes an ordinary
        // settings apply. With one, it is applied in place when the revision and scope stay equal.
        // Otherwise it is checked for TUN readiness and a kernel rebuild, then applied live, with
        // a fallback to a direct connection if the health check fails.
        var active = ActiveRuntime;
        if (active is null)
        {
            var ordinaryRequest = new ClientRequest(ClientAction.SetSystemProxyEnabled) { Flag = enabled };
            if (ordinaryPreference is not null)
            {
                // Only the proxy half of the held preference changes, and the TUN half is kept.
                // The apply is followed by saving the preferences.
                ordinaryPreference = (ordinaryPreference.Value.Item1, enabled);
                await ApplyClientSettingsAsync(ordinaryRequest, ct);
                await SavePreferencesAsync(ct);
            }
            else if (FreshConnectionStartResultMapper.CreateDraft(
                         Snapshot, ServerUrl, ownsConnection, activeGeoPlan is not null,
                         activeGeoPlan?.Fingerprint) is { } draft)
            {
                // The apply call starts before the coordinator receives its task. The coordinator
                // then runs ConnectAsync from the draft after that change.
                await FreshConnectionStartCoordinator.StartSequentiallyAfterCommittedChangeAsync(
                    ApplyClientSettingsAsync(ordinaryRequest, ct), draft, token => ConnectAsync(token));
            }
            else
            {
                // Without a draft, startWhenIdle is true only while no folder sync is busy.
                await ApplyClientSettingsAsync(ordinaryRequest,
                    ct, startWhenIdle: !Snapshot.FolderSyncBusy);
            }
            return;
        }
        var capture = active.Launch;
        var liveSettings = Snapshot.Settings with { SystemProxyEnabled = enabled };
        // Uses the requested settings at the runtime's mode when the proxy can change live, and
        // the runtime's core otherwise. The runtime revision is suffixed with the proxy flag,
        // mixed port, routing secret and geo fingerprint.
        static string RevisionFor(ConnectionRuntime runtime, ClientSettings runtimeSettings, GeoRuntimePlan? setup)
        {
            var core = RuntimeCoreState.SystemProxyIsLive(runtimeSettings)
                ? runtimeSettings with { Mode = runtime.Core.Mode }
                : runtime.Core;
            var currentState = (runtime.RoutingSecret, core.SystemProxyEnabled, core.MixedPort, Revision: setup?.Fingerprint);
            return runtime.Revision + RuntimeCoreState.SystemProxyLiveSuffix(currentState.SystemProxyEnabled, currentState.MixedPort, currentState.RoutingSecret, currentState.Revision);
        }
        var launch = capture with { Core = liveSettings, Settings = liveSettings };
        // A mismatch means the payload does not fit the running overlay. The snapshot reverts to
        // the active core and health is reset. When a geo plan was open, the bridge is restarted
        // against ServerUrl under a fresh scope. The requested toggle is not applied on this path.
        if (RevisionFor(active, liveSettings, activeGeoPlan) != capture.ConfigurationRevision)
        {
            /* The payload must match settings, runtime, and overlay. */
            OnQuiet();
            Set(Snapshot with { Settings = active.Core }, false);
            if (GeoProxyPlan.Close(ref activeGeoPlan) is { })
            {
                var revision = RuntimeCoreState.RevisionFor(profiles, active.Core, Snapshot.Rewrite);
                var geoScope = RuntimeScope(revision, active.RoutingSecret);
                var direct = (capture with { Core = active.Core, Settings = active.Core })
                    .ForServerPlan(GeoProxyPlan.Retarget(capture.ServerPlan, ServerUrl), geoScope);
                await BridgeLauncher.StartBridgeAsync(direct, stopping.Token);
                Set(Snapshot with
                {
                    RuntimeCoreRevision = revision,
                    ActiveMixedPort = active.Core.MixedPort,
                    RuntimeDifferences = CoreRuntimeDifferences.None
                }, false);
            }
            ResetHealth();
            return;
        }
        var liveInterface = InboundInterfaceNames.HasChanged(active.Core.AllowLan, active.Core.TunEnabled,
            liveSettings.AllowLan, liveSettings.TunEnabled)
            ? await Task.Run(() => WindowsNetworkAdapters.PollQuietInterface(stopping.Token), ct).ConfigureAwait(true)
            : SystemNetworkInterfaces.Empty;
        var switchedBase = RuntimeCoreState.RevisionFor(profiles, Snapshot.Settings, Snapshot.Rewrite);
        var switchedAccount = BridgeNames.RuntimeScopeTicket(Snapshot.ProfileId, ownsConnection,
            Snapshot.AutomationAccountIdentity, Snapshot.IsGuest, active.RoutingSecret);
        var switchedRevision = RuntimeCoreState.ConfigurationRevision(switchedBase, liveSettings,
            active.Launcher.Profile.TunCapture, liveInterface, active.Core.MixedPort, switchedAccount);
        var switchedScope = RuntimeScope(switchedRevision, active.RoutingSecret);
        var switchedLauncher = switchedScope.Equals(active.RoutingScope, StringComparison.Ordinal)
            ? active.Launcher
            : active.Launcher.ForServerPlan(active.Launcher.ServerPlan, switchedScope) with
            {
                TunCapture = active.Launcher.Profile.TunCapture
            };
        // From here on, capture carries the requested settings as Core and Settings. Its revision,
        // scope and secret are still those of the active launch.
        capture = launch;
        // When the recomputed revision and scope both match, the bridge is reloaded in place with
        // the new proxy flag and the same adapter details.
        if (switchedRevision == capture.ConfigurationRevision
            && switchedScope.Equals(capture.RoutingScope, StringComparison.Ordinal))
        {
            /* Roaming and proxy preferences restart the next TCP connection once. */
            BridgeLauncher.Reload(BridgeNames.State(capture.RoutingSecret), enabled, BridgeNames.BridgeForeground(),
                capture.AdapterName, capture.RouteAdapterIndex, capture.AdapterMetric, capture.TunDevice, capture.TunStack);
            // The runtime's proxy flag is updated only when the current runtime, or the active one
            // if there is none, still has the same secret and scope.
            if ((CurrentRuntime ?? active) is var connected
                && connected.RoutingSecret == active.RoutingSecret
                && connected.RoutingScope.Equals(active.RoutingScope, StringComparison.Ordinal))
                SetRuntimeSystemProxy(connected, enabled);
            Set(Snapshot with { Settings = liveSettings, ActiveMixedPort = active.Core.MixedPort }, false);
            return;
        }

        // The wait for TUN readiness lasts up to 15 seconds. If it fails, the service can be
        // installed with the switched launcher when the user agrees. Otherwise the method throws,
        // with the switched scope leading the message when a view is shown.
        var liveTunPrepared = await Task.Run(() => TunCapabilityDetector.WaitPrepared(
            TimeSpan.FromSeconds(15), Snapshot.EffectiveMixedPort), ct).ConfigureAwait(true);
        if (!liveTunPrepared)
        {
            if (SettingsView is { } settings)
            {
                var answer = settings.ShowTunPrompt(true, baa.dli.aYh());
                if (answer == TunServicePrompt.Install)
                {
                    var installer = await Task.Run(() => new AdaptiveConnectionService(directory), ct).ConfigureAwait(true);
                    try
                    {
                        if (!installer.Available) throw new InvalidOperationException(baa.dli.aYi());
                        var secret = BridgeNames.RandomSecret();
                        await Task.Run(() => installer.InstallAndStart(switchedLauncher, secret), ct).ConfigureAwait(true);
                        await Task.Run(() => installer.VerifyRunning(TimeSpan.FromSeconds(8)), ct).ConfigureAwait(true);
                        // Reach the TUN action so network adopts the fresh service.
                    }
                    finally { installer.Dispose(); }
                }
                else throw new InvalidOperationException(switchedScope + baa.dli.aYj());
            }
            else throw new InvalidOperationException(baa.dli.aYk());
        }
        // A completed kernel rebuild scope forces a full disconnect and reconnect instead of a
        // live mutation.
        if (await Task.Run(() => WindowsProcessTopology.TunKernelRebuildScopeCompleted(
                active.RoutingSecret, Snapshot.EffectiveMixedPort), ct))
        {
            // Proven kernel scopes require a complete rebuild.
            OnQuiet();
            lock (recoveryGate) recovery.ConnectionRequested();
            await DisconnectAsync(ct);
            await ConnectAsync(ct);
            return;
        }
        try
        {
            // The trusted interface is refreshed only when the inbound interface differs between
            // the requested settings and the switched launcher's settings.
            if (InboundInterfaceNames.HasChanged(capture.Core.AllowLan, capture.Core.TunEnabled,
                switchedLauncher.Settings.AllowLan, switchedLauncher.Settings.TunEnabled))
                await RefreshTrustedInterfaceAsync(ct);
            // The mode flag is false because only the proxy toggle changed, and the active core
            // stands for the prior live state.
            await CompleteSuccessfulLiveApplyAsync(liveSettings, CoreRuntimeSemantics.Differences(
                Snapshot.Settings, switchedLauncher.Settings), switchedLauncher, switchedRevision,
                switchedScope, false, active.Core, ct);
            return;
        }
        catch (HealthCheckFailureException)
        {
            /* The service probe reached its deadline, so keep direct access available. */
            var directRoutingScope = RuntimeScope(capture.ConfigurationRevision, capture.RoutingSecret);
            // The direct launch keeps the capture's revision and secret, and is retargeted to
            // ServerUrl under that scope.
            var direct = (capture with { RoutingScope = directRoutingScope })
                .ForServerPlan(GeoProxyPlan.Retarget(capture.ServerPlan, ServerUrl), directRoutingScope);
            // The swap stages empty health files for the old and new scopes, the direct process,
            // its backup controller, and any bridge or tunnel command. The lambda reassigns the
            // captured direct, so later uses see the staged quiet snapshot. The swap is
            // revalidated only while the same runtime and geo plan remain, the view runs, the
            // phase is active, the mixed port is unchanged and the old scope is healthy.
            if (await WindowsProcessTopology.SwapHealthAdmittedRebuildScopeAtomicallyAsync(
                active.RoutingSecret, 0, prepareStaged: prepared =>
                {
                    direct = direct with { QuietSnapshot = prepared.ForConnection(direct.RoutingScope, direct.RoutingKey) };
                    var directBridge = BridgeLauncher.BridgeCommand(direct);
                    var directTun = BridgeLauncher.TunnelCommand(direct);
                    prepared.SharedFile(BridgeNames.AppHealth(capture.RoutingScope), "");
                    prepared.SharedFile(BridgeNames.AppHealth(direct.RoutingScope), "");
                    prepared.StagedProcess(direct);
                    prepared.StagedProcess(direct.BackupControllerLauncher());
                    if (directBridge is not null) prepared.StagedProcess(directBridge);
                    if (directTun is not null) prepared.StagedProcess(directTun);
                },
                revalidatePrepared: prepared => CurrentRuntime == active
                    && activeGeoPlan is not null
                    && SettingsView?.Running == true && (Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected)
                    && Snapshot.EffectiveMixedPort == active.Core.MixedPort
                    && prepared.HealthyForStartup(capture.RoutingScope),
                ct: ct).ConfigureAwait(true))
            {
                // A successful swap is followed by a full reconnect through recovery.
                OnQuiet();
                lock (recoveryGate) recovery.ConnectionRequested();
                await DisconnectAsync(ct).ConfigureAwait(true);
                await ConnectAsync(ct).ConfigureAwait(true);
            }
            else if (CurrentRuntime == active)
            {
                /* The service probe reached its deadline, so keep direct access available. */
                lock (recoveryGate) recovery.ConnectionRequested();
                // Without a swap, a still-current runtime is dropped and a direct start is tried.
                // The connection is completed only when that start succeeds. Otherwise it
                // disconnects again if the runtime is still owned and current.
                await DisconnectAsync(ct).ConfigureAwait(true);
                var directSucceeded = await StartDirectAsync(ct).ConfigureAwait(true);
                if (directSucceeded)
                    await CompleteConnectionAsync(direct.RoutingSecret, 0, false, ct, true, true, true, active, revertive: null, runtime: null, preserveWhenSystemInactiveDuringLateAudit: true, successfulTun: capture.IsTun).ConfigureAwait(true);
                if (!directSucceeded && ownsConnection && CurrentRuntime == active)
                {
                    await DisconnectAsync(ct).ConfigureAwait(true);
                }
            }
            // Every path through this handler ends in this exception, with the direct routing
            // scope appended to the message.
            throw new InvalidOperationException(baa.dli.aYl() + directRoutingScope);
        }
    }

}
