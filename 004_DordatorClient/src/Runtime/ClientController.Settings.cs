using Dordator.Client.Localization;
using System.Windows.Threading;
using System.IO;
using System.Collections.Concurrent;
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

// Saving settings and the ordinary-proxy override.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Saves settings and applies them to the running core. Any failure after the snapshot is
    /// updated rolls back selections, preferences, autostart and the live connection, then rethrows
    /// with the list of steps that could not be undone.
    /// </summary>
    public async Task SaveConfigurationAsync(
        ClientRequest request,
        bool startWhenIdle,
        CancellationToken ct,
        bool forceReconnect = false)
    {
        var next = request.Settings ?? throw new InvalidOperationException("BUG: saved settings are required");
        var previous = Snapshot.Settings;
        ValidateSettings(next, previous);
        ValidateRoutingSettingsChange(request);
        var requiresCoreReconnect = SettingsChangePolicy.RequiresReconnect(previous, next);
        if (requiresCoreReconnect)
            ValidateControllerPortRewrite(next, null, false);
        var shouldStartLifecycle = startWhenIdle && !ownsConnection;
        // Identical settings with nothing to start and no forced reconnect are a no-op, so nothing
        // below runs or rolls back.
        if (next == previous && !shouldStartLifecycle && !forceReconnect)
            return;
        var proxyChanged = previous.SystemProxyEnabled != next.SystemProxyEnabled ||
            (forceReconnect && request.Action == ClientAction.SetSystemProxyEnabled);
        // A live system proxy toggle is applied in place only when connected, the apply state is
        // known, and no other change needs a reconnect; otherwise the toggle falls through to a
        // full restart.
        var recoverLiveProxy =
            ownsConnection && Snapshot.Phase == ConnectionPhase.Connected && !configurationApplyUnknown &&
            proxyChanged && !requiresCoreReconnect;
        var restartCore = requiresCoreReconnect ||
            (!recoverLiveProxy && (forceReconnect || (ownsConnection && proxyChanged)));
        var targetProfile = shouldStartLifecycle
            ? CurrentProfile
            : restartCore
                ? profiles.FirstOrDefault(p => p.Id == (request.Id ?? Snapshot.ProfileId))
                : null;
        var liveSettings = next;
        if (restartCore && targetProfile is null)
        {
            // Only rule and group edits are taken from next; if the rest of the settings still
            // needs a reconnect with no selected profile, a placeholder restart profile carries
            // the change with custom rules and groups cleared.
            var runtimeImpact = previous with
            {
                CustomRules = next.CustomRules,
                CustomProxyGroups = next.CustomProxyGroups
            };
            if (SettingsChangePolicy.RequiresReconnect(runtimeImpact, next))
            {
                targetProfile = new StoredProfile(
                    "dordator-runtime-restart", "restart.yaml", BlankProfile.GuestContent(next), null, false, null, DateTimeOffset.MinValue);
                liveSettings = next with { CustomRules = "", CustomProxyGroups = "" };
            }
        }
        if (targetProfile is not null)
        {
            var preflight = ProfilePreparation.ValidateForSave(targetProfile, liveSettings);
            ValidateControllerPortRewrite(
                liveSettings, preflight.Configuration, targetProfile.IsManaged);
        }
        using var validation = targetProfile is null
            ? null
            : await ValidateProfileForSaveAsync(
                targetProfile, liveSettings, ct).ConfigureAwait(false);
        var fieldWarnings = validation?.Warnings ?? [];
        validation?.CheckCommit();

        var liveConnectionApply = ownsConnection && restartCore;
        var oldConfiguration = this.activeConfiguration;
        var logLevelOnly = ownsConnection && !restartCore &&
            next.LogLevel != previous.LogLevel;
        var previousSelections = nodeSelections;
        var previousOrdinaryPreference = ordinaryPreference;
        // From here on the validation scope's token governs, so cancelling the validation also
        // cancels the apply and the rollback decisions below.
        ct = validation?.Token ?? ct;
        // Nodes are kept across the disconnect only when neither TUN nor the system proxy changes,
        // since those alter how the node list is reached.
        if (liveConnectionApply)
            await DisconnectAsync(ct,
                preserveNodes: previous.TunEnabled == next.TunEnabled &&
                    previous.SystemProxyEnabled == next.SystemProxyEnabled).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        // Entering Global mode pins the first non-system route of the automatic group, unless a
        // selection or pin already exists for this profile. The dictionary is copied so the
        // rollback can restore the previous one.
        if (next.Mode == ProxyGroupKinds.GlobalMode && previous.Mode != ProxyGroupKinds.GlobalMode && targetProfile is not null)
        {
            var profileId = targetProfile.Id;
            if (!string.IsNullOrEmpty(profileId))
            {
                var scope = SelectionKey(targetProfile, LocalClientService.GlobalNodeName);
                var work = new Dictionary<string, string>(nodeSelections, StringComparer.Ordinal);
                if (!work.ContainsKey(scope) && !work.ContainsKey(GlobalPinKey(targetProfile)))
                {
                    var groups = Snapshot.NodeGrouping?.Groups ?? [];
                    var source = groups.FirstOrDefault(g => g.Name == LocalClientService.GlobalNodeName);
                    var route = source is null ? null :
                        GlobalNodePicker.Routes(source, groups).FirstOrDefault(
                            route => !NodeGroupPresentation.IsSystemMember(route.Member));
                    if (route is not null)
                    {
                        work[scope] = route.Member;
                        work[GlobalPinKey(targetProfile)] = GlobalNodeSelection.Pin.Encode(
                            route, TargetLookup(inventoryMetadata)(route.Group.Name, route.Member));
                    }
                }
                nodeSelections = work;
            }
        }
        if (recoverLiveProxy && ordinaryPreference.HasValue)
        {
            var preference = ordinaryPreference.Value;
            ordinaryPreference = (preference.Item1, next.SystemProxyEnabled);
        }
        // The snapshot shows the new settings before applying; the catch block restores previous
        // ones.
        Set(Snapshot with { Settings = next });
        try
        {
            if (logLevelOnly)
                await service.SendAsync(new ServiceRequest(ServiceAction.SetLogLevel,
                        null, null, next.LogLevel), ct).ConfigureAwait(false);
            // A log-level-only change patches the recorded configuration JSON so it matches what
            // the core was just told.
            if (logLevelOnly && activeConfiguration is not null)
            {
                var document = JsonNode.Parse(activeConfiguration)!.AsObject();
                document[CoreConfigurationAttributes.LogLevel] = next.LogLevel;
                activeConfiguration = document.ToJsonString();
            }
            if (liveConnectionApply || shouldStartLifecycle)
            {
                if (liveConnectionApply)
                    RestoreRunningSubscription(targetProfile);
                await ConnectAsync(ct).ConfigureAwait(false);
            }
            ct.ThrowIfCancellationRequested();
            // Geo data is committed only after the connection succeeded and before preferences
            // persist.
            validation?.CheckGeoCommit();
            if (next.StartAtLogin != previous.StartAtLogin) AutoStart.SetEnabled(next.StartAtLogin);
            await SavePreferencesAsync(ct, beforeNotify: () => ct.ThrowIfCancellationRequested()).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            ApplyPreferenceRecovery(previous, next);
            // Delay results measured with the old test URL or timeout are not comparable, so they
            // are cleared.
            if (next.TestUrl != previous.TestUrl || next.TestTimeoutMs != previous.TestTimeoutMs)
                Set(Snapshot with
                {
                    Nodes = Snapshot.Nodes.Select(x => x with
                    {
                        DelayMs = null, RawDelayMs = null, IsTesting = false
                    }).ToArray()
                });
            if (!liveConnectionApply && !shouldStartLifecycle && validation is not null)
            {
                var fieldNotice = WithFieldWarnings("", fieldWarnings);
                if (fieldNotice.Length > 0)
                    Set(Snapshot with { Notice = L.T(AppText.SaveWarnings) + fieldNotice });
            }
            if (next.ConfigOverride != previous.ConfigOverride ||
                next.TemplateContent != previous.TemplateContent) UpdateProfiles();
            if (recoverLiveProxy)
            {
                await ApplyLiveSystemProxyAsync(next.SystemProxyEnabled, ct).ConfigureAwait(false);
                // The resume record is rebuilt under the gate only if one already exists, so a
                // proxy toggle does not create resume state.
                lock (recoveryGate)
                {
                    if (recoveryScope is not null)
                    {
                        recoveryScope = ConnectionResumeRecord.Create(
                            CurrentProfile, next, Snapshot.Rewrite);
                        if (next.RestoreConnectionOnLaunch)
                            try { ResumeStore.Save(recoveryScope); }
                            catch (Exception exception) { RecordOperationFailure(exception); }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            var rollbackFailures = new List<string>();
            // The rollback request carries no token; it must run even when the save was cancelled.
            if (logLevelOnly && ownsConnection)
                try
                {
                    await service.SendAsync(new ServiceRequest(ServiceAction.SetLogLevel,
                        null, null, previous.LogLevel), CancellationToken.None).ConfigureAwait(false);
                    activeConfiguration = oldConfiguration;
                }
                catch (Exception)
                {
                    rollbackFailures.Add(AppText.LiveLogRollbackFailed);
                }

            // A connection started by this save is torn down before the previous one is restored.
            if ((liveConnectionApply || shouldStartLifecycle) && ownsConnection)
                try { await DisconnectAsync(preserveNodes: false).ConfigureAwait(false); }
                catch (Exception)
                {
                    rollbackFailures.Add(AppText.LiveConfigurationRollbackFailed);
                }

            if (next.StartAtLogin != previous.StartAtLogin)
                try { AutoStart.SetEnabled(previous.StartAtLogin); }
                catch (Exception) { rollbackFailures.Add(AppText.StartupRollbackFailed); }

            nodeSelections = previousSelections;
            ordinaryPreference = previousOrdinaryPreference;
            Set(Snapshot with { Settings = previous });
            if (recoverLiveProxy)
                Set(WithProxyObservation(
                    Snapshot, ReadProxyObservation(Snapshot.EffectiveMixedPort), true));
            try
            {
                await SavePreferencesAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                rollbackFailures.Add(AppText.SavePreferenceRollbackFailed);
            }
            try
            {
                // On cancellation, recovery is stopped and auto-reconnect is set back without
                // reapplying; otherwise the preference recovery is replayed in reverse.
                if (ct.IsCancellationRequested)
                {
                    CancelConnectionRecovery(true, true);
                    lock (recoveryGate)
                        recovery.SetEnabled(previous.AutoReconnect, false);
                }
                else
                    ApplyPreferenceRecovery(next, previous);
            }
            catch (Exception)
            {
                rollbackFailures.Add(AppText.PreferenceRollbackFailed);
                CancelConnectionRecovery(true, true);
            }
            // The old configuration is reconnected with no timeout. An empty listen-port list is
            // passed only when a previous configuration exists. This is skipped if the app is
            // stopping or a stop retry is pending.
            if (liveConnectionApply && !ct.IsCancellationRequested &&
                !stopping.IsCancellationRequested && !Snapshot.NeedsStopRetry)
                try
                {
                    RestoreRunningSubscription(targetProfile);
                    await ConnectAsync(ct, oldConfiguration).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
                catch (Exception) { rollbackFailures.Add(AppText.PreviousConnectionRestoreFailed); }
            // A clean cancellation surfaces as cancellation; any rollback failure wins and is
            // reported instead.
            if (ct.IsCancellationRequested && rollbackFailures.Count == 0)
                throw new OperationCanceledException(ct);
            throw new InvalidOperationException(rollbackFailures.Count == 0
                ? AppText.SaveFailed
                : AppText.SaveFailedWithRollback +
                    string.Join("；", rollbackFailures),
                exception);
        }
    }

    private ClientSettings PreferredTakeoverSettings(ClientSettings settings)
    {
        // With no override active, the settings pass through unchanged.
        if (ordinaryPreference is not (var tun, var proxy)) return settings;
        return settings with { TunEnabled = tun, SystemProxyEnabled = proxy };
    }

    private void EndOrdinaryOverride()
    {
        if (ordinaryPreference is not { }) return;
        var preferred = PreferredTakeoverSettings(Snapshot.Settings);
        ordinaryPreference = null;
        Set(Snapshot with { Settings = preferred });
    }

    private void ValidateControllerPortRewrite(ClientSettings settings, JsonObject? source = null, bool managed = false)
    {
        if (!Snapshot.Rewrite.Enabled) return;
        // The source is cloned so that applying runtime settings never mutates the caller's
        // object. An empty config is used when none is given.
        var config = source?.DeepClone().AsObject() ?? new JsonObject();
        ProfileRepository.ApplyRuntimeSettings(config, settings, managed);
        var controller = config[baa.dli.aaG()]?[baa.dli.aCw()]?.GetValue<string>();
        // A missing or unparsable controller address contributes port 0 to the list.
        var controllerPort = controller != null && IPEndPoint.TryParse(controller, out var endpoint) ? endpoint.Port : 0;
        // The routing plan is requested only to validate. An overlap between the inbound, mixed
        // and controller ports is expected to throw here before any state changes.
        Snapshot.Rewrite.GetRoutingPlan(CoreConfigurationPolicy.AdditionalInboundPorts(config)
            .Concat([settings.MixedPort, settings.ControllerPort.GetValueOrDefault(), controllerPort]));
    }

    private void ApplyPreferenceRecovery(ClientSettings previous, ClientSettings next)
    {
        if (!SettingsChangePolicy.ChangesRecovery(previous, next)) return;
        lock (recoveryGate)
        {
            recovery.SetEnabled(next.AutoReconnect, ownsConnection);
            // When this client owns the connection, recovery is reset as succeeded, and the resume
            // record is saved or cleared to match RestoreConnectionOnLaunch.
            if (ownsConnection)
            {
                recovery.ConnectionSucceeded();
                recoveryScope = ConnectionResumeRecord.Create(CurrentProfile, next, Snapshot.Rewrite);
                if (next.RestoreConnectionOnLaunch) ResumeStore.Save(recoveryScope);
                else ResumeStore.Clear();
                resumeClearFailure = null;
                return;
            }
            if (!next.RestoreConnectionOnLaunch)
            {
                launchResume = null;
                ResumeStore.Clear();
                resumeClearFailure = null;
            }
        }
    }
}
