/*
 * Swaps the connection onto new geo resources and hot-reloads configuration in the running
 * service, restoring a known state when either fails. A geo commit prepares a candidate runtime
 * plan and a fallback plan, disconnects, reconnects with the candidate, and only then commits the
 * change to the geo store. If anything after the disconnect fails, it reconnects with the fallback
 * plan. A reload sends the candidate configuration with the expected runtime revision and adopts
 * it only if the service reports a new revision. Settings changes for the system proxy or TUN go
 * through configuration saving.
 */
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
///     ApplicationController running in the WPF process.
/// </summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task<GeoResourceSnapshot> CommitGeoResourceCoreAsync(
        GeoResourceChange change, Action checkScope, CancellationToken ct)
    {
        // Selected nodes and the selection ticket are captured before any await, so both reconnect
        // paths use the selection as it stood when the commit began.
        var baseConfiguration = activeConfiguration
            ?? throw new InvalidOperationException(L.T(LocalizationKeys.ConfigurationMissing));
        var profile = CurrentProfile;
        var selectedNodes = Snapshot.Nodes.Where(n => n.IsSelected).ToArray();
        var selectionTicket = Interlocked.Read(ref nodeSelectionSequence);
        GeoRuntimePlan? candidatePlan = null;
        var previousPlan = activeGeoPlan;
        var disconnected = false;
        var committed = false;
        try
        {
            try
            {
                // The candidate builds on the active plan's base configuration when a plan exists,
                // and otherwise on the active configuration.
                candidatePlan = await PrepareGeoRuntimeAsync(
                    activeGeoPlan?.BaseConfiguration ?? baseConfiguration, ct, change);
                // A fallback plan without the change is built only when no plan is active, so a
                // restore path always has a plan to reconnect with.
                previousPlan ??= await PrepareGeoRuntimeAsync(baseConfiguration, ct, null);
                checkScope();
                activeGeoPlan = null;
                try
                {
                    await DisconnectAsync(ct, false, false, false);
                    disconnected = true;
                }
                catch
                {
                    // A failed disconnect reinstates the old plan; nulling the local keeps the
                    // finally block from disposing the now-active plan.
                    activeGeoPlan = previousPlan;
                    previousPlan = null;
                    throw;
                }

                RestoreRunningSubscription(profile);
                checkScope();
                PublishGeoState(Snapshot with
                {
                    GeoResourceStatus = L.T(LocalizationKeys.GeoResourceConnectedWarning)
                });
                var plan = candidatePlan;
                // Ownership of the candidate passes to ConnectAsync; clearing the local stops the
                // finally block from disposing a plan that is in use.
                candidatePlan = null;
                await ConnectAsync(ct, baseConfiguration, selectedNodes, selectionTicket, [], plan, null, null, false);
                checkScope();
                // The store commit runs only after the reconnect succeeds, so a failed reconnect
                // leaves the stored geo resources unchanged.
                var snapshot = await GeoStore.CommitAsync(change, checkScope, ct);
                committed = true;
                return snapshot;
            }
            catch (Exception ex)
            {
                // Failures before the disconnect propagate as they are, since the old connection
                // was never torn down.
                if (committed || !disconnected)
                {
                    throw;
                }

                if (ownsConnection || cleanupPending || Snapshot.NeedsStopRetry)
                {
                    // This cleanup disconnect uses CancellationToken.None, so a cancelled commit
                    // cannot skip it before the restore.
                    await DisconnectAsync(CancellationToken.None, false, false, false);
                }

                RestoreRunningSubscription(profile);
                checkScope();
                var restorePlan = previousPlan;
                // The fallback plan is handed to ConnectAsync, so the finally block must not
                // dispose it.
                previousPlan = null;
                try
                {
                    await ConnectAsync(ct, baseConfiguration, selectedNodes, selectionTicket, [], restorePlan, null, null, false);
                }
                catch (Exception restoreError)
                {
                    // Both the commit error and the restore error are kept, because the connection
                    // is now in neither the old nor the new state.
                    throw new InvalidOperationException(
                        L.T(LocalizationKeys.GeoResourceRestoreFailed),
                        new AggregateException(ex, restoreError));
                }

                // The restore succeeded, but the caller is still told the commit failed.
                throw new InvalidOperationException(L.T(LocalizationKeys.GeoResourceCommitFailed), ex);
            }
        }
        finally
        {
            candidatePlan?.Dispose();
            // Dispose the fallback plan unless it became the active plan again. For example, an
            // unchanged active plan that a failed checkScope left in place is kept.
            if (!ReferenceEquals(previousPlan, activeGeoPlan))
            {
                previousPlan?.Dispose();
            }
        }
    }

    private async Task HandleApplySettingsAsync(ClientRequest request, CancellationToken ct)
    {
        var systemProxy = request.Action == ClientAction.SetSystemProxyEnabled;
        var current = Snapshot.Settings;
        var settings = systemProxy
            ? current with { SystemProxyEnabled = request.Flag }
            : current with { TunEnabled = request.Flag };
        var wasActive = systemProxy
            ? Snapshot.SystemProxyActive == true
            : ownsConnection && current.TunEnabled;
        // Turning TUN on under the adaptive service needs its preparation first; if that
        // preparation declines, the user is told and the setting is left unchanged.
        if (!systemProxy && request.Flag && service is AdaptiveConnectionService adaptive
            && !await EnsureTunServiceWithDispatchAsync(adaptive, ct))
        {
            return;
        }

        // The last argument is true only when this client owns the connection and the requested
        // flag differs from what is active. For example, TUN on while connected with TUN off gives
        // wasActive false, so true is passed.
        await SaveConfigurationAsync(
            request with { Settings = settings },
            request.Flag,
            ct,
            ownsConnection && wasActive != request.Flag);
    }

    private async Task<bool> ReloadConfigurationAsync(
        string expectedRevision, CancellationToken ct,
        (string, string)? geoUpdate = default, string? candidate = default)
    {
        RequireKnownConfiguration();
        if (string.IsNullOrEmpty(expectedRevision))
        {
            throw new InvalidOperationException(L.T(LocalizationKeys.RuntimeRevisionMissing));
        }

        var geoPlan = activeGeoPlan;
        ct.ThrowIfCancellationRequested();
        var request = new ServiceRequest(
            ServiceAction.ApplyConfiguration, candidate, null, null, null, null, null,
            expectedRevision, null, null, false, null, null, null, null, false);
        // The request is validated before sending, so an invalid request throws before the try
        // block and leaves the state flags untouched.
        ConfigurationTransfer.ValidateRequest(request);
        var stillRunning = false;
        ServiceReply reply;
        try
        {
            reply = await service.SendAsync(request, ct);
            if (!reply.Success)
            {
                // A rejection counts as still running only if the service reports Running with a
                // connection id. The error below then keeps the phase Connected instead of
                // Faulted.
                stillRunning = reply is not null
                    && reply.State == CoreState.Running
                    && reply.FailureCode == DiagnosticFailureCode.ConfigurationRejected
                    && reply.ConnectionId != null;
                throw new ConnectionFailureException(
                    reply.FailureCode, L.T(LocalizationKeys.ConfigurationReloadFailed), reply.NativeCode, null);
            }

            // A success without a new, non-empty revision is treated as an unknown outcome and
            // falls into the general handler below.
            if (reply.State != CoreState.Running
                || string.IsNullOrEmpty(reply.RuntimeRevision)
                || reply.RuntimeRevision == expectedRevision)
            {
                throw new InvalidOperationException(L.T(LocalizationKeys.RuntimeRevisionUnchanged));
            }
        }
        catch (ConnectionFailureException ex) when (ex.FailureCode == DiagnosticFailureCode.ReloadUnsupported)
        {
            // An unsupported reload returns false without touching any state.
            return false;
        }
        catch (Exception)
        {
            // Any other failure leaves the applied configuration uncertain, so cleanup is flagged
            // before the snapshot is updated.
            configurationApplyUnknown = true;
            cleanupPending = true;
            try
            {
                CancelConnectionRecovery(true, true);
            }
            catch (Exception)
            {
                try
                {
                    // Cancelling recovery failed, so the resume store is cleared directly; a
                    // failure to clear it is recorded as a message instead of thrown.
                    ResumeStore.Clear();
                    resumeClearFailure = null;
                }
                catch (Exception)
                {
                    resumeClearFailure = L.T(LocalizationKeys.ResumeClearFailed);
                }
            }

            Set(Snapshot with
            {
                Phase = stillRunning ? ConnectionPhase.Connected : ConnectionPhase.Faulted,
                NeedsStopRetry = !stillRunning,
                RecoveryWaiting = false,
                ConnectionDetail = stillRunning
                    ? Snapshot.ConnectionDetail
                    : L.T(LocalizationKeys.ConnectionStateUnknown),
                Notice = L.T(stillRunning
                    ? LocalizationKeys.ConfigurationReloadRejected
                    : LocalizationKeys.ConfigurationReloadUnknown)
            }, true);
            throw;
        }

        // The candidate and the new revision are adopted only after the service has confirmed a
        // changed revision.
        activeConfiguration = candidate;
        runtimeRevision = reply.RuntimeRevision;
        if (geoUpdate is { } update)
        {
            geoPlan.CommitProviderPayloadUpdate(update);
        }

        // The snapshot is republished only when the DNS listener issue has actually changed.
        if (Snapshot.DnsListenerIssue != reply.DnsListenerIssue)
        {
            Set(Snapshot with { DnsListenerIssue = reply.DnsListenerIssue }, true);
        }

        return true;
    }
}
