using System.Linq;
using System.Net;
using System.Net.Http;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

// Node source refreshes.
public sealed partial class ClientController
{
    /// <summary>
    /// True only while the world a refresh captured is still current: same intent, profile,
    /// account, session, authentication, core settings and rewrite state. Any mismatch means the
    /// result must be dropped as stale. With requireRunning it also demands the same connected
    /// runtime generation, configuration and revision, so a result is never applied to a core that
    /// was restarted or reconfigured meanwhile.
    /// </summary>
    private bool NodeSourceScopeMatches(NodeSourceScope scope, bool requireRunning) =>
        !stopping.IsCancellationRequested && !disposing
        && scope.Intent == Interlocked.Read(ref nodeSourceRefreshIntent)
        && scope.Profile.Id == Snapshot.ProfileId
        && profiles.Contains(scope.Profile)
        && scope.AccountScope == CurrentAccountScope
        && ReferenceEquals(scope.Backend, backend)
        && ReferenceEquals(scope.Session, accountSession)
        && scope.Authenticated == Snapshot.IsAuthenticated
        && scope.Guest == Snapshot.IsGuest
        && scope.Email == Snapshot.Email
        && scope.AccountIdentity == Snapshot.AutomationAccountIdentity
        && scope.Authentication == Volatile.Read(ref authenticationIntent)
        && SettingsChangePolicy.SameCoreInputs(scope.Settings, Snapshot.Settings)
        && scope.Rewrite == Snapshot.Rewrite
        && (scope.Names == null || scope.SelectionTicket == nodeSelectionSequence)
        && (!requireRunning
            || (!configurationApplyUnknown
                && ownsConnection
                && Snapshot.Phase == ConnectionPhase.Connected
                && scope.Generation == Interlocked.Read(ref connectionGeneration)
                && scope.Configuration == activeConfiguration
                && scope.RuntimeRevision == runtimeRevision));

    /// <summary>
    /// Starts a refresh only if the intent is still current, none is running and, for automatic
    /// runs, no manual refresh is waiting; otherwise returns a completed task so duplicate triggers
    /// are absorbed. Names non-null marks an automatic file-provider run.
    /// </summary>
    private Task BeginNodeSourceRefresh(
        StoredProfile profile,
        int sourceCount,
        long intent,
        CancellationToken ct,
        IReadOnlySet<ProviderSourceId>? names = null,
        DateTimeOffset? attemptedAt = null)
    {
        // Captured before taking the locks so the run compares against the state seen at request
        // time, not whatever a later change leaves behind.
        var scope = new NodeSourceScope(
            profile,
            CurrentAccountScope,
            backend!,
            accountSession,
            Snapshot.IsAuthenticated,
            Snapshot.IsGuest,
            Snapshot.Email,
            Snapshot.Settings,
            Snapshot.Rewrite,
            activeConfiguration,
            runtimeRevision,
            Interlocked.Read(ref connectionGeneration),
            intent,
            sourceCount,
            [.. Snapshot.Nodes.Where(n => n.IsSelected && n.Kind == Dordator.Client.UI.BoundText.Vbs)],
            nodeSelectionSequence,
            names,
            Snapshot.AutomationAccountIdentity,
            Volatile.Read(ref authenticationIntent));
        CancellationTokenSource cancellation;
        Task run;
        lock (disposalLock)
        {
            ObjectDisposedException.ThrowIf(disposing, this);
            lock (nodeSourceRefreshLock)
            {
                // Reads nodeSourceRefreshIntent without Interlocked because nodeSourceRefreshLock
                // orders it with writers here.
                if (intent == nodeSourceRefreshIntent &&
                    (nodeSourceRefreshRun is not { IsCompleted: false }) &&
                    (names == null || manualNodeSourceRefreshWaiters == 0))
                {
                    cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
                    nodeSourceRefreshCancellation = cancellation;
                    nodeSourceRefreshAutomatic = names != null;
                    Set(Snapshot with
                    {
                        IsRefreshingNodeSources = true,
                        NodeSourceRefresh = scope.RefreshesNodes ? null : Snapshot.NodeSourceRefresh
                    }, names != null);
                    if (names != null)
                    {
                        // Each named provider is rescheduled from the attempt time even if the run
                        // later fails, so a failing source is retried one interval later instead
                        // of in a tight loop.
                        foreach (var name in names)
                        {
                            if (providerIntervals.TryGetValue(name, out var item))
                            {
                                providerIntervals[name] = item with
                                {
                                    NextAttempt = (attemptedAt ?? DateTimeOffset.UtcNow) + item.Interval
                                };
                            }
                            // Dropping the due marker stops the same file provider being picked
                            // again while this run is in flight.
                            fileProviderDue.Remove(name);
                        }
                    }
                    run = nodeSourceRefreshRun = RunNodeSourceRefreshAsync(scope, scope.Names is null, cancellation);
                }
                else
                {
                    run = Task.CompletedTask;
                }
            }
        }
        return run;
    }

    private void PublishNodeSourceResult(
        NodeSourceScope scope,
        NodeSourceRefreshOutcome outcome,
        int? sourceIndex = null,
        string[]? updated = null)
    {
        string text;
        if (scope.RefreshesRules)
        {
            text = outcome switch
            {
                NodeSourceRefreshOutcome.Updated => L.NodeSourceRefreshSucceeded,
                NodeSourceRefreshOutcome.Unchanged => L.NodeSourceRefreshUnchanged,
                NodeSourceRefreshOutcome.RecoveryFailed => L.NodeSourceRefreshRecoveryFailed,
                _ => L.NodeSourceRefreshFailed
            };
        }
        else
        {
            text = L.GroupRefreshFinished;
        }
        // A recovery failure while still shown as connected gets the stronger core-switch message,
        // overriding the per-kind text.
        if (outcome == NodeSourceRefreshOutcome.RecoveryFailed &&
            Snapshot.Phase == ConnectionPhase.Connected)
        {
            text = L.T(L.CoreSwitchFailedRecoveryFailed);
        }
        var message = updated == null ? null : WithFieldWarnings(text, updated);
        Set(Snapshot with
        {
            NodeSourceRefresh = scope.RefreshesNodes
                ? new NodeSourceRefreshResult(
                    outcome,
                    scope.SourceCount,
                    scope.RefreshesRules ? sourceIndex : null)
                : Snapshot.NodeSourceRefresh,
            Notice = (updated?.Length > 0)
                ? message
                : scope.RefreshesRules || outcome == NodeSourceRefreshOutcome.RecoveryFailed
                        ? text
                        : null
        }, true);
        // Stale counts as a failure here too, so superseded refreshes still appear in the
        // operation failure record.
        if (outcome is NodeSourceRefreshOutcome.Failed or
            NodeSourceRefreshOutcome.Cancelled or
            NodeSourceRefreshOutcome.RecoveryFailed)
        {
            RecordOperationFailure(new InvalidOperationException(L.NodeSourceRefreshFailed));
        }
    }

    /// <summary>
    /// The built-in route is used only when no test or host fetcher is injected; otherwise null
    /// lets the preparation code use those.
    /// </summary>
    private ProviderRouteFetch? ProviderTransport =>
        providerBytesFetcher == null && providerFetcher == null
            ? new(DownloadProviderOnRouteAsync)
            : null;
}
