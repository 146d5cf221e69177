/*
 * Keeps the running client in step with files on disk and with geo resources. A watcher on the
 * profile's resource directory schedules debounced provider refreshes. A background monitor loop
 * wakes on the sooner of the provider and geo deadlines, starts geo maintenance, and may start a
 * single-flight folder sync alongside it. Geo requests are checked against the current snapshot
 * before use, and geo state changes are published through the shared Snapshot. The import helpers
 * parse, size-limit and structurally compare profile JSON.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Net.Sockets;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Builds a copy of the active profile whose file-resource entries come from the live
    /// configuration the client is running. Each entry is cloned from the live JSON, or removed
    /// from the import if it is absent there. The result drops FileResources and
    /// FileResourceDirectory, so it no longer refers to external files. Any other profile, or a
    /// client that does not own the connection, gets the profile back unchanged.
    /// </summary>
    private StoredProfile ProfileForLiveInventory(
        StoredProfile profile)
    {
        if (!ownsConnection || activeConfiguration is null ||
            profile.Id != Snapshot.ProfileId ||
            profile.FileResources is not
                { Count: > 0 })
            return profile;

        // The stored import and the live configuration are parsed separately, so the edits below
        // never touch the live document.
        JsonObject imported =
            ProfilePreparation.ParseImport(profile.Content);
        JsonObject live = JsonNode.Parse(activeConfiguration)!
            .AsObject();
        foreach (ProfileFileResource resource in
                 ProfileFileResources.Active(profile, imported))
        {
            JsonNode? value = live[resource.Section]?[resource.Name];
            // DeepClone is needed because a JsonNode can belong to only one parent; the live node
            // cannot be attached to the imported tree directly.
            if (value is not null)
                imported[resource.Section]![resource.Name] =
                    value.DeepClone();
            else
                imported[resource.Section]!.AsObject()
                    .Remove(resource.Name);
        }
        return profile with
        {
            Content = imported.ToJsonString(),
            FileResources = null,
            FileResourceDirectory = null
        };
    }

    /// <summary>
    /// The field is cleared before Dispose, so events still raised by the old watcher fail the
    /// ReferenceEquals check in QueueFileProviderChange and are dropped.
    /// </summary>
    private void ClearFileProviderWatcher()
    {
        FileSystemWatcher? watcher = fileProviderWatcher;
        fileProviderWatcher = null;
        fileProviderNames.Clear();
        fileProviderDue.Clear();
        watcher?.Dispose();
    }

    /// <summary>
    /// Watches the profile's resource directory only for resources whose effective configuration
    /// has type "file". Each is keyed by its file name, "&lt;id&gt;.yaml". No watcher is created
    /// when there is no directory or no such resource.
    /// </summary>
    private void InitializeFileProviderWatcher(
        StoredProfile profile, JsonObject effective)
    {
        string? directory = profile.FileResourceDirectory;
        if (directory is null) return;
        foreach (ProfileFileResource resource in
                 ProfileFileResources.Active(
                     profile,
                     ProfilePreparation.ParseImport(profile.Content)))
        {
            if (effective[resource.Section]?[resource.Name]?["type"]
                    ?.ToString() != "file") continue;
            fileProviderNames.Add(resource.Id + ".yaml",
                new(resource.Section, resource.Name));
        }
        if (fileProviderNames.Count == 0) return;
        FileSystemWatcher watcher = new FileSystemWatcher(
            directory, "*.yaml")
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size |
                           NotifyFilters.LastWrite,
            IncludeSubdirectories = false
        };
        fileProviderWatcher = watcher;
        // Each handler captures this watcher instance so that QueueFileProviderChange can tell a
        // current watcher's events from a replaced one's.
        watcher.Changed += (_, e) =>
            QueueFileProviderChange(watcher, Path.GetFileName(e.Name));
        watcher.Created += (_, e) =>
            QueueFileProviderChange(watcher, Path.GetFileName(e.Name));
        watcher.Deleted += (_, e) =>
            QueueFileProviderChange(watcher, Path.GetFileName(e.Name));
        // A rename can move a watched name away or bring one in, so both the old and the new name
        // are queued.
        watcher.Renamed += (_, e) => {
            QueueFileProviderChange(watcher, Path.GetFileName(e.OldName));
            QueueFileProviderChange(watcher, Path.GetFileName(e.Name));
        };
        // After a watcher error, individual changes may have been lost, so a null name marks every
        // watched source for refresh.
        watcher.Error += (_, _) =>
            QueueFileProviderChange(watcher, null);
        try
        {
            watcher.EnableRaisingEvents = true;
            // The initial null change schedules one refresh of every watched source, covering
            // files that changed before the watcher started.
            QueueFileProviderChange(watcher, null);
        }
        catch
        {
            // If enabling fails, the half-set-up state is cleared before rethrowing, so no stale
            // names or due times remain.
            ClearFileProviderWatcher();
            throw;
        }
    }

    /// <summary>
    /// Debounces changes: each hit pushes the source's due time to 100 ms from now. A burst of
    /// writes at t=0, 40 and 90 ms therefore leaves one refresh due at 190 ms. Names not in
    /// fileProviderNames are ignored.
    /// </summary>
    private void QueueFileProviderChange(
        FileSystemWatcher watcher, string? name)
    {
        lock (nodeSourceRefreshLock)
        {
            if (!ReferenceEquals(watcher, fileProviderWatcher) ||
                disposing || stopping.IsCancellationRequested)
                return;
            DateTimeOffset due =
                DateTimeOffset.UtcNow.AddMilliseconds(100);
            if (name is null)
                foreach (ProviderSourceId source in
                         fileProviderNames.Values)
                    fileProviderDue[source] = due;
            else if (fileProviderNames.TryGetValue(
                         name, out ProviderSourceId source))
                fileProviderDue[source] = due;
        }
        // Waking happens outside the lock; it runs even when nothing new was scheduled.
        WakeProviderMonitor();
    }

    private string FolderPublicationPath => Path.Combine(
        ConfigurationDirectory, "config.yaml");

    private void StartFolderSyncMonitor()
    {
        folderSyncMonitor = MonitorFolderSyncAsync(
            stopping.Token);
    }

    private void CancelFolderSync()
    {
        lock (folderSyncLock)
            folderSyncCancellation?.Cancel();
    }

    /// <summary>
    /// Cancels first so the running sync can end early, then reads both tasks under the lock and
    /// awaits them outside it, so the lock is never held across an await.
    /// </summary>
    private async Task StopFolderSyncForExitAsync()
    {
        CancelFolderSync();
        Task? run;
        Task? monitor;
        lock (folderSyncLock)
        {
            run = folderSyncRun;
            monitor = folderSyncMonitor;
        }
        if (run is not null) await run;
        if (monitor is not null) await monitor;
    }

    /// <summary>
    /// Every action except the listed read-only, export and sync actions counts as a change that
    /// invalidates folder sync.
    /// </summary>
    private static bool InvalidatesFolderSync(ClientAction action) =>
        action is not (ClientAction.Refresh or
            ClientAction.ExportDiagnostics or
            ClientAction.LoadDiagnostics or
            ClientAction.ClearDiagnostics or
            ClientAction.ExportProfile or
            ClientAction.ExportBackup or
            ClientAction.ExportPortable or
            ClientAction.CancelPortableImport or
            ClientAction.SynchronizeFolder or
            ClientAction.ExportRewriteCertificate);

    private async Task<bool> ExecuteFolderSyncSettingsAsync(
        ClientRequest request, CancellationToken ct)
    {
        ClientSettings settings = request.Settings ?? Snapshot.Settings;
        // The startup entry is written only when the setting actually changes; if writing it
        // fails, the whole request fails before any settings are published.
        if (settings.StartAtLogin != Snapshot.Settings.StartAtLogin)
            AutoStart.SetEnabled(settings.StartAtLogin);
        // The new settings are published before the sync starts, so the sync sees them. If a sync
        // is already running, StartFolderSyncAsync returns that run instead of starting another.
        Set(Snapshot with { Settings = settings });
        await StartFolderSyncAsync(ct);
        return true;
    }

    /// <summary>
    /// Automatic sync runs only while disconnected or faulted, with a path set, and when nothing
    /// else is busy: no owned connection, cleanup, rewrite, tests, detection or refreshes.
    /// </summary>
    private bool CanAutomaticallySyncFolder =>
        loaded && !disposing && !proxyRecoveryMutation &&
        Snapshot.Settings.FolderSyncAutomatic &&
        Snapshot.Settings.FolderSyncPath.Length > 0 &&
        !Snapshot.IsGuest && !Snapshot.FolderSyncBusy &&
        !Snapshot.PortableRecoveryRequired &&
        !Snapshot.RecoveryWaiting && !Snapshot.NeedsStopRetry &&
        !ownsConnection && !cleanupPending &&
        nodeDetectionSession is null && !rewrite.IsRunning && !testing &&
        !Snapshot.IsRefreshingNodeSources &&
        Snapshot.RefreshingProfileIds.Count == 0 &&
        Snapshot.Phase is ConnectionPhase.Disconnected or
            ConnectionPhase.Faulted;

    /// <summary>
    /// Runs until disposal. Geo maintenance is started before the folder sync and awaited after it,
    /// so the two overlap within one pass of the loop.
    /// </summary>
    private async Task MonitorFolderSyncAsync(
        CancellationToken ct)
    {
        while (!disposing)
        {
            TimeSpan delay = ConnectionMonitorDelay(DateTimeOffset.UtcNow);
            if (delay > TimeSpan.Zero)
            {
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { return; }
            }
            else if (ct.IsCancellationRequested) return;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            Task geo = MaintainGeoResourcesAsync(now, ct);
            if (CanAutomaticallySyncFolder)
                await StartFolderSyncAsync(ct, true);
            await geo;
        }
    }

    /// <summary>
    /// Single-flight: while a run is still incomplete, callers share that task. The new run's token
    /// is linked to the caller's token and to stopping, so either one cancels it.
    /// </summary>
    internal Task StartFolderSyncAsync(
        CancellationToken ct, bool automatic = false)
    {
        CancellationTokenSource cancellation;
        Task run;
        lock (folderSyncLock)
        {
            if (folderSyncRun is { IsCompleted: false } active)
                return active;
            cancellation = CancellationTokenSource
                .CreateLinkedTokenSource(ct, stopping.Token);
            folderSyncCancellation = cancellation;
            folderSyncRun = run = SynchronizeFolderAsync(
                cancellation, automatic);
        }
        return run;
    }

    /// <summary>
    /// Returns the sooner of the provider delay and the next geo attempt. The geo schedule counts
    /// only while this client owns a connected, known configuration. If the clock went back (now
    /// &lt; ObservedAt), the remaining wait is rebased on now and kept between zero and Interval.
    /// Example: observed 12:00:10, next attempt 12:00:40, interval 60 s, now 11:59:00 gives a next
    /// attempt at 11:59:30.
    /// </summary>
    private TimeSpan ConnectionMonitorDelay(DateTimeOffset now)
    {
        TimeSpan providerDelay = ProviderMonitorDelay(now);
        GeoSchedule? schedule = geoSchedule;
        GeoSchedule? observed = schedule;
        if (schedule is null || !ownsConnection ||
            configurationApplyUnknown ||
            Snapshot.Phase != ConnectionPhase.Connected)
            return providerDelay;
        if (now < schedule.ObservedAt)
        {
            TimeSpan remaining =
                schedule.NextAttempt - schedule.ObservedAt;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            if (remaining > schedule.Interval)
                remaining = schedule.Interval;
            schedule = schedule with { NextAttempt = now + remaining };
        }
        // The observation is stored only if geoSchedule still holds the value read above, so a
        // schedule replaced meanwhile is not overwritten.
        Interlocked.CompareExchange(ref geoSchedule,
            schedule with { ObservedAt = now }, observed);
        TimeSpan geoDelay = schedule.NextAttempt - now;
        // An overdue attempt still waits one second, so the loop cannot spin with zero delay.
        if (geoDelay <= TimeSpan.Zero)
            geoDelay = TimeSpan.FromSeconds(1);
        if (geoDelay < providerDelay) return geoDelay;
        return providerDelay;
    }

    /// <summary>
    /// Automatic geo work needs a connected connection that this client owns, with a known
    /// configuration and runtime revision, and no other operation in progress.
    /// </summary>
    private bool CanStartAutomaticGeo() =>
        loaded && !disposing && !stopping.IsCancellationRequested &&
        ownsConnection && !configurationApplyUnknown &&
        Snapshot.Phase == ConnectionPhase.Connected &&
        !Snapshot.NeedsStopRetry && !Snapshot.RecoveryWaiting &&
        !Snapshot.PortableRecoveryRequired && !Snapshot.FolderSyncBusy &&
        !Snapshot.GeoResourcesBusy && !Snapshot.IsRefreshingNodeSources &&
        Snapshot.RefreshingProfileIds.Count == 0 && !testing &&
        offlineLatency is null && nodeDetectionSession is null &&
        !proxyRecoveryMutation && !geoResourceDownload.NeedsCleanup &&
        nodeSourceRefreshRun is not { IsCompleted: false } &&
        manualNodeSourceRefreshWaiters == 0 &&
        activeConfiguration is not null &&
        !string.IsNullOrEmpty(runtimeRevision);

    private GeoResourceStore GeoStore
    {
        get
        {
            // Created lazily under geoStoreLock, so concurrent first reads share one instance.
            lock (geoStoreLock)
                return geoStore ??= new GeoResourceStore(directory);
        }
    }

    /// <summary>
    /// True once the store exists. Otherwise the path is probed on disk: not-found errors give
    /// false, and any other exception propagates.
    /// </summary>
    private bool HasGeoStore()
    {
        if (geoStore is not null) return true;
        try
        {
            File.GetAttributes(Path.Combine(directory, ""));
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    private static bool IsGeoMutation(ClientAction action) =>
        action is ClientAction.ImportGeoResource or
            ClientAction.UseDefaultGeoResource or
            ClientAction.ResetGeoResources or
            ClientAction.UpdateGeoResources;

    /// <summary>
    /// The intent counter is bumped even when no change is running. ObjectDisposedException is
    /// ignored because the cancellation source may already be disposed.
    /// </summary>
    private void CancelGeoChange()
    {
        Interlocked.Increment(ref geoIntent);
        try { geoChangeCancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Any geo operation blocks node detection, latency tests and inventory loading. Managing geo
    /// resources while cleanup is pending is allowed only on an owned, connected connection.
    /// </summary>
    private ClientSnapshot WithGeoResources(ClientSnapshot value) =>
        value with
        {
            CanManageGeoResources = loaded && !disposing &&
                !value.GeoResourcesBusy && !value.NeedsStopRetry &&
                (!cleanupPending || ownsConnection &&
                    value.Phase == ConnectionPhase.Connected) &&
                !value.PortableRecoveryRequired && !value.FolderSyncBusy &&
                !value.RecoveryWaiting && !value.IsRefreshingNodeSources &&
                value.RefreshingProfileIds.Count == 0 &&
                value.Phase is ConnectionPhase.Disconnected or
                    ConnectionPhase.Connected or ConnectionPhase.Faulted,
            CanStartNodeDetection = value.CanStartNodeDetection &&
                !value.GeoResourcesBusy,
            CanTestLatency = value.CanTestLatency &&
                !value.GeoResourcesBusy,
            CanLoadNodeInventory = value.CanLoadNodeInventory &&
                !value.GeoResourcesBusy
        };

    /// <summary>
    /// Rejects requests made against a stale view: settings, account identity, profile id and
    /// profile revision must all match. A profile that is missing, or managed under another account
    /// scope, counts as revision "". Geo mutations also need a non-empty geo revision equal to the
    /// current one.
    /// </summary>
    private void CheckGeoRequest(ClientRequest request)
    {
        StoredProfile? profile = profiles.FirstOrDefault(p =>
            p.Id == Snapshot.ProfileId &&
            (!p.IsManaged || p.AccountScope == CurrentAccountScope));
        if (request.Settings != Snapshot.Settings ||
            request.ExpectedAccountIdentity !=
                Snapshot.AutomationAccountIdentity ||
            request.Id != Snapshot.ProfileId ||
            request.ExpectedProfileRevision != (profile is null
                ? ""
                : ConfigurationEditing.Revision(profile)))
            throw new InvalidOperationException("");
        if (IsGeoMutation(request.Action) &&
            (string.IsNullOrEmpty(request.ExpectedGeoRevision) ||
             request.ExpectedGeoRevision !=
                 Snapshot.GeoResources?.Revision))
            throw new InvalidOperationException("");
    }

    private Task<ServiceReply> SendGeoAsync(
        ServiceRequest request, GeoRuntimePlan plan,
        CancellationToken ct)
    {
        // The plan is rewound before every send. Resources are attached only when the plan carries
        // any.
        plan.Rewind();
        if (plan.Resources.Count != 0)
            return service.SendAsync(request, plan.Resources, ct);
        return service.SendAsync(request, ct);
    }

    private void SetGeoRuntimeFingerprint(GeoRuntimePlan plan)
    {
        if (geoRuntimeFingerprint == plan.Fingerprint) return;
        geoRuntimeFingerprint = plan.Fingerprint;
        // A new fingerprint means earlier latency and detection results no longer apply to the
        // runtime, so they are dropped.
        InvalidateGeoResults(true);
    }

    private void InvalidateGeoResults(bool publish = true)
    {
        foreach (string key in latencyStates.Keys.ToArray())
            InvalidateLatency(key, false);
        latencyPreparedSources.Clear();
        completedNodeDetectionScope = null;
        completedNodeDetectionTarget = null;
        // While a detection session runs, its NodeDetection state is left in place, and only the
        // cached scope and target are reset.
        if (nodeDetectionSession is not null) return;
        if (publish)
        {
            PublishGeoState(Snapshot with {
                NodeDetection = new NodeDetectionState()});
            return;
        }
        // With publish false, Snapshot is assigned directly under rewriteCacheStateLock instead of
        // going through Set.
        lock (rewriteCacheStateLock)
            Snapshot = Snapshot with {
                NodeDetection = new NodeDetectionState()};
    }

    private void PublishGeoState(ClientSnapshot value)
    {
        Set(value, true);
    }

    private Task DrainGeoOperationsAsync()
    {
        // The operation list is copied under disposalLock, so later additions do not affect the
        // awaited set.
        lock (disposalLock)
            return Task.WhenAll(geoOperations.ToArray());
    }

    private void PublishProfileImport(ProfileImportResult result)
    {
        lock (rewriteCacheStateLock)
        {
            // A result for another account identity is dropped, because the user has switched
            // accounts since the import began.
            if (Snapshot.AutomationAccountIdentity !=
                result.AccountIdentity)
                return;
            Snapshot = Snapshot with { ProfileImportResult = result };
            // Changed runs inside the lock, and handler exceptions are swallowed so they cannot
            // break publishing.
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch { }
        }
    }

    private static JsonObject ImportSource(
        string input, out string normalized)
    {
        JsonObject imported = ProfilePreparation.ParseImport(input);
        normalized = imported.ToJsonString();
        // The limit is 16 × 1024 × 1024 = 16,777,216 bytes of the normalized UTF-8 JSON, not of
        // the raw input.
        if (Encoding.UTF8.GetByteCount(normalized) > 16 * 1024 * 1024)
            throw new InvalidDataException("");
        return imported;
    }

    /// <summary>
    /// Deep structural comparison of two JSON trees, checking cancellation at every node. Objects
    /// need equal member counts and equal values per key, looked up by name. Arrays compare by
    /// position.
    /// </summary>
    private static bool SameImportSource(
        JsonNode? first, JsonNode? second, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (first is JsonObject firstObject &&
            second is JsonObject secondObject)
        {
            if (firstObject.Count != secondObject.Count) return false;
            if (firstObject.Parent is JsonObject section &&
                section.Parent is JsonObject root &&
                ReferenceEquals(root[""], section) &&
                (ReferenceEquals(section[""], firstObject) ||
                 ReferenceEquals(section[""], firstObject)) &&
                !firstObject.Select(p => p.Key).SequenceEqual(
                    secondObject.Select(p => p.Key),
                    StringComparer.Ordinal))
                return false;
            foreach ((string key, JsonNode? value) in firstObject)
                if (!secondObject.TryGetPropertyValue(
                        key, out JsonNode? other) ||
                    !SameImportSource(value, other, ct))
                    return false;
            return true;
        }
        if (first is JsonArray firstArray &&
            second is JsonArray secondArray)
        {
            if (firstArray.Count != secondArray.Count) return false;
            for (int i = 0; i < firstArray.Count; i++)
                if (!SameImportSource(firstArray[i], secondArray[i], ct))
                    return false;
            return true;
        }
        // A JSON null matches only another null.
        if (first is null || second is null)
            return first is null && second is null;
        // Scalars compare by their serialized JSON text with ordinal comparison, not by semantic
        // value.
        if (first is JsonValue && second is JsonValue)
            return string.Equals(first.ToJsonString(),
                second.ToJsonString(), StringComparison.Ordinal);
        // Nodes of different kinds, such as an object and an array, never match.
        return false;
    }
}
