/*
 * Runs a two-way sync of profiles and settings through a shared folder, and re-measures node
 * latency for one profile. Folder sync holds the `operation` gate only for short phases. In the
 * first it checks preconditions and captures a `FolderSyncScope`. With the gate released it reads
 * the folder and merges. In the second phase it checks that nothing changed, then imports or
 * stores the result and publishes it. Both methods change `Snapshot` only through `Set` while
 * holding the gate. Each method disposes the cancellation source it is given and clears its shared
 * field only if that field still points at this run.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : Dordator.Client.UI.IClientController, System.IAsyncDisposable
{
    /// <summary>
    /// When `automatic` is true, the method returns quietly if auto sync is not allowed, and it
    /// reports cancellation and failures only through `FolderSyncStatus`. A manual call rethrows
    /// them.
    /// </summary>
    private async Task SynchronizeFolderAsync(CancellationTokenSource cancellation, bool automatic)
    {
        var ct = cancellation.Token;
        // These flags steer the catch and finally blocks: `folderSyncRunning` means the busy flag
        // was set and must be cleared, and `profilesCommitted` selects status text saying local
        // data already changed.
        var folderSyncRunning = false;
        var profilesCommitted = false;
        try
        {
            // The gate covers only the checks and the capture; it is released before the slow
            // folder I/O.
            await operation.WaitAsync(ct);
            FolderSyncScope scope;
            try
            {
                if (automatic && !CanAutomaticallySyncFolder)
                {
                    return;
                }

                RequirePortableDisconnected();
                EnsurePortableOperationAllowed(Dordator.Client.UI.ClientAction.SynchronizeFolder);
                // Sync is refused while profiles or node sources are refreshing or a latency test
                // is running.
                if (Snapshot.RefreshingProfileIds.Count > 0 || Snapshot.IsRefreshingNodeSources || testing)
                {
                    throw new InvalidOperationException(LI.Runtime(305));
                }
                // The device id is looked up once and then cached in the field.
                folderSyncDeviceId ??= await FolderSyncStore.DeviceIdAsync(directory, ct);
                // The scope copies the profile list and the state values so that the second gate
                // phase can detect changes made during the unlocked work.
                scope = new FolderSyncScope(
                    profiles.ToArray(),
                    Snapshot.Settings,
                    Snapshot.Rewrite,
                    Snapshot.ProfileId,
                    CurrentAccountScope,
                    Snapshot.AutomationAccountIdentity,
                    Interlocked.Read(ref connectionGeneration),
                    FolderSyncStore.CheckedFolder(Snapshot.Settings.FolderSyncPath),
                    folderSyncDeviceId,
                    Snapshot.NodeDetectionOptions
                );
                // Set only after the scope is built, so an early throw or return never shows or
                // clears a busy state.
                folderSyncRunning = true;
                Set(Snapshot with { FolderSyncBusy = true, FolderSyncStatus = LI.Runtime(299) });
            }
            finally
            {
                operation.Release();
            }
            // The 45-second limit covers only the read and the merge; later steps use `ct` alone.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(TimeSpan.FromSeconds(45));
            var read = await FolderSyncStore.ReadAsync(scope.Directory, scope.DeviceId, deadline.Token);
            var pending = await FolderSyncStore.ReadPendingAsync(FolderPublicationPath, deadline.Token);
            FolderSyncArchive.Snapshot[]? snapshots = read.Snapshots;
            // A leftover publication for this device and folder (full path compared ignoring case)
            // replaces this device's entry from the folder, and keeps that entry's `LegacySha256`
            // if the pending one has none.
            if (pending != null && pending.DeviceId == scope.DeviceId && Path.GetFullPath(pending.Folder).Equals(scope.Directory, StringComparison.OrdinalIgnoreCase))
            {
                var pendingSnapshot = FolderSyncArchive.Decode(pending.Snapshot);
                pendingSnapshot = pendingSnapshot with
                {
                    LegacySha256 = pendingSnapshot.LegacySha256 ?? snapshots.FirstOrDefault(s => s.DeviceId == scope.DeviceId)?.LegacySha256
                };
                snapshots = snapshots.Where(s => s.DeviceId != scope.DeviceId).Append(pendingSnapshot).ToArray();
            }
            // The merge runs on the thread pool and is stamped with the current time in seconds
            // since `SwiftEpoch`.
            var plan = await Task.Run(() => FolderSyncArchive.Merge(
                scope.Profiles,
                scope.SelectedId,
                scope.Settings,
                scope.Rewrite,
                snapshots,
                scope.DeviceId,
                (DateTimeOffset.UtcNow - FolderSyncArchive.SwiftEpoch).TotalSeconds,
                scope.Settings.FolderSyncIncludesSettings,
                scope.Detection
            ), deadline.Token);
            // Only the caller's token is checked here, so an expired deadline alone does not stop
            // the run at this point.
            ct.ThrowIfCancellationRequested();
            await operation.WaitAsync(ct);
            try
            {
                RequirePortableDisconnected();
                EnsurePortableOperationAllowed(Dordator.Client.UI.ClientAction.SynchronizeFolder);
                // Any change to profiles, settings, detection, rewrite, selection, account scope
                // or connection generation since the capture aborts the run, so a stale merge is
                // never applied.
                if (!profiles.SequenceEqual(scope.Profiles) ||
                    Snapshot.Settings != scope.Settings ||
                    Snapshot.NodeDetectionOptions != scope.Detection ||
                    Snapshot.Rewrite != scope.Rewrite ||
                    Snapshot.ProfileId != scope.SelectedId ||
                    CurrentAccountScope != scope.AccountScope ||
                    Interlocked.Read(ref connectionGeneration) != scope.Generation)
                {
                    throw new InvalidOperationException(LI.Runtime(300));
                }
                if (Snapshot.AutomationAccountIdentity != scope.AccountIdentity)
                {
                    throw new InvalidOperationException(LI.Runtime(462));
                }
                // The publication carries the own-snapshot hash read earlier, and `Seal` turns it
                // into the archive bytes.
                var publication = new FolderSyncStore.Pending(scope.Directory, scope.DeviceId, read.OwnHash, FolderSyncArchive.Encode(plan.Snapshot));
                var archive = FolderSyncStore.Seal(publication);
                try
                {
                    // Profiles are compared through their JSON text, and the other values by
                    // equality, to decide whether a local import is needed.
                    var profilesChanged = JsonSerializer.Serialize(profiles) != JsonSerializer.Serialize(plan.Local.Profiles) ||
                        Snapshot.Settings != plan.Local.Settings ||
                        Snapshot.Rewrite != plan.Local.Rewrite ||
                        Snapshot.NodeDetectionOptions != plan.Local.NodeDetectionOptions;
                    var fieldWarnings = Array.Empty<string>();
                    if (profilesChanged)
                    {
                        // Connection recovery is cancelled before local profiles are replaced.
                        CancelConnectionRecovery(true, true);
                        fieldWarnings = await PortableImportAndSaveAsync(plan.Local, archive, ct);
                        profilesCommitted = true;
                    }
                    else
                    {
                        // With nothing to import, the sealed archive is still written to the
                        // publication path. If publishing then fails, the file remains and the
                        // next run reuses it as the pending publication.
                        await PortableProfileArchive.WriteAsync(FolderPublicationPath, archive, ct);
                    }
                    var publicationConfirmed = await FolderSyncStore.PublishAsync(publication, ct);
                    // The pending file is removed only after `PublishAsync` returns.
                    File.Delete(FolderPublicationPath);
                    // Counts are shown when local data changed or publication was confirmed;
                    // otherwise the shorter message 460 is used.
                    Set(Snapshot with
                    {
                        FolderSyncStatus = LI.Runtime(301) + DateTime.Now.ToString(LI.Runtime(302)) + LI.Runtime(303) + (profilesChanged || publicationConfirmed ? LI.Runtime(304) + plan.Local.Added + LI.Runtime(306) + plan.Local.Conflicts + LI.Runtime(307) + plan.Removed + LI.Runtime(308) + plan.ChangedSettings + LI.Runtime(309) : LI.Runtime(460))
                    });
                    if (profilesChanged)
                    {
                        // The warning text is built whenever profiles changed, but it becomes a
                        // notice only when field warnings exist.
                        var warning = WithFieldWarnings(LI.Runtime(461), fieldWarnings);
                        if (fieldWarnings.Length > 0)
                        {
                            Set(Snapshot with { Notice = warning });
                        }
                    }
                }
                finally
                {
                    // Both buffers are zeroed whether the import and publish succeed or throw.
                    CryptographicOperations.ZeroMemory(archive);
                    CryptographicOperations.ZeroMemory(publication.Snapshot);
                }
            }
            finally
            {
                operation.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (folderSyncRunning && !disposing)
            {
                Set(Snapshot with { FolderSyncStatus = profilesCommitted ? LI.Runtime(310) : LI.Runtime(298) });
            }
            if (!automatic)
            {
                throw;
            }
        }
        catch (Exception error)
        {
            // Only `InvalidDataException` and `InvalidOperationException` messages reach the user;
            // any other error shows generic text.
            var message = error is InvalidDataException or InvalidOperationException ? error.Message : LI.Runtime(303);
            var status = (profilesCommitted ? LI.Runtime(311) : LI.Runtime(312)) + message;
            Set(Snapshot with { FolderSyncStatus = status });
            if (!automatic)
            {
                throw new InvalidOperationException(status, error);
            }
        }
        finally
        {
            if (folderSyncRunning)
            {
                // The wait uses `CancellationToken.None` so the busy flag is cleared even after
                // cancellation.
                await operation.WaitAsync(CancellationToken.None);
                try
                {
                    Set(Snapshot with
                    {
                        FolderSyncBusy = false
                    });
                }
                finally
                {
                    operation.Release();
                }
            }
            lock (folderSyncLock)
            {
                // A newer sync may already own `folderSyncCancellation`; only this run's own
                // source is cleared.
                if (ReferenceEquals(folderSyncCancellation, cancellation))
                {
                    folderSyncCancellation = null;
                }
            }
            cancellation.Dispose();
        }
    }

    private async Task RefreshNodeLatencyAsync(LatencyState state, string? testUrl, string profileId, long generation, CancellationTokenSource cancellation, bool quick, IReadOnlyList<Dordator.Client.UI.NodeInventoryTarget> targets)
    {
        // Yielding lets the caller continue before any probe starts.
        await Task.Yield();
        CancellationToken ct = cancellation.Token;
        Exception? latencyError = null;
        try
        {
            // Quick mode uses the default parallelism, while the full mode caps it at 10 targets
            // at once; both run the same per-target probe.
            if (quick)
            {
                await Parallel.ForEachAsync(targets, ct, (target, token) => RunFullTargetLatencyAsync(profileId, state, generation, target, testUrl, token));
            }
            else
            {
                await Parallel.ForEachAsync(
                    targets,
                    new ParallelOptions { MaxDegreeOfParallelism = 10, CancellationToken = ct },
                    (target, token) => RunFullTargetLatencyAsync(profileId, state, generation, target, testUrl, token)
                );
            }
            await operation.WaitAsync(ct);
            try
            {
                // Nodes are refreshed only if this profile, state and generation are still the
                // current test.
                if (IsCurrentLatency(profileId, state, generation, ct))
                {
                    await RefreshNodesAsync(ct);
                }
            }
            finally
            {
                operation.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Other errors are held until cleanup is done and then rethrown.
            latencyError = error;
        }
        // Cleanup always waits for the gate, even when `ct` is cancelled.
        await operation.WaitAsync(CancellationToken.None);
        try
        {
            // A superseded run leaves the newer run's testing state alone.
            if (ReferenceEquals(testCancellation, cancellation))
            {
                testing = false;
                testCancellation = null;
                testingNodes.Clear();
                Set(Snapshot with
                {
                    Nodes = Snapshot.Nodes.Select(n => n with { IsTesting = false }).ToArray()
                });
            }
        }
        finally
        {
            cancellation.Dispose();
            operation.Release();
        }
        if (latencyError != null)
        {
            // Rethrowing through `ExceptionDispatchInfo` keeps the original stack trace.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(latencyError).Throw();
        }
    }
}
