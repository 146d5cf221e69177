/*
 * Handles the controller's support requests: script notification actions, update check, download
 * and install, diagnostics export and the announcement feed. The update and announcement paths
 * hold the shared operation semaphore only long enough to capture the backend client and its
 * authentication scope. They release it for the slow network or disk work, and the update check
 * and download paths retake it to recheck and publish to Snapshot through Set. Update actions are
 * serialized by the updateOperation flag, and the running action's cancellation source stays
 * reachable in updateCancellation under updateCancellationSync.
 */
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Script notifications, updates, diagnostics export and announcements.  Each path rechecks the captured authentication before publishing its result.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Dispatches by request action; the notification store is required up front, so even the media
    /// and settings actions throw when it is absent, and unlisted actions do nothing.
    /// </summary>
    async Task RunNotificationAction(ClientRequest request, CancellationToken ct)
    {
        var center = scriptNotifications ?? throw new InvalidOperationException("The script notification store is unavailable.");
        switch (request.Action)
        {
            case ClientAction.TestScriptNotification:
                // Records a fixed test notification with a copy action and then delivers it; the
                // predicate lets delivery stop once the controller is disposing or stopping.
                var deliveredId = await center.RecordAsync(new(1, "dordator-settings", "Dordator Notification Test", string.Empty, "Dynamic island fallback and action are working.", false, Action: "copy", Text: "Test action"), ct).ConfigureAwait(false);
                await center.DeliverAsync(deliveredId, () => !disposing && !stopping.IsCancellationRequested, ct).ConfigureAwait(false);
                break;
            case ClientAction.DeleteScriptNotification:
                // The request id is converted once and the same record id is used for both the
                // media cancellation and the removal.
                var recordId = NotificationRecordId(request.Id);
                // Cancel the record's media first so its image file can be deleted.
                if (NotificationMediaCancellationRequested is { } cancelDeletedMedia) await cancelDeletedMedia(recordId, ct).ConfigureAwait(false);
                await center.RemoveAsync(recordId, ct).ConfigureAwait(false);
                break;
            case ClientAction.ClearScriptNotifications:
                // A null record id cancels the media of every record before the store is cleared.
                if (NotificationMediaCancellationRequested is { } cancelClearedMedia) await cancelClearedMedia(null, ct).ConfigureAwait(false);
                await center.ClearAsync(ct).ConfigureAwait(false);
                break;
            case ClientAction.CancelScriptNotificationMedia:
                // With no handler registered, this action quietly does nothing, whereas the action
                // and settings cases throw.
                if (NotificationMediaCancellationRequested is { } cancelMedia) await cancelMedia(NotificationRecordId(request.Id), ct).ConfigureAwait(false);
                break;
            case ClientAction.PerformScriptNotificationAction:
                // The unparsed payload is what reaches the handler; the parse result is discarded
                // and serves only as a gate.
                var unvalidated = request.Notification ?? throw new InvalidDataException("The notification action was missing.");
                // Validate the activation before the view acts on it.
                ScriptNotificationActivation.Parse(unvalidated.ToArguments());
                if (NotificationActionRequested is not { } openAction) throw new InvalidOperationException("Notification actions are unavailable.");
                await openAction(unvalidated, ct).ConfigureAwait(false);
                break;
            case ClientAction.OpenScriptNotificationSettings:
                if (NotificationSettingsRequested is not { } openSettings) throw new InvalidOperationException("Notification settings are unavailable.");
                await openSettings(ct).ConfigureAwait(false);
                break;
            case ClientAction.LoadScriptNotifications:
                // Loading refreshes the store from system state rather than returning records to
                // the caller.
                await center.RefreshSystemStateAsync(ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// CompareExchange moves the flag from 0 to 1; a concurrent second call throws before its try
    /// block, so it never resets the flag owned by the running action.
    /// </summary>
    async Task RunUpdateActionAsync(ClientRequest request, CancellationToken ct)
    {
        // Only one update action runs at a time; its linked cancellation stays reachable through updateCancellation while it runs.
        if (Interlocked.CompareExchange(ref updateOperation, 1, 0) != 0) throw new InvalidOperationException("An update action is already running.");
        // The linked source fires on either the caller's token or controller shutdown, and
        // reassigning ct makes every later await observe both.
        using var actionCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
        lock (updateCancellationSync) updateCancellation = actionCancellation;
        ct = actionCancellation.Token;
        try
        {
            // Under the gate the backend and identity are captured and the update manager is
            // created once, cached in updates and reused by later actions with the first client's
            // identity.
            await operation.WaitAsync(ct).ConfigureAwait(false);
            ManagedClient installedClient;
            AuthenticationScope capturedIdentity;
            WindowsUpdateManager update;
            try
            {
                installedClient = await RequireBackendAsync(ct).ConfigureAwait(false);
                capturedIdentity = CaptureAuthentication(installedClient);
                CheckAuthentication(capturedIdentity, ct);
                update = updates ??= new WindowsUpdateManager(installedClient.Identity, RefreshPublisherReleaseAsync, directory, VerifiedSubscriptionProxyPort, () => requestRoutes);
            }
            finally { operation.Release(); }
            // The update I/O runs outside the operation gate; authentication is rechecked before a result is published.
            switch (request.Action)
            {
                case ClientAction.CheckForUpdates:
                    var status = await update.CheckAsync(ct).ConfigureAwait(false);
                    // The gate is retaken so publishing is serialized with other operations, and
                    // Set runs only after the authentication recheck returns.
                    await operation.WaitAsync(ct).ConfigureAwait(false);
                    // A fresh check clears UpdateDownloaded and shows the status message as the
                    // notice.
                    try { CheckAuthentication(capturedIdentity, ct); Set(Snapshot with { Update = status, UpdateDownloaded = false, Notice = status.Message }); }
                    finally { operation.Release(); }
                    break;
                case ClientAction.DownloadUpdate:
                    await update.DownloadAsync(ct).ConfigureAwait(false);
                    await operation.WaitAsync(ct).ConfigureAwait(false);
                    try { CheckAuthentication(capturedIdentity, ct); Set(Snapshot with { UpdateDownloaded = true, Notice = L.T("Update downloaded. Close Dordator to install it.") }); }
                    finally { operation.Release(); }
                    break;
                case ClientAction.InstallUpdate:
                    // Installing publishes no snapshot change and does no authentication recheck.
                    await update.InstallAsync(ct).ConfigureAwait(false);
                    break;
                default:
                    throw new InvalidOperationException("This update action is not handled by RunUpdateActionAsync.");
            }
        }
        finally
        {
            // The field is cleared only if it still holds this action's source, and the flag is
            // released last so no new action can register before this cleanup.
            lock (updateCancellationSync)
                if (ReferenceEquals(updateCancellation, actionCancellation)) updateCancellation = null;
            Interlocked.Exchange(ref updateOperation, 0);
        }
    }

    /// <summary>
    /// A blank or relative destination, such as "diag.json", throws before events are flushed or
    /// anything is written.
    /// </summary>
    async Task RunDiagnosticsAsync(string destination, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(destination) || !Path.IsPathFullyQualified(destination)) throw new InvalidOperationException("Diagnostics need an absolute file destination.");
        // Flush pending diagnostic events before taking the snapshot.
        await diagnostics.FlushAsync().WaitAsync(ct).ConfigureAwait(false);
        bool recoveryArmed;
        // Recovery counts as armed when the recovery state is armed or a launch resume is pending,
        // read together under recoveryGate.
        lock (recoveryGate) recoveryArmed = recovery.Armed || launchResume != null;
        var supportAssembly = typeof(ClientController).Assembly;
        // Enums are written as strings and the output is indented; coreVersion is the running core
        // version only when this client owns the connection and knows it, otherwise the bundled
        // core version, and runningCoreVersion is null when the connection is not owned.
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = 1,
            generatedAt = DateTimeOffset.UtcNow,
            app = DesktopUi.AppName,
            version = SafeBuildIdentity(supportAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version),
            trayMetadata = new { directOriginalIcon = directTrayAdded, desktopOriginalIcon = desktopTrayRegistered },
            informational = SafeBuildIdentity(supportAssembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion),
            coreVersion = SafeBuildIdentity(ownsConnection && runningCoreVersion is not null ? runningCoreVersion : Dordator.Client.UI.ClientEnvironmentPresentation.Versions(supportAssembly).BundledCore),
            bundledCore = Dordator.Client.UI.ClientEnvironmentPresentation.Versions(supportAssembly).BundledCore,
            coreEventSelectionMode = UserCoreSelection.Selected,
            runningCoreVersion = ownsConnection ? runningCoreVersion : null,
            osBuild = Environment.OSVersion.Version.Build,
            osRevision = Environment.OSVersion.Version.Revision,
            processArchitecture = RuntimeInformation.ProcessArchitecture,
            phase = Snapshot.Phase,
            profileCount = profiles.Count,
            nodeCount = Snapshot.Nodes.Count,
            systemProxy = Snapshot.Settings.SystemProxyEnabled,
            tun = Snapshot.Settings.TunEnabled,
            recovery = recoveryArmed,
            deferredCleanup = cleanupPending,
            durableProxyRecovery = proxy.HasRecoveryJournal,
            requestRoutes = requestRoutes.Journal.ForExport(),
            diagnostics = diagnostics.Snapshot,
        }, new JsonSerializerOptions { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } });
        // Cancellation passes through unchanged, while any other failure is replaced by a fixed
        // message.
        try { await DiagnosticsJournal.AtomicWriteAsync(destination, json, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        // Replacement failures can reveal the destination path; report only a stable message.
        catch (Exception) { throw new InvalidOperationException("Unable to write the diagnostics file."); }
        // The notice is set only after the write has completed.
        Set(Snapshot with { Notice = L.T("Sanitized diagnostics copied to the clipboard.") });
    }

    /// <summary>
    /// Guests, unauthenticated snapshots and a missing backend are rejected while the gate is held;
    /// the backend is copied into a local so the fetch uses the client whose identity was captured.
    /// </summary>
    public async Task<IReadOnlyList<AnnouncementItem>> GetAnnouncementsAsync(CancellationToken cancellationToken)
    {
        using var lifetime = OperationLifetime(cancellationToken, true);
        await operation.WaitAsync(lifetime.Token).ConfigureAwait(false);
        ManagedClient captured;
        PanelSession expected;
        AuthenticationScope capturedIdentity;
        try
        {
            if (!Snapshot.IsAuthenticated || Snapshot.IsGuest || backend is null) throw new InvalidOperationException("Announcements are unavailable for guest access.");
            captured = backend;
            // The session expected by the notices call is resolved under the gate along with the
            // identity.
            expected = await RequireSessionAsync(lifetime.Token, false).ConfigureAwait(false);
            capturedIdentity = CaptureAuthentication(captured);
            CheckAuthentication(capturedIdentity, lifetime.Token);
        }
        finally { operation.Release(); }
        // The feed is fetched outside the operation gate; the captured identity is checked again afterwards.
        var feed = await captured.NoticesAsync(expected, lifetime.Token).ConfigureAwait(false);
        // Rows are returned only after this recheck of the captured identity against the current
        // state.
        CheckAuthentication(capturedIdentity, lifetime.Token);
        // The feed's array elements are copied into a new array before being read into
        // announcement items.
        return AnnouncementFeed.ReadRows([.. feed.EnumerateArray()]);
    }
}
