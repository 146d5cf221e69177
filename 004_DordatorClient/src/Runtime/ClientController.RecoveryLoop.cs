/*
 * Runs one deferred reconnect pass after a connection loss, restores or discards a portable
 * recovery record before bootstrap, refreshes a managed account's panel session, and publishes the
 * result of an accepted account submission. The recovery pass holds the `operation` semaphore
 * around each phase. Under `recoveryGate` it rechecks its `version` against `recoveryWork`, so a
 * superseded pass or a disposing controller returns without side effects. The session and
 * submission methods call CheckAuthentication around each await, so a logout or shutdown that
 * races a network call stops the work before shared fields change. Snapshot changes are published
 * through Set with a `with` copy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// One recovery pass: an optional probe of an ordinary listener, teardown of an owned
    /// connection, a delay, then at most one ConnectAsync call. The pass owns `cancellation` and
    /// disposes it in the final block.
    /// </summary>
    private async Task ConnectionRecoveryLoopAsync(
        CancellationTokenSource cancellation,
        long version,
        bool interrupt,
        bool checkOrdinaryListener)
    {
        CancellationToken ct = cancellation.Token;
        // Stays null for a launch resume and is set only when an ordinary recovery ticket is
        // claimed and its attempt begun.
        long? ticket = null;
        try
        {
            // The first phase holds `operation` for the probe and the disconnect, then releases it
            // so the delay does not block other lifecycle work.
            await operation.WaitAsync(ct);
            try
            {
                object gate = recoveryGate;
                lock (gate)
                {
                    // When recoveryWork no longer equals the version this pass started with, the
                    // pass is superseded and does nothing.
                    if (version != recoveryWork || disposing)
                    {
                        return;
                    }
                }

                // Read once, so every later IsCurrentConnection check compares against the
                // connection that existed when the pass began, which exposes any replacement made
                // during the awaits.
                long recoveryGeneration = Interlocked.Read(ref connectionGeneration);
                // The listener shortcut applies only to an interrupt without TUN, with no pending
                // stop retry, on the connection that was current at the start.
                bool ordinaryListener = interrupt &&
                    checkOrdinaryListener &&
                    !Snapshot.Settings.TunEnabled &&
                    !Snapshot.NeedsStopRetry &&
                    IsCurrentConnection(recoveryGeneration);
                // When CoreControllerUnavailableAsync returns false, the controller is still
                // reachable. Unless recovery is sleeping or the connection changed, the pass
                // records a success and ends without reconnecting.
                if (ordinaryListener &&
                    !await CoreControllerUnavailableAsync(
                        recoveryGeneration,
                        ct,
                        true))
                {
                    lock (gate)
                    {
                        // Checked inside the lock, so a pass cancelled during the probe goes to
                        // the silent cancellation handler instead of recording success.
                        ct.ThrowIfCancellationRequested();
                        if (version != recoveryWork || disposing)
                        {
                            return;
                        }

                        if (!recovery.Sleeping && IsCurrentConnection(recoveryGeneration))
                        {
                            recovery.ConnectionSucceeded();
                            return;
                        }
                    }
                }

                if (interrupt &&
                    (ownsConnection ||
                        cleanupPending ||
                        Snapshot.NeedsStopRetry))
                {
                    // Teardown gets CancellationToken.None, so cancelling this pass cannot abandon
                    // a disconnect halfway.
                    await DisconnectAsync(
                        CancellationToken.None,
                        true,
                        false,
                        false);
                }

                lock (gate)
                {
                    if (version != recoveryWork || disposing)
                    {
                        return;
                    }

                    // While recovery is armed, the detail becomes the waiting-for-network key and
                    // any notice is cleared, except in the Faulted phase, which keeps its fault
                    // detail.
                    if (recovery.Armed &&
                        Snapshot.Phase !=
                            ConnectionPhase.Faulted)
                    {
                        Set(
                            Snapshot with
                            {
                                ConnectionDetail = L.Key.WaitingNetwork,
                                Notice = null
                            });
                    }

                    // Sleeping or no network ends the pass here, and the final block then computes
                    // RecoveryWaiting from the same conditions.
                    if (recovery.Sleeping || !recovery.NetworkAvailable)
                    {
                        return;
                    }
                }
            }
            finally
            {
                operation.Release();
            }

            TimeSpan delay;
            object timingGate = recoveryGate;
            lock (timingGate)
            {
                // A launch resume retries on a fixed short cadence
                // rather than the recovery controller's delay.
                delay = launchResume is not null
                    ? TimeSpan.FromSeconds(3)
                    : recovery.RecoveryDelay;
            }
            // The delay is cancellable; a cancellation during it reaches the silent handler
            // without connecting.
            await RecoveryDelay(delay, ct);

            // Acquire the lifecycle gate before the final gate recheck so
            // teardown cannot interleave with the connect below.
            await operation.WaitAsync(ct);
            try
            {
                object gate = recoveryGate;
                lock (gate)
                {
                    // Every condition is checked again after the delay, since any of them may have
                    // changed while waiting. An owned connection or pending cleanup means another
                    // path has connected or is tearing down.
                    if (version != recoveryWork
                        || disposing
                        || recovery.Sleeping
                        || !recovery.NetworkAvailable
                        || cleanupPending
                        || ownsConnection)
                    {
                        return;
                    }

                    StoredProfile profile = CurrentProfile;
                    // A managed profile needs a signed-in, non-guest session whose account scope
                    // matches the profile; otherwise the pass ends quietly.
                    if (profile.IsManaged &&
                        (!Snapshot.IsAuthenticated ||
                            Snapshot.IsGuest ||
                            profile.AccountScope != CurrentAccountScope))
                    {
                        return;
                    }

                    ConnectionResumeRecord launchResult = launchResume;
                    if (launchResult is not null)
                    {
                        // Launch resume: the record is consumed once; a
                        // record that no longer matches cancels recovery.
                        if (!launchResult.Matches(
                                profile,
                                Snapshot.Settings,
                                Snapshot.Rewrite) ||
                            proxy.HasRecoveryJournal ||
                            ResumeStore.Consume() != launchResult)
                        {
                            // Because || short-circuits, Consume runs only after the match and
                            // journal checks pass. The record it returns must equal the one loaded
                            // at launch.
                            CancelConnectionRecovery(true, true);
                            return;
                        }

                        // Clearing it sends later passes through the ticketed path and the
                        // recovery controller's delay.
                        launchResume = null;
                    }
                    else
                    {
                        // Ordinary recovery goes ahead only while profile, settings and rewrite
                        // still equal recoveryScope and a ticket can be both claimed and begun.
                        // Any refusal returns without altering the snapshot.
                        if (recoveryScope !=
                                ConnectionResumeRecord.Create(
                                    profile,
                                    Snapshot.Settings,
                                    Snapshot.Rewrite) ||
                            recovery.NextTicket is not long claimed ||
                            !recovery.Claim(claimed))
                        {
                            return;
                        }

                        if (!recovery.BeginRecoveryAttempt(claimed))
                        {
                            return;
                        }

                        ticket = claimed;
                    }
                }
                // Checked outside the lock, so a cancellation that arrived during the checks does
                // not start a connect.
                ct.ThrowIfCancellationRequested();
                RecordDiagnostic(DiagnosticEventKind.RecoveryAttempt, null);
                // ConnectAsync runs while `operation` is still held, so teardown waits for it;
                // this pass's version and ticket are passed through.
                await ConnectAsync(
                    ct,
                    null,
                    null,
                    0L,
                    null,
                    null,
                    version,
                    ticket,
                    false);
            }
            finally
            {
                operation.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A newer recovery superseded this one. Nothing more to schedule.
        }
        catch (Exception exception)
        {
            // Takes `operation` with CancellationToken.None so a failure is always handled, even
            // while shutdown is requested.
            await operation.WaitAsync(CancellationToken.None);
            try
            {
                object gate = recoveryGate;
                lock (gate)
                {
                    if (version == recoveryWork && !disposing)
                    {
                        RecordDiagnostic(
                            DiagnosticEventKind.Failed,
                            exception);
                        // If a disconnect still needs cleanup or a stop retry while recovery is
                        // armed, recovery is marked interrupted and the UI shows the stop-retrying
                        // state with a waiting indicator.
                        if ((cleanupPending || Snapshot.NeedsStopRetry) &&
                            recovery.Armed)
                        {
                            recovery.Interrupted();
                            Set(
                                Snapshot with
                                {
                                    RecoveryWaiting = true,
                                    ConnectionDetail = L.Key.StopRetrying,
                                    Notice = L.T(
                                        L.Key.StopRetrying)
                                });
                        }
                        else if (recovery.HasPendingRecovery)
                        {
                            // Another ticket is still pending, so another pass is queued.
                            QueueRecovery(true);
                        }
                        else if (recovery.RecoveryAttemptsExhausted)
                        {
                            // Attempts are used up: waiting is cleared and the notice depends on
                            // the count. For example, 3 or more attempts show the retry-limit text
                            // and 2 show the generic failure.
                            Set(
                                Snapshot with
                                {
                                    RecoveryWaiting = false,
                                    Notice = recovery.RecoveryAttemptCount >= 3
                                        ? L.T(L.Key.ConnectionRetryLimitReached)
                                        : L.T(L.Key.ConnectionFailed)
                                });
                        }
                        else
                        {
                            // No recovery remains to try, so recovery is cancelled and the generic
                            // failure notice is shown.
                            CancelConnectionRecovery(true, true);
                            Set(
                                Snapshot with
                                {
                                    Notice = L.T(L.Key.ConnectionFailed)
                                });
                        }
                    }
                }
            }
            finally
            {
                operation.Release();
            }
        }
        finally
        {
            // Only the pass whose source is still current clears recoveryCancellation, so a newer
            // pass's source survives.
            lock (recoveryGate)
            {
                if (ReferenceEquals(recoveryCancellation, cancellation))
                {
                    recoveryCancellation = null;
                    if (version == recoveryWork)
                    {
                        // RecoveryWaiting needs something to resume (a ticket or a launch resume)
                        // and a blocking condition. For example, a pending ticket with no network
                        // gives true; the same ticket with network, not sleeping and no cleanup or
                        // stop retry gives false.
                        Set(
                            Snapshot with
                            {
                                RecoveryWaiting =
                                    (recovery.HasPendingRecovery ||
                                        launchResume is not null) &&
                                    (recovery.Sleeping ||
                                        !recovery.NetworkAvailable ||
                                        (!ownsConnection &&
                                            cleanupPending) ||
                                        Snapshot.NeedsStopRetry)
                            });
                    }
                }
            }

            // Every pass disposes its own source, whether or not it was still current.
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// If a portable recovery file exists, it is decrypted with DPAPI. A committed record is
    /// deleted; an uncommitted one is restored into live settings, data and state. Without a file,
    /// the method throws only if an earlier run left PortableRecoveryRequired set.
    /// </summary>
    private async Task PrepareBootstrapProtectionAsync(CancellationToken ct)
    {
        bool restorePortable = File.Exists(PortableRecoveryPath);
        if (!restorePortable)
        {
            if (Snapshot.PortableRecoveryRequired)
            {
                throw new InvalidOperationException(
                    L.Key.PortableProfileUnavailableRecovery);
            }

            return;
        }

        // Any sign that the core is owned, cleaning up, waiting to recover, connecting or faulted
        // blocks the restore, as does a running rewrite.
        bool ownedCore = ownsConnection ||
            cleanupPending ||
            Snapshot.NeedsStopRetry ||
            Snapshot.RecoveryWaiting;
        if (!ownedCore)
        {
            ConnectionPhase phase = Snapshot.Phase;
            ownedCore = phase == ConnectionPhase.Connecting ||
                phase == ConnectionPhase.Faulted;
        }

        if (ownedCore || rewrite.IsRunning)
        {
            throw new InvalidOperationException(
                L.Key.CannotRecoverPortableProfile);
        }

        // Set before reading, so an interrupted restore leaves the flag true and a later run that
        // finds no file throws instead of continuing.
        Set(
            Snapshot with
            {
                PortableRecoveryRequired = true
            });

        try
        {
            PortableRecoveryRecord record;
            byte[] sealed_ = await PortableProfileArchive.ReadAsync(
                    PortableRecoveryPath,
                    ct);
            byte[] decrypted = null;
            try
            {
                decrypted = Dpapi.Transform(sealed_, false);
                record = JsonSerializer.Deserialize<PortableRecoveryRecord>(
                    decrypted) ?? throw new InvalidDataException();
            }
            finally
            {
                // Both buffers are zeroed even when decryption or deserialization throws; a null
                // deserialize result becomes InvalidDataException.
                CryptographicOperations.ZeroMemory(sealed_);
                if (decrypted is not null)
                {
                    CryptographicOperations.ZeroMemory(decrypted);
                }
            }

            // A committed record needs no restore: the file is removed and the flag is cleared.
            if (record.Committed)
            {
                TryDeleteCommittedPortableRecovery();
                Set(
                    Snapshot with
                    {
                        PortableRecoveryRequired = false
                    });
                return;
            }

            Set(
                Snapshot with
                {
                    PortableRecoveryRequired = true
                });
            // Everything except the launch journal is restored, and the changes are applied to
            // live state.
            await RestorePortableRecordAsync(
                    record,
                    ct,
                    restoreSettings: true,
                    restoreData: true,
                    restoreState: true,
                    restoreLaunchJournal: false,
                    mutateLive: true);
            Set(
                Snapshot with
                {
                    PortableRecoveryRequired = false,
                    Notice = L.T(L.Key.RecoveredPortableProfile)
                });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation propagates unchanged and leaves the required flag set.
            throw;
        }
        catch (Exception exception)
        {
            // Any other failure keeps the flag set, shows a deferred-startup notice and is
            // rethrown wrapped, with the cause as the inner exception.
            Set(
                Snapshot with
                {
                    PortableRecoveryRequired = true,
                    Notice = L.T(L.Key.PortableStartupDeferred)
                });
            throw new InvalidOperationException(
                L.Key.PortableProfileUnavailablePhysically,
                exception);
        }
    }

    /// <summary>
    /// Refreshes the panel session, persists it when login is remembered, publishes it and rebinds
    /// the access proof. It throws OperationCanceledException if the authentication scope or
    /// accountSession changes while it is awaiting.
    /// </summary>
    private async Task<PanelSession> RevalidateAccountNodeSessionAsync(
        ManagedClient client,
        PanelSession session,
        CancellationToken ct)
    {
        AuthenticationScope scope = CaptureAuthentication(client);
        CheckAuthentication(scope, ct);
        PanelSession refreshed = await client.RefreshAsync(session, ct);

        // Shutdown or logout may have raced with the refresh; recheck
        // before publishing the replacement into the authentication scope.
        CheckAuthentication(scope, ct);
        // A different accountSession means another refresh or login replaced it; publishing this
        // result would overwrite the newer one.
        if (!ReferenceEquals(accountSession, session))
        {
            throw new OperationCanceledException(
                AppIdentity.SessionContextChanged(),
                ct);
        }

        RememberResult persistence = null;
        if (rememberCurrentSession)
        {
            // A remembered login persists the refreshed tokens.
            persistence = await PersistSessionChoiceAsync(
                    scope,
                    refreshed,
                    true,
                    ct,
                    null);
        }

        // Persistence awaited, so both checks repeat before the field is written.
        CheckAuthentication(scope, ct);
        if (!ReferenceEquals(accountSession, session))
        {
            throw new OperationCanceledException(
                AppIdentity.SessionContextChanged(),
                ct);
        }

        // The field is written only after both rechecks pass, so accountSession never holds a
        // refresh from a replaced session.
        accountSession = refreshed;
        if (persistence is not null)
        {
            rememberCurrentSession = persistence.Remember;
            Set(
                Snapshot with
                {
                    RememberLogin = persistence.Remember,
                    AuthenticationStorageWarning = persistence.Warning
                });
        }

        // Runs after publishing, with the old and new sessions so the proof can move from one to
        // the other.
        await RebindManagedAccessProofAsync(
                session,
                refreshed,
                ct);
        return refreshed;
    }

    /// <summary>
    /// Reports a backend mutation that was already accepted, then runs `refresh` and merges its
    /// notice. An identity failure during the refresh marks the accepted identity invalid and
    /// rethrows.
    /// </summary>
    private async Task AcceptAccountSubmissionAsync(
        ClientRequest request,
        AuthenticationScope scope,
        JsonElement response,
        string fallback,
        CancellationToken ct,
        Func<CancellationToken, Task> refresh)
    {
        // Uses CancellationToken.None, so only a changed authentication scope, not caller
        // cancellation, stops the report.
        CheckAuthentication(scope, CancellationToken.None);
        string message = Protocol.OptionalString(
            response,
            "message");
        // An empty message, or one equal to the fallback key, shows the localized fallback; any
        // other server message is shown as is.
        string resultMessage =
            string.IsNullOrWhiteSpace(message) || message == fallback
                ? L.T(fallback)
                : message;
        // Captured by the callback's lambda, so a later identity failure flips what the callback
        // sees.
        bool identityValid = true;
        request.BackendMutationAccepted?.Invoke(
            resultMessage,
            () => identityValid);
        Set(Snapshot with
        {
            Notice = resultMessage
        });
        try
        {
            CheckAuthentication(scope, ct);
            await refresh(ct);
            CheckAuthentication(scope, ct);
            string nextNotice = Snapshot.Notice;
            // For example, if the refresh left a new notice X, the result is the accepted message,
            // the separator, then X; an empty or identical notice leaves the accepted message
            // alone.
            Set(Snapshot with
            {
                Notice = string.IsNullOrEmpty(nextNotice) ||
                    nextNotice == resultMessage
                    ? resultMessage
                    : resultMessage + "；" + nextNotice
            });
        }
        catch (BackendException exception) when
            (exception.Kind == BackendErrorKind.IdentityMismatch ||
             ExpiredAccessSession(exception))
        {
            // The accepted identity is no longer valid for this session.
            identityValid = false;
            // Rethrown so the caller handles the invalid session; the notice keeps the accepted
            // message.
            throw;
        }
        catch (Exception exception) when (exception is BackendException ||
            CredentialStorageFailure(exception))
        {
            // The mutation already succeeded remotely; only the follow-up
            // refresh failed, so report that in the notice.
            CheckAuthentication(scope, CancellationToken.None);
            // A backend or credential-storage failure keeps the accepted message and appends a
            // fixed refresh-failure text instead of rethrowing.
            Set(Snapshot with
            {
                Notice = resultMessage + "；" + L.T("登录已完成，但账户或规则刷新失败")
            });
        }
    }
}
