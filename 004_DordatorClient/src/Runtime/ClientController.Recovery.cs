using System.Linq;
using System.Net;
using System.Net.Http;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// System proxy recovery and connection recovery.
public sealed partial class ClientController
{
    internal Action? ProxyRecoveryRevokeResume
    {
        get => proxyRecoveryRevokeResume;
        set => proxyRecoveryRevokeResume = value;
    }

    /// <summary>
    /// A capture during an active recovery mutation is refused, because the intent counter may be
    /// about to change.
    /// </summary>
    private long CaptureProxyRecoveryIntent() =>
        proxyRecoveryMutation
            ? throw new InvalidOperationException(L.OperationOutcomeUnknown)
            : Interlocked.Read(ref proxyRecoveryIntent);

    /// <summary>
    /// A recovery step is void once a recovery mutation is in progress or the intent has moved on
    /// since capture.
    /// </summary>
    private void CheckProxyRecoveryIntent(long intent)
    {
        if (proxyRecoveryMutation ||
            intent != Interlocked.Read(ref proxyRecoveryIntent))
        {
            throw new OperationCanceledException(
                L.ProxyRecoveryCancelled);
        }
    }

    private void PublishProxyRecovery(ProxyRecoveryInfo info, bool busy)
    {
        // Snapshot is assigned directly instead of through Set, and the event fires inside the
        // lock so listeners see states in publication order.
        lock (rewriteCacheStateLock)
        {
            Snapshot = Snapshot with
            {
                ProxyRecovery = info,
                ProxyRecoveryBusy = busy
            };
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch (Exception) { }
        }
    }

    internal Task<ProxyRecoveryInfo> InspectProxyRecoveryForExitAsync(
        CancellationToken ct = default) =>
        RunProxyRecoveryAsync(null, true, ct);

    internal Task<ProxyRecoveryInfo> EndProxyRecoveryForExitAsync(
        string ticket,
        CancellationToken ct = default) =>
        RunProxyRecoveryAsync(ticket, true, ct);

    /// <summary>
    /// Checks both the data directory and, when different, the recovery directory and its
    /// previous-settings copy.
    /// </summary>
    private void RequireNoAuditRemainder()
    {
        CheckAuditRemainder(directory);
        if (!StringComparer.OrdinalIgnoreCase.Equals(directory, proxy.RecoveryDirectory))
        {
            CheckAuditRemainder(proxy.RecoveryDirectory);
            CheckAuditRemainder(proxy.RecoveryDirectory + ".settings.previous");
        }
    }

    /// <summary>
    /// A leftover previous-identity path is fine if missing or an empty real directory; a reparse
    /// point, a file or any content needs review.
    /// </summary>
    private static void CheckAuditRemainder(string root)
    {
        var path = Path.Combine(root, "certificate.identity.previous");
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0 ||
                (attributes & FileAttributes.Directory) == 0 ||
                Directory.EnumerateFileSystemEntries(path).Any())
            {
                throw new InvalidOperationException(L.ProxyRecoveryRequiresReview);
            }
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    internal Func<TimeSpan, CancellationToken, Task>? RecoveryDelay
    {
        get => recoveryDelay;
        set => recoveryDelay = value;
    }

    private ConnectionResumeStore ResumeStore => new(directory);

    /// <summary>
    /// May be set only once; events are wired before Start, and Start is deferred until load if not
    /// yet loaded.
    /// </summary>
    internal void SetConnectionEnvironment(IConnectionEnvironment source)
    {
        if (environment != null)
        {
            throw new InvalidOperationException(L.RecoveryEnvironmentAlreadySet);
        }
        environment = source;
        environment.Changed += EnvironmentChanged;
        if (loaded)
        {
            environment.Start();
        }
    }

    private void InitializeConnectionRecovery()
    {
        lock (recoveryGate)
        {
            recovery.SetEnabled(Snapshot.Settings.AutoReconnect, ownsConnection);
            if (!suppressLaunchResume)
            {
                try
                {
                    // A saved resume is kept only with no recovery journal and when it still
                    // matches the current profile, settings and rewrite state; anything else is
                    // deleted so a stale connection is never restored.
                    var saved = ResumeStore.Load();
                    var profile = profiles.FirstOrDefault(p =>
                        p.Id == Snapshot.ProfileId &&
                        (!p.IsManaged || p.AccountScope == CurrentAccountScope));
                    if (!proxy.HasRecoveryJournal &&
                        saved?.Matches(
                            profile,
                            Snapshot.Settings,
                            Snapshot.Rewrite) == true)
                    {
                        launchResume = saved;
                    }
                    else
                    {
                        ResumeStore.Clear();
                    }
                }
                catch (Exception)
                {
                    launchResume = null;
                    Set(Snapshot with
                    {
                        Notice = L.T(L.RestoreSettingsClearFailed)
                    }, false);
                }
            }
        }

        environment?.Start();
    }

    /// <summary>
    /// Incrementing recoveryWork makes every queued or running recovery see itself as superseded
    /// even when cancelWorker is false.
    /// </summary>
    private void CancelConnectionRecovery(bool clearResume, bool cancelWorker = true)
    {
        lock (recoveryGate)
        {
            recovery.ClearIntent();
            recoveryScope = null;
            launchResume = null;
            recoveryWork++;
            if (cancelWorker)
            {
                recoveryCancellation?.Cancel();
            }
            if (Snapshot.RecoveryWaiting)
            {
                Set(Snapshot with { RecoveryWaiting = false }, false);
            }
            if (clearResume)
            {
                try
                {
                    ResumeStore.Clear();
                    resumeClearFailure = null;
                }
                catch (Exception)
                {
                    resumeClearFailure = L.RestoreSettingsClearPrevious;
                }
            }
        }
    }

    private void ConnectionEstablished(CancellationToken ct)
    {
        lock (recoveryGate)
        {
            ct.ThrowIfCancellationRequested(); recovery.ConnectionSucceeded();
            successfulConnection = Volatile.Read(ref connectionGeneration);
            if (Snapshot.RecoveryWaiting)
            {
                Set(Snapshot with { RecoveryWaiting = false }, false);
            }
            // Records what was connected so later recovery or a launch resume restores this exact
            // profile, settings and rewrite state.
            recoveryScope = ConnectionResumeRecord.Create(
                CurrentProfile,
                Snapshot.Settings,
                Snapshot.Rewrite);
            if (Snapshot.Settings.RestoreConnectionOnLaunch)
            {
                try { ResumeStore.Save(recoveryScope); }
                catch (Exception)
                {
                    Set(Snapshot with
                    {
                        Notice = L.T(L.RestoreSettingsSaveFailed)
                    }, false);
                }
            }
        }
    }

    private void SynchronizeConnectionRecovery()
    {
        lock (recoveryGate)
        {
            var profile = profiles.FirstOrDefault(p =>
                p.Id == Snapshot.ProfileId &&
                (!p.IsManaged || p.AccountScope == CurrentAccountScope));
            var record = profile == null
                ? null
                : ConnectionResumeRecord.Create(
                    profile,
                    Snapshot.Settings,
                    Snapshot.Rewrite);
            // Any profile, settings or rewrite change that no longer matches the recorded scope
            // cancels recovery and deletes the resume record.
            if ((recoveryScope != null && recoveryScope != record) ||
                (launchResume != null && launchResume != record))
            {
                CancelConnectionRecovery(clearResume: true);
            }
        }
    }

    private void EnvironmentChanged(ConnectionEnvironmentEvent value)
    {
        // Sleep, losing internet or auto-reconnect cancels any pending system-proxy retry before
        // recovery is scheduled.
        if (value.Kind == ConnectionEnvironmentKind.Sleep ||
            value.Kind == ConnectionEnvironmentKind.InternetAvailability && !value.Available ||
            Snapshot.Settings.AutoReconnect)
        { CancelSystemProxyRetry(); }
        lock (recoveryGate)
        {
            if (disposing || !loaded)
            {
                return;
            }
            var wasArmed = recovery.Armed;
            if (value.Kind == ConnectionEnvironmentKind.InternetAvailability)
            {
                var previous = requestRoutes;
                // Route memory is reset on internet changes, keeping its journal; the
                // compare-exchange leaves it alone if another thread already replaced it.
                Interlocked.CompareExchange(ref routeMemory, new RequestRouteMemory(TimeProvider.System, previous.Journal), previous);
            }
            recovery.EnvironmentChanged(value);
            QueueRecovery(
                wasArmed,
                value.Kind == ConnectionEnvironmentKind.InternetAvailability &&
                    value.Available);
        }
    }

    private void ConnectionInterrupted()
    {
        lock (recoveryGate)
        {
            if (disposing)
            {
                return;
            }
            recovery.Interrupted();
            QueueRecovery(recovery.Armed);
        }
    }

    /// <summary>
    /// Each call supersedes earlier recovery work by bumping the version. Recovery is scheduled
    /// only for a launch resume or an interrupt with pending recovery; otherwise the waiting flag
    /// is cleared.
    /// </summary>
    private void QueueRecovery(
        bool interrupt,
        bool checkOrdinaryListener = false)
    {
        recoveryCancellation?.Cancel();
        var version = recoveryWork + 1;
        recoveryWork = version;
        if (launchResume == null && (!interrupt || !recovery.HasPendingRecovery))
        {
            if (Snapshot.RecoveryWaiting)
            {
                Set(Snapshot with { RecoveryWaiting = false }, false);
            }
            return;
        }
        Set(Snapshot with
        {
            RecoveryWaiting = true
        }, false);
        RecordDiagnostic(DiagnosticEventKind.RecoveryScheduled, null);
        var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(stopping.Token);
        recoveryCancellation = cancellation;
        var task = Task.Run(() => ConnectionRecoveryLoopAsync(
            cancellation,
            version,
            interrupt,
            checkOrdinaryListener));
        recoveryTasks.Add(task);
        // Runs even when the task faulted; reading Exception marks it observed so it is not raised
        // as unobserved.
        _ = task.ContinueWith(completed =>
        {
            lock (recoveryGate)
            {
                recoveryTasks.Remove(completed);
            }
            cancellation.Dispose();
            _ = completed.Exception;
        }, CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Cancels recovery and waits up to 20 s for running tasks; a fresh token source is used when
    /// none exists so the timeout still applies.
    /// </summary>
    private async Task StopRecoveryForExitAsync()
    {
        CancellationTokenSource cancellation;
        Task[] tasks;
        lock (recoveryGate)
        {
            recovery.ClearIntent();
            recoveryCancellation?.Cancel();
            cancellation = recoveryCancellation ?? new CancellationTokenSource();
            tasks = [.. recoveryTasks];
        }
        try
        {
            cancellation.CancelAfter(TimeSpan.FromSeconds(20));
            await Task.WhenAll(tasks);
        }
        finally
        {
            if (ReferenceEquals(recoveryCancellation, cancellation))
            {
                recoveryCancellation = null;
            }
            cancellation.Dispose();
        }
    }
}
