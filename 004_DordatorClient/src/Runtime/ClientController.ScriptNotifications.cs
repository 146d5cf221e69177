/*
 * Adds script notification wiring, node-selection cleanup, latency staleness checks, latency
 * history import and portable-mode guards to the client controller. A notification center is
 * attached once, and only after it has loaded. Its Changed event republishes the snapshot under
 * the rewrite cache lock. Events that fail to enter the notification channel are counted, and
 * WithScriptNotifications copies that count into every snapshot it builds. Latency work captures a
 * LatencyScope before it starts and later passes it to CheckLatencyScope, which cancels the work
 * if any captured value has since changed.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dordator.Client.UI;
using P = baa.dli;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    internal Func<ScriptNotificationActivation, CancellationToken, Task>? NotificationActionRequested { get; set; }
    internal Func<CancellationToken, Task>? NotificationSettingsRequested { get; set; }
    internal Func<Guid?, CancellationToken, Task>? NotificationMediaCancellationRequested { get; set; }

    private void RemoveProfileNodeSelections(StoredProfile profile)
    {
        // The dictionary is rebuilt with ordinal keys rather than edited in place. Keys that are
        // not valid JSON are kept, because BelongsToProfile returns false for them.
        nodeSelections = nodeSelections
            .Where(p => !BelongsToProfile(p.Key, profile))
            .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        // Only the inventory cache entry for the current automation account identity is removed.
        nodeInventoryCache.Remove(InventoryCacheKey(profile, Snapshot.AutomationAccountIdentity));
    }
    private static bool BelongsToProfile(string key, StoredProfile profile)
    {
        try
        {
            // Keys are JSON string arrays. For example, ["p1","s","n"] belongs to a profile with
            // Id "p1" and AccountScope "s". Any other length, or a JSON null, does not match.
            var parts = JsonSerializer.Deserialize<string[]>(key);
            return parts is { Length: 3 or 4 } && parts[0] == profile.Id && parts[1] == profile.AccountScope;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal void AttachScriptNotifications(ScriptNotificationCenter center)
    {
        ObjectDisposedException.ThrowIf(disposing, this);
        // A second attach, or a center that has not loaded yet, throws InvalidOperationException.
        if (scriptNotifications is not null || !center.Snapshot.IsLoaded)
            throw new InvalidOperationException(P.awQ());
        scriptNotifications = center;
        // The handler is subscribed and the pump started before Set publishes the snapshot, so the
        // center's current state appears at once.
        center.Changed += ScriptNotificationsChanged;
        notificationPump = PumpScriptNotificationsAsync();
        Set(Snapshot, false);
    }

    /// <summary>
    /// The client's notification center: the project's history store in this controller's data
    /// folder and the given platform, loaded, then attached.
    /// </summary>
    internal async Task<ScriptNotificationCenter> StartScriptNotificationsAsync(IScriptNotificationPlatform platform, CancellationToken ct = default)
    {
        var center = new ScriptNotificationCenter(new ScriptNotificationHistoryStore(directory), platform);
        // Initialization has to finish before attaching, because AttachScriptNotifications rejects
        // a center that is not yet loaded.
        await center.InitializeAsync(ct);
        AttachScriptNotifications(center);
        return center;
    }

    /// <summary>
    /// With no center attached, the previous notification snapshot is kept. The dropped count is
    /// read atomically to pair with the Interlocked increments.
    /// </summary>
    private ClientSnapshot WithScriptNotifications(ClientSnapshot value)
        => value with
        {
            ScriptNotifications = scriptNotifications?.Snapshot ?? value.ScriptNotifications,
            ScriptNotificationDroppedCount = Interlocked.Read(ref droppedNotifications)
        };

    private void ScriptNotificationsChanged(object? sender, EventArgs args)
    {
        lock (rewriteCacheStateLock)
        {
            // The disposing check runs inside the lock, so no snapshot is published once disposal
            // has begun under that lock.
            if (!disposing)
                Set(Snapshot, false);
        }
    }

    /// <summary>
    /// This depends on enum order: every action declared between these two members counts as a
    /// notification action.
    /// </summary>
    private static bool IsScriptNotificationAction(ClientAction action)
        => action is >= ClientAction.LoadScriptNotifications and <= ClientAction.CancelScriptNotificationMedia;

    private static Guid NotificationRecordId(string value)
    {
        // The value must match the exact Guid format given by P.vd(), and Guid.Empty is rejected.
        // Both failures throw InvalidDataException.
        if (!Guid.TryParseExact(value, P.vd(), out var id) || id == Guid.Empty)
            throw new InvalidDataException(P.awq());
        return id;
    }

    private void QueueScriptNotification(ScriptNotificationEvent value, Func<bool> scopeCurrent)
    {
        // Events that arrive while detached, disposing or stopping are skipped without being
        // counted as dropped.
        if (scriptNotifications is null || disposing || stopping.IsCancellationRequested)
            return;
        // The scopeCurrent check is stored with the event. A failed write only raises the dropped
        // count that snapshots report.
        if (!notificationQueue.Writer.TryWrite(new QueuedNotification(value, scopeCurrent)))
            Interlocked.Increment(ref droppedNotifications);
    }

    private LatencyScope CaptureLatencyScope(ClientRequest? request)
    {
        var profile = CurrentProfile;
        // These are the values CheckLatencyScope compares later. The geo revision falls back to
        // P.awe() when there are no geo resources, and the check uses the same fallback.
        return new LatencyScope(profile, Snapshot.Settings, Snapshot.AutomationAccountIdentity,
            Volatile.Read(ref authenticationIntent), ConfigurationEditing.Revision(profile), Snapshot.NodeInventoryRevision,
            Interlocked.Read(ref connectionGeneration), Snapshot.Phase, Interlocked.Read(ref utilityIntent),
            Snapshot.GeoResources?.Revision ?? P.awe());
    }

    private void CheckLatencyScope(LatencyScope scope, ClientRequest? request, CancellationToken ct)
    {
        CheckProfileIdentity(scope.Identity, scope.Intent, ct);
        // Inventory and latency requests must name the scoped profile and carry all three expected
        // values. A malformed request throws InvalidOperationException instead of being treated as
        // cancelled.
        if (request?.Action is ClientAction.LoadNodeInventory or ClientAction.TestLatency
            && (request.Id != scope.Profile.Id
                || string.IsNullOrEmpty(request.ExpectedAccountIdentity)
                || string.IsNullOrEmpty(request.ExpectedProfileRevision)
                || string.IsNullOrEmpty(request.ExpectedInventoryRevision)))
            throw new InvalidOperationException(P.awR());

        // Each expected value on the request is compared only when it is present. The inventory
        // revision is checked against the scope only when a request exists.
        var current = Snapshot.ProfileId == scope.Profile.Id
            && ConfigurationEditing.Revision(CurrentProfile) == scope.Revision
            && Snapshot.Settings == scope.Settings
            && scope.Generation == Interlocked.Read(ref connectionGeneration)
            && Snapshot.Phase == scope.Phase
            && scope.Lifecycle == Interlocked.Read(ref utilityIntent)
            && scope.GeoRevision == (Snapshot.GeoResources?.Revision ?? P.awe())
            && (request?.ExpectedAccountIdentity is not { } expectedAccount || expectedAccount == scope.Identity)
            && (request?.ExpectedProfileRevision is not { } expectedRevision || expectedRevision == scope.Revision)
            && (request?.ExpectedInventoryRevision is not { } expectedInventory || expectedInventory == Snapshot.NodeInventoryRevision)
            && (request is null || scope.Inventory == Snapshot.NodeInventoryRevision);
        if (!current)
            throw new OperationCanceledException(P.awr(), ct);
    }

    private bool CanStartLatency(ClientSnapshot value)
    {
        if (!value.CanLoadNodeInventory)
            return false;
        try
        {
            // The policy is built only to validate the settings, and the result is discarded. The
            // listed exceptions give false, while any other exception propagates.
            LatencyPolicy.FromSettings(value.Settings);
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or JsonException)
        {
            return false;
        }
    }

    private void ImportProviderLatency(LatencyState state, JsonObject? providers)
    {
        if (providers is null)
            return;
        foreach (var provider in providers)
        {
            // A provider without a node array is treated as empty. Nodes are deduplicated by name
            // with ordinal comparison, keeping the first, and nodes whose name is not a string are
            // skipped.
            var nodes = provider.Value?[P.aaJ()] as JsonArray ?? new JsonArray();
            foreach (var node in nodes.OfType<JsonObject>().DistinctBy(n => n[P.Og()]?.ToString(), StringComparer.Ordinal))
            {
                if (node[P.Og()] is JsonValue name && name.TryGetValue<string>(out var nodeName))
                    ImportLatencyHistory(state, OfflineNodeInventory.TargetId(provider.Key, nodeName), node);
            }
        }
    }

    private string PortableRecoveryPath => Path.Combine(ConfigurationDirectory, P.awS());

    private void EnsurePortableOperationAllowed(ClientAction action)
    {
        // While portable recovery is required, only refresh, disconnect, diagnostics, recovery
        // retry and the listed cancellations are allowed. Every other action throws.
        if (Snapshot.PortableRecoveryRequired && action is not (ClientAction.Refresh
                or ClientAction.Disconnect
                or ClientAction.ExportDiagnostics
                or ClientAction.LoadDiagnostics
                or ClientAction.ClearDiagnostics
                or ClientAction.CancelPortableImport
                or ClientAction.RetryPortableRecovery
                or ClientAction.CancelFolderSync
                or ClientAction.CancelLatency
                or ClientAction.CancelNodeDetection))
            throw new InvalidOperationException(P.aws());
    }

    private void RequirePortableDisconnected()
    {
        // Portable operations need a loaded, fully idle client: no owned connection, pending
        // cleanup, offline latency, node detection, stop retry, recovery wait, active connection
        // phase or running rewrite.
        if (!loaded || ownsConnection || cleanupPending || offlineLatency is not null || nodeDetectionSession is not null
            || Snapshot.NeedsStopRetry || Snapshot.RecoveryWaiting
            || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Disconnecting
            || rewrite.IsRunning)
            throw new InvalidOperationException(P.awT());
    }
}
