/*
 * Runs the stop-time system proxy restore, the manual proxy retry, the reaction to a core exit and
 * the background geo resource runs. Every step checks or updates the shared `Snapshot` through
 * `Set`. The core-exit watcher and the geo cleanup take the `operation` semaphore before touching
 * shared state. The proxy retry and the geo runs register their cancellation source or completion
 * under `disposalLock`, where disposal can see them. After each await, work re-checks the
 * connection generation, recovery state or schedule. Stale results are dropped rather than
 * applied.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Runtime.Versioning;
using System.Net;
using Microsoft.Win32;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Returns null when the proxy was restored, or when a failure is only recorded because the
    /// controller is disposing. Otherwise returns the restore error. Throws instead when the core's
    /// listener ends up retained, so the stop is reported as needing a retry.
    /// </summary>
    private async Task<Exception?> RestoreProxyForStopAsync()
    {
        (Exception? restore, bool retainProxyRecovery) = await Task.Run<(Exception?, bool)>(
            proxy.RestoreForStop);
        // Cleared before any branch so that only a successful retain further down can leave it
        // true.
        retainingProxyListener = false;
        if (restore is null)
        {
            pendingProxyRecoveryPort = null;
            return null;
        }

        // An earlier recovery port still open from a previous failed stop is closed first.
        if (pendingProxyRecoveryPort is { } pending)
        {
            try
            {
                // A false result from RetryRecoveredClose is recorded and, unless disposing, the
                // restore error goes back to the caller, since the earlier recovery port is not closed.
                if (!await Task.Run(
                        () => proxy.RetryRecoveredClose(pending)))
                {
                    RecordOperationFailure(restore);
                    return disposing ? null : restore;
                }
            }
            catch (Exception exception) when (SystemProxyManager.IsRecoveryFailure(exception))
            {
                // A recovery failure here is recorded, and the method goes on as if the close had
                // succeeded.
                RecordOperationFailure(exception);
            }
        }

        if (retainProxyRecovery)
        {
            RecordOperationFailure(restore);
            return disposing ? null : restore;
        }

        // Without the connection there is no core listener to keep, so the restore error is
        // returned as is.
        if (!ownsConnection)
        {
            return restore;
        }

        int? retainedProxyPort = null;
        try
        {
            // The three-second limit starts before the service call, but its token is passed only
            // to the loopback connect.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // The service has no operation that hands the core's listener over (ExportRestoration),
            // so the refusal is recorded below and the restore error is returned.
            ServiceReply reply = await RefuseServiceOperationAsync("ExportRestoration");
            if (reply is { Success: true, State: "restored" }
                && reply.Data is not null)
            {
                // Example: `Data` of {"Port":7890} gives 7890, which passes the 1–65535 check. A
                // missing `Port` gives null and skips retaining.
                int? port = JsonNode.Parse(reply.Data)?["Port"]?.GetValue<int>();
                if (port is > 0 and <= 65535)
                {
                    if (!await Task.Run(() => proxy.RetainListener(port.Value)))
                    {
                        RecordOperationFailure(restore);
                        return disposing ? null : restore;
                    }

                    // The connect proves something is listening on the port before the listener is
                    // counted as retained.
                    using var client = new TcpClient(AddressFamily.InterNetwork);
                    await client.ConnectAsync(
                        System.Net.IPAddress.Loopback, port.Value, deadline.Token);
                    retainedProxyPort = port;
                    retainingProxyListener = true;
                }
            }
        }
        catch (Exception exception)
        {
            // Any failure in parsing, retaining or connecting is recorded, and
            // `retainingProxyListener` stays false.
            RecordOperationFailure(exception);
        }

        if (!retainingProxyListener)
        {
            return restore;
        }

        // Keeps the retained port visible and asks for another stop, because the system proxy may
        // still point at it.
        Set(Snapshot with
        {
            Phase = ConnectionPhase.Faulted,
            ActiveMixedPort = retainedProxyPort,
            NeedsStopRetry = true,
            ConnectionDetail = "kernel.exited",
            Notice = Strings.SystemProxyRestoreFailed
        });
        throw new InvalidOperationException(
                L.T(Strings.SystemProxyRestoreFailed), restore);
    }

    /// <summary>
    /// Checks the authentication scope before waiting on `credentialMutation` and again once
    /// inside. A sign-in change made while this call was queued then stops the restore before it
    /// runs.
    /// </summary>
    private async Task RestoreRememberedSessionAsync(
        ManagedClient client,
        CancellationToken ct)
    {
        AuthenticationScope scope = CaptureAuthentication(client);
        CheckAuthentication(scope, ct);
        await credentialMutation.WaitAsync(ct);
        try
        {
            CheckAuthentication(scope, ct);
            await RestoreRememberedSessionCoreAsync(scope, ct);
        }
        finally
        {
            credentialMutation.Release();
        }
    }

    /// <summary>
    /// Refuses when the snapshot disallows a retry, the connection is not owned, or the applied
    /// configuration is in doubt.
    /// </summary>
    private async Task ProbeSystemProxyAsync(CancellationToken ct = default)
    {
        if (!Snapshot.CanRetrySystemProxy || !ownsConnection || configurationApplyUnknown)
        {
            throw new InvalidOperationException(Strings.SystemProxyControlUnavailable);
        }

        // The generation is captured so that a reconnect during any await below turns the result
        // into a cancellation.
        long captured = Interlocked.Read(in connectionGeneration);
        bool takeover = Snapshot.SystemProxyChangedExternally;
        using var retry = CancellationTokenSource.CreateLinkedTokenSource(ct);
        lock (disposalLock)
        {
            // Stored under the lock so that disposal or another path can cancel this retry.
            systemProxyRetryCancellation = retry;
        }

        Set(Snapshot with { SystemProxyRetryBusy = true });
        try
        {
            if (await CoreControllerUnavailableAsync(captured, retry.Token))
            {
                throw new InvalidOperationException(Strings.ConnectionRecoveryWaiting);
            }

            retry.Token.ThrowIfCancellationRequested();
            if (!IsCurrentConnection(captured) || Snapshot.RecoveryWaiting)
            {
                throw new OperationCanceledException(retry.Token);
            }

            try
            {
                // Enable records the user's own setting (an earlier record is kept, so a takeover
                // still restores what the user had) and keeps the user's bypass list.
                await Task.Run(() =>
                    proxy.Enable(Snapshot.Settings.MixedPort,
                        retry.Token),
                    retry.Token);
            }
            catch (SystemProxyApplyException error)
            {
                // An enable failure is recorded but does not stop the probe, which still reports
                // what the system proxy really shows.
                RecordOperationFailure(error);
            }

            retry.Token.ThrowIfCancellationRequested();
            if (!IsCurrentConnection(captured) || Snapshot.RecoveryWaiting)
            {
                throw new OperationCanceledException(retry.Token);
            }

            SystemProxyObservation observed = await Task.Run(() =>
                proxy.Probe(Snapshot.Settings.MixedPort, retry.Token), retry.Token);
            retry.Token.ThrowIfCancellationRequested();
            if (!IsCurrentConnection(captured) || Snapshot.RecoveryWaiting)
            {
                throw new OperationCanceledException(retry.Token);
            }

            if (observed == SystemProxyObservation.Active)
            {
                // Only an active observation resets the failure counter; other results keep
                // earlier failures counted.
                systemProxyFailures = 0;
            }

            Set(WithProxyObservation(Snapshot, observed, true));
        }
        finally
        {
            lock (disposalLock)
            {
                // Cleared only if no newer retry has replaced this source.
                if (ReferenceEquals(systemProxyRetryCancellation, retry))
                {
                    systemProxyRetryCancellation = null;
                }
            }

            Set(Snapshot with { SystemProxyRetryBusy = false });
        }
    }

    /// <summary>
    /// Exceptions in an async void method would be unhandled, so cancellation and disposal during
    /// shutdown are caught and ignored.
    /// </summary>
    private async void WatchConnectionAsync()
    {
        try
        {
            await operation.WaitAsync(stopping.Token);
            try
            {
                // A core exit is ignored when this client does not own the connection or a rewrite
                // is in progress. `finally` still releases the semaphore.
                if (!ownsConnection || rewrite.IsRunning)
                {
                    return;
                }

                RecordDiagnostic(DiagnosticEventKind.CoreExit);
                string? start = null;
                try
                {
                    await DisconnectAsync(System.Threading.CancellationToken.None, true);
                }
                catch (Exception exception)
                {
                    // A failed disconnect's message becomes the notice in place of the generic
                    // crash text.
                    start = exception.Message;
                }

                Set(Snapshot with
                {
                    Phase = ConnectionPhase.Faulted,
                    ConnectionDetail = "kernel.exited",
                    Notice = start ?? L.T(Strings.KernelCrashed)
                });
                // Only a clean disconnect goes on to interruption handling. After a failed one,
                // any recovery is cancelled.
                if (start is null)
                {
                    ConnectionInterrupted();
                }
                else
                {
                    CancelConnectionRecovery(true, true);
                }
            }
            finally
            {
                operation.Release();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task RunGeoResourcesAsync(
        ClientRequest request,
        long intent,
        GeoSchedule admitted,
        System.Threading.CancellationToken ct,
        TaskCompletionSource completed)
    {
        // Yields so that the caller returns before the request work starts.
        await Task.Yield();
        bool entered = false;
        try
        {
            try
            {
                // The callback marks that the request actually began its work. Every exception is
                // swallowed, so the cleanup below always runs.
                await HandleRequestAsync(
                    request,
                    () => entered = true,
                    intent,
                    admitted.Authentication,
                    true,
                    ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Waits without a token so that cleanup and completion are never skipped.
            await operation.WaitAsync();
            try
            {
                // The schedule is touched only if nothing that admitted this run has changed
                // since: not disposing, not stopping, the same geo intent, authentication,
                // account, profile and settings.
                if (!disposing && !stopping.IsCancellationRequested
                    && IsGeoScheduleCurrent(admitted)
                    && intent == Interlocked.Read(in geoIntent)
                    && admitted.Authentication == Volatile.Read(in authenticationIntent)
                    && request.ExpectedAccountIdentity == Snapshot.AutomationAccountIdentity
                    && request.Id == Snapshot.ProfileId
                    && request.Settings == Snapshot.Settings)
                {
                    if (entered)
                    {
                        RebuildGeoSchedule();
                        if (geoSchedule is { } periodic
                            && periodic.NextAttempt <= DateTimeOffset.UtcNow)
                        {
                            // Example: with a six-hour interval and a due attempt, the next
                            // attempt moves to now plus six hours, so it does not fire again at
                            // once.
                            geoSchedule = periodic with
                            {
                                NextAttempt = DateTimeOffset.UtcNow + periodic.Interval
                            };
                        }
                    }
                    else
                    {
                        // The request never began, so the provider monitor is woken to reconsider
                        // it.
                        WakeProviderMonitor();
                    }
                }
            }
            finally
            {
                operation.Release();
                lock (disposalLock)
                {
                    // Removal and completion happen together under the lock, so disposal sees
                    // either a registered run or a finished one.
                    geoOperations.Remove(completed.Task);
                    completed.TrySetResult();
                }
            }
        }
    }
}
