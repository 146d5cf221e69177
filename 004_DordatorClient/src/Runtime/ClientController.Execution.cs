/*
 * Runs client requests under two gates and starts the long-running work behind them. ExecuteAsync
 * sends profile, subscription and most other actions through the profileSelections gate. Latency
 * tests, node detection, node inventory loads and node source refreshes instead take the operation
 * gate just long enough to check state, record a session, publish the Snapshot through Set and
 * start a task. That task is awaited only after the gate is released. The methods share
 * latencyRun, latencyRequests, testing, testCancellation and offlineLatency. A scope is captured
 * before each wait and checked again after it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    public async Task ExecuteAsync(ClientRequest request, CancellationToken ct)
    {
        // A cancel reaches a running profile refresh at once: the refresh's own request holds the
        // profile-selection gate until the refresh ends.
        if (request.Action == ClientAction.CancelProfileRefresh)
        {
            CancelProfileRefresh(request.Id);
            return;
        }
        // Latency requests run below, outside the profile-selection gate, so a later manual request
        // can still displace a run in progress; every other action goes through the gate.
        if (request.Action is not (ClientAction.TestLatency
            or ClientAction.AutomaticTestLatency
            or ClientAction.TestQuickPanel))
        {
            // Identity and authentication intent are read before the wait, so CheckProfileIdentity
            // can compare them with the state found once the gate is held.
            var identity = Snapshot.AutomationAccountIdentity;
            var authentication = Volatile.Read(in authenticationIntent);
            using var lifetime = OperationLifetime(ct, true);
            await profileSelections.WaitAsync(lifetime.Token);
            try
            {
                CheckProfileIdentity(identity, authentication, lifetime.Token);
                switch (request.Action)
                {
                    case ClientAction.SelectProfile:
                        await RunProfileSelectionAsync(request, lifetime.Token);
                        break;
                    case ClientAction.RefreshSubscription:
                        await RefreshAccountNodesOnceAsync(request, lifetime.Token);
                        break;
                    default:
                        await ExecuteCoreAsync(request, lifetime.Token);
                        break;
                }
            }
            catch (Exception error)
            {
                // Refresh and diagnostics failures are rethrown without being recorded; failures
                // of any other gated action go to RecordOperationFailure first.
                if (request.Action
                    is not (ClientAction.Refresh
                        or ClientAction.RefreshSubscription
                        or ClientAction.ExportDiagnostics
                        or ClientAction.LoadDiagnostics
                        or ClientAction.ClearDiagnostics))
                    RecordOperationFailure(error);
                throw;
            }
            finally { profileSelections.Release(); }
            return;
        }
        if (request.Action == ClientAction.TestQuickPanel)
            request = request with { NodeTargetIds = request.NodeTargetIds?.ToArray() };
        var automatic = request.Action == ClientAction.AutomaticTestLatency;
        var manual = request.Action == ClientAction.TestLatency;
        // Each manual latency request takes a new intent number; only non-manual requests use
        // zero, and they never compare it.
        var intent = manual ? Interlocked.Increment(ref manualLatencyIntent) : 0;
        // An automatic test with no profile selected does nothing.
        if (automatic && Snapshot.ProfileId.Length == 0)
            return;
        // Without an owned connection and with no inventory targets, an automatic request can at
        // most load the pending inventory; it never tests latency in that case.
        if (automatic && !ownsConnection && Snapshot.NodeInventoryTargets.Count == 0)
        {
            if (Snapshot.HasUnloadedNodeInventory && Snapshot.CanLoadNodeInventory)
                await ExecuteNodeInventoryAsync(request, ct);
            return;
        }
        // Captured before any wait, so that CheckLatencyScope inside the gate sees the state as
        // the request found it.
        var scope = CaptureLatencyScope(request);
        Task? run = null;
        // A manual request that finds a run active cancels it and leaves the gate. It waits for
        // that run and its requests, then tries again. The loop ends once a pass starts a run or
        // returns.
        while (true)
        {
            Task? pending = null;
            ConcurrentBag<Task<ServiceReply>>? startedRequests = null;
            await operation.WaitAsync(ct);
            try
            {
                // A newer manual request took a higher intent while this one waited, so this one
                // gives way as cancelled.
                if (manual && intent != Interlocked.Read(ref manualLatencyIntent))
                    throw new OperationCanceledException(ct);
                CheckLatencyScope(scope, request, ct);
                var active = latencyRun;
                // && binds tighter than ||, so the gate is busy when the last run is unfinished or
                // when any request from it is still pending.
                if (active is not null && !active.IsCompleted
                    || latencyRequests.Any(static task => !task.IsCompleted))
                {
                    // Automatic requests never displace a run, and neither does a manual one
                    // against an inventory-only offline session.
                    if (!manual || offlineLatency?.InventoryOnly == true)
                        return;
                    startedRequests = latencyRequests;
                    testCancellation?.Cancel();
                    pending = latencyRun ?? Task.CompletedTask;
                }
                else if (testing) return;
                else
                {
                    // Automatic requests drop silently when latency can't start; manual ones
                    // report that a connection is needed.
                    if (!CanStartLatency(Snapshot))
                    {
                        if (automatic) return;
                        throw new InvalidOperationException(Tr("ExecuteRequiresConnection"));
                    }
                    if (request.Action == ClientAction.TestQuickPanel)
                        QuickPanelTargets(request);
                    var profile = CurrentProfile;
                    var current = LatencyFor(profile);
                    // Automatic runs start only when due for this profile and fingerprint, and
                    // manual runs are recorded as well.
                    if (automatic && !automaticLatency.IsDue(profile.Id, current.Fingerprint))
                        return;
                    automaticLatency.Record(profile.Id, current.Fingerprint);
                    // Linked to the caller and to stopping, so either one ends the run; a later
                    // manual request cancels it through this field.
                    testCancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
                    // Starts a fresh bag, so a later displacing request waits only on requests
                    // from this run.
                    latencyRequests = [];
                    testing = true;
                    if (!ownsConnection)
                    {
                        // Offline runs get a new session id: a GUID in the "N" format, 32 hex
                        // digits without hyphens.
                        var session = new OfflineLatencySession(Guid.NewGuid().ToString("N"), scope);
                        offlineLatency = session;
                        Set(Snapshot);
                        latencyRun = RunOfflineLatencyAsync(session, request, testCancellation);
                        run = latencyRun;
                    }
                    else
                    {
                        var inventoryTargets = request.Action == ClientAction.TestQuickPanel
                            ? QuickPanelTargets(request)
                            : PhysicalLatencyTargets(request.Group);
                        // The URL group falls back to the request's group when none is given.
                        var testUrl = current.TestUrl(request.LatencyUrlGroup ?? request.Group);
                        testingUrl = testUrl;
                        // The target ids are added to testingNodes and the Snapshot is published
                        // before the run starts.
                        testingNodes.UnionWith(inventoryTargets.Select(static target => target.Id));
                        Set(Snapshot);
                        WakeProviderMonitor();
                        latencyRun = RefreshNodeLatencyAsync(
                            current,
                            testUrl,
                            profile.Id,
                            Interlocked.Read(ref connectionGeneration),
                            testCancellation,
                            request.Action == ClientAction.TestQuickPanel,
                            inventoryTargets);
                        run = latencyRun;
                    }
                }
            }
            finally
            {
                operation.Release();
            }
            // No pending run means this pass either started one or returned, so there is nothing
            // to retry.
            if (pending is null)
                break;
            await pending;
            if (startedRequests is not null)
            {
                try
                {
                    // Failures of the displaced run's requests are swallowed once all of them have
                    // finished, unless the caller cancelled; a caller cancel still propagates.
                    await Task.WhenAll(startedRequests.ToArray()).WaitAsync(ct);
                }
                catch (Exception) when (!ct.IsCancellationRequested && startedRequests.All(static t => t.IsCompleted))
                {
                }
            }
        }
        // Awaited outside the gate, so other requests can take the operation gate while the run
        // goes on.
        if (run is not null)
            await AwaitLatencyRunAsync(run);
    }

    public async Task ExecuteNodeDetectionAsync(ClientRequest request, CancellationToken ct)
    {
        var options = request.NodeDetectionOptions
            ?? throw new InvalidOperationException(Tr("NodeDetectionOptionsRequired"));
        var normalizedOptions = ValidateNodeDetectionOptions(options);
        // A script, a run id and a non-empty Guid are all required before the gate is taken.
        if (string.IsNullOrWhiteSpace(normalizedOptions.Script)
            || request.NodeDetectionRunId is not { } detectionRunId
            || detectionRunId == Guid.Empty)
            throw new InvalidOperationException(Tr("NodeDetectionIdentityRequired"));
        Task run;
        await operation.WaitAsync(ct);
        try
        {
            CheckNodeDetectionRequest(request, true);
            if (!Snapshot.CanStartNodeDetection)
                throw new InvalidOperationException(Tr("NodeDetectionUnavailable"));
            var scope = new NodeDetectionScope(
                CurrentProfile,
                Snapshot.Settings,
                Snapshot.AutomationAccountIdentity,
                Volatile.Read(ref authenticationIntent),
                Snapshot.NodeInventoryRevision,
                Interlocked.Read(ref connectionGeneration),
                Interlocked.Read(ref nodeDetectionIntent),
                Snapshot.Phase,
                Snapshot.GeoResources?.Revision ?? string.Empty);
            // Single throws if the requested node is absent or matches more than once, so
            // detection only runs against exactly one inventory entry, the one the request names.
            var target = Snapshot.NodeInventoryTargets.Single(
                candidate => candidate.Id == request.ExpectedNodeTargetId);
            // If the core factory throws, this linked source is disposed below, because no session
            // has taken ownership of it.
            var token = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
            INodeDetectionCore core;
            try
            {
                core = nodeDetectionCoreFactory.Create(detectionRunId);
            }
            catch
            {
                token.Dispose();
                throw;
            }
            var session = new NodeDetectionSession(
                detectionRunId, scope, target, normalizedOptions, token, core,
                ownsConnection && Snapshot.Phase == ConnectionPhase.Connected ? activeConfiguration : null);
            nodeDetectionSession = session;
            // Clears the markers of the last finished detection as the new session becomes
            // current.
            completedNodeDetectionScope = null;
            completedNodeDetectionTarget = null;
            Set(Snapshot with
            {
                NodeDetection = new NodeDetectionState
                {
                    RunId = detectionRunId,
                    IsRunning = true,
                    Stage = Tr("NodeDetectionStarting"),
                    TargetId = target.Id,
                    NodeName = target.Name,
                    Provider = target.Provider
                }
            });
            // The task is stored on the session and awaited only after the operation gate is
            // released.
            run = session.Run = RunNodeDetectionAsync(session);
        }
        finally { operation.Release(); }
        await run;
    }

    public async Task ExecuteNodeInventoryAsync(ClientRequest request, CancellationToken ct)
    {
        var scope = CaptureLatencyScope(request);
        Task? run = null;
        await operation.WaitAsync(ct);
        try
        {
            CheckLatencyScope(scope, request, ct);
            // A request that names a profile must name the one captured in scope.
            if (request.Id is not null && request.Id != scope.Profile.Id)
                throw new InvalidOperationException(Tr("InventoryProfileMismatch"));
            var task = latencyRun;
            // An unfinished latency run or a set testing flag makes this load a no-op, not an
            // error.
            if (task is not null && !task.IsCompleted || testing)
                return;
            if (!Snapshot.CanLoadNodeInventory)
                throw new InvalidOperationException(Tr("InventoryUnavailable"));
            var sourceRefresh = request.Action == ClientAction.RefreshNodeProviders;
            if (sourceRefresh && !Snapshot.HasHttpNodeSources)
                throw new InvalidOperationException(Tr("NoHttpNodeSources"));
            // Earlier inventory failure state is cleared before a new attempt.
            inventoryFailureScope = null;
            inventoryLoadError = null;

            if (ownsConnection)
            {
                // With an owned connection, the inventory comes from RefreshCoreAsync under the
                // gate. The scope is then checked again with no request before publishing.
                await RefreshCoreAsync(ct);
                CheckLatencyScope(scope, null, ct);
                Set(Snapshot);
                return;
            }

            // If the loaded metadata is the same instance as the cache entry for this profile and
            // identity, the Snapshot is republished without loading. A source refresh always
            // reloads.
            if (!sourceRefresh && inventoryMetadata is not null
                && ReferenceEquals(inventoryMetadata,
                    nodeInventoryCache.GetValueOrDefault(InventoryCacheKey(scope.Profile, scope.Identity))))
            {
                Set(Snapshot);
                return;
            }
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, stopping.Token);
            // The source count is computed only for a source refresh; plain inventory loads record
            // zero.
            var sourceCount = sourceRefresh
                ? ProfilePreparation.NodeRefreshTargets(scope.Profile, scope.Settings).Count
                : 0;
            var session = new OfflineLatencySession(Guid.NewGuid().ToString("N"), scope)
            {
                InventoryOnly = true,
                RefreshSources = sourceRefresh,
                SourceCount = sourceCount
            };
            testCancellation = cancellation;
            testing = true;
            offlineLatency = session;
            Set(Snapshot with
            {
                IsRefreshingNodeSources = sourceRefresh,
                NodeSourceRefresh = sourceRefresh ? null : Snapshot.NodeSourceRefresh
            });
            latencyRun = RunOfflineLatencyAsync(session, request, cancellation);
            run = latencyRun;
        }
        finally { operation.Release(); }
        if (run is not null)
            await AwaitLatencyRunAsync(run);
    }

    public async Task ExecuteNodeSourceRefreshAsync(ClientRequest request, CancellationToken ct)
    {
        // Without an owned connection, a source refresh runs as an offline inventory load.
        if (!ownsConnection)
        {
            await ExecuteNodeInventoryAsync(request, ct);
            return;
        }
        var scope = CaptureLatencyScope(request);

        Task? previous;
        CancellationTokenSource? previousCancellation;
        long intent;
        lock (nodeSourceRefreshLock)
        {
            // An unfinished manual refresh wins, and this request returns before counting itself
            // as a waiter; an unfinished automatic one is displaced.
            if (nodeSourceRefreshRun is { IsCompleted: false } && !nodeSourceRefreshAutomatic)
                return;
            // Incremented under the lock and decremented in the outer finally, so every path after
            // this point balances the count.
            manualNodeSourceRefreshWaiters++;
            previous = null;
            previousCancellation = null;
            if (nodeSourceRefreshRun is { IsCompleted: false })
            {
                previous = nodeSourceRefreshRun;
                previousCancellation = nodeSourceRefreshCancellation;
                // Bumping the intent marks the displaced run as stale. This request keeps the new
                // value, so a later displacing request can make this one stale too.
                nodeSourceRefreshIntent++;
            }
            intent = nodeSourceRefreshIntent;
        }
        try
        {
            try
            {
                // The previous source may already be disposed once its run has ended, so that
                // exception is ignored.
                previousCancellation?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            if (previous is not null)
                await previous.WaitAsync(ct);
            Task run;
            await operation.WaitAsync(ct);
            try
            {
                CheckLatencyScope(scope, request, ct);
                ct.ThrowIfCancellationRequested();
                var owner = nodeSourceRefreshRun;
                // Another run started in between, or a newer request changed the intent, so this
                // one leaves without starting.
                if ((owner is not null && !owner.IsCompleted) ||
                    intent != Interlocked.Read(ref nodeSourceRefreshIntent))
                    return;
                var profile = CurrentProfile;
                // A source refresh needs a connected, owned session with a configuration, and the
                // request must name the current profile.
                if (!ownsConnection || Snapshot.Phase != ConnectionPhase.Connected
                    || activeConfiguration is null || request.Id != profile.Id)
                    throw new InvalidOperationException(Tr("NodeSourceRefreshConnection"));
                if (!ProfilePreparation.HasHttpNodeSources(profile, Snapshot.Settings))
                    throw new InvalidOperationException(Tr("NoHttpNodeSources"));
                run = BeginNodeSourceRefresh(
                    profile,
                    ProfilePreparation.NodeRefreshTargets(profile, Snapshot.Settings).Count,
                    intent,
                    ct);
            }
            finally
            {
                operation.Release();
            }
            await run;
        }
        finally
        {
            lock (nodeSourceRefreshLock)
                manualNodeSourceRefreshWaiters--;
        }
    }
}
