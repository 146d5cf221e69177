/*
 * Starts and runs latency tests for the current profile's nodes, and reads or writes the stored
 * data used for sign-in. StartLatencyAsync picks the targets, either from the request's explicit
 * node ids or from the physical targets, preparing the runtime configuration first when the live
 * connection cannot be reused. It then marks those targets in testingNodes, replaces the test
 * cancellation source and queues RefreshNodeLatencyAsync's task without awaiting it.
 * RunQuickLatencyAsync writes readings into a profile's LatencyState only while the profile, state
 * object and connection generation it was given are still current, and it clears the testing marks
 * when it ends. The two sign-in methods each hold their own lock, authenticationLock or cacheLock,
 * around the store they touch.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Dordator.Client.Backend;
using Dordator.Client.Storage;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// The candidates are latencySourceNames or, when that is empty, the snapshot's node names
    /// without duplicates. With no group every candidate is returned. Otherwise only candidates
    /// found among the ids collected by walking the group's inventory tree are kept, in the
    /// candidates' order.
    /// </summary>
    private IReadOnlyList<string> LatencyTargets(string? group)
    {
        IEnumerable<string> allowedNodes = Snapshot.Nodes.Select(n => n.Name);
        string[] all = latencySourceNames.Length != 0
            ? latencySourceNames
            : [.. allowedNodes.Distinct(StringComparer.Ordinal)];
        if (group is null) return all;
        HashSet<string> allowed = new(StringComparer.Ordinal);
        HashSet<string> visited = new(StringComparer.Ordinal);
        void Walk(string name)
        {
            // visited ends the walk at any name already seen, so an inventory whose groups contain
            // each other stops instead of recursing without end.
            if (!visited.Add(name)) return;
            // A node's target id is made relative to the group: with group "G", the id "G>a" is
            // added as "a", while "H>a" is added unchanged.
            if (Snapshot.Nodes.FirstOrDefault(n => n.Name == name)?.TargetId is { } id)
                allowed.Add(id.StartsWith(group + ">", StringComparison.Ordinal)
                    ? id[(group.Length + 1)..] : id);
            if (latencyInventory?[name] is JsonObject child)
            {
                // A child with no "all" array adds nothing beyond its own id.
                if (child["all"] is not JsonArray array) return;
                foreach (JsonNode? node in array)
                {
                    // An entry that is not a string makes GetValue throw and is skipped, so one
                    // bad entry does not end the walk of its siblings.
                    try
                    {
                        Walk(node?.GetValue<string>() ?? "");
                    }
                    catch (Exception error) when (error is
                        InvalidOperationException or FormatException or OverflowException)
                    {
                        continue;
                    }
                }
            }
        }
        Walk(group);
        return [.. all.Where(allowed.Contains)];
    }

    private async Task StartLatencyAsync(
        ClientRequest request,
        CancellationToken ct)
    {
        // Both refusals come before any state changes, so a rejected request leaves the running
        // test and its cancellation source untouched.
        if (Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting)
            throw new InvalidOperationException("请等待当前线路切换完成。");
        if (latencyRequests.Any(static task => !task.IsCompleted))
            throw new InvalidOperationException("网络访问正忙，请稍后修改设置。");
        StoredProfile profile = CurrentProfile;
        string profileId = profile.Id;
        LatencyState state = LatencyFor(profile);
        // profileId, state and generation are captured here and compared again later. A reconnect
        // or a profile switch in between makes the work stale.
        long generation = Interlocked.Read(ref connectionGeneration);
        IReadOnlyList<NodeInventoryTarget> targets =
            request.NodeTargetIds is not null
                ? QuickPanelTargets(request)
                : await ((Func<CancellationToken, Task<IReadOnlyList<NodeInventoryTarget>>>)(async token =>
        {
            // When this client owns the connection and nothing has changed since the capture, the
            // running configuration already fits, so the targets are read without preparing the
            // runtime again.
            if (ownsConnection && Snapshot.ProfileId == profileId &&
                generation == Interlocked.Read(ref connectionGeneration) &&
                latencyStates.TryGetValue(profileId, out LatencyState? current) &&
                ReferenceEquals(current, state))
            {
                return PhysicalLatencyTargets(request.Group);
            }

            string configuration = await PrepareRuntimeAsync(profile, Snapshot.Settings, token);
            // The same conditions are checked again after the await, because a switch can happen
            // while the runtime is prepared. A stale result ends as a cancellation and does not
            // overwrite the newer connection's sources.
            if (!ownsConnection || Snapshot.ProfileId != profileId ||
                generation != Interlocked.Read(ref connectionGeneration) ||
                !latencyStates.TryGetValue(profileId, out LatencyState? latest) ||
                !ReferenceEquals(latest, state))
            {
                throw new OperationCanceledException();
            }
            SetLatencySources(configuration);
            return PhysicalLatencyTargets(request.Group);
        }))(ct);
        cancellationLatencyGeneration = generation;
        // currentTests starts empty when every earlier test has finished; otherwise it keeps only
        // the unfinished ones.
        currentTests = testTasks.All(task => task.IsCompleted)
            ? new Queue<Task>()
            : new Queue<Task>(currentTests.Where(task => !task.IsCompleted));
        testingNodes.Clear();
        foreach (NodeInventoryTarget item in targets) testingNodes.Add(item.Id);
        // Cancelling the old source stops any earlier run before the new one starts. The refresh
        // that follows lets the targets just put in testingNodes show as being tested.
        testCancellation?.Cancel();
        testCancellation?.Dispose();
        testCancellation = new CancellationTokenSource();
        RefreshSnapshot();
        CancellationTokenSource cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(stopping.Token,
                testCancellation.Token);
        Task? task = null;
        // The test URL is chosen only while the captured generation and profile are still current;
        // otherwise null is passed.
        task = RefreshNodeLatencyAsync(state,
            generation == Interlocked.Read(ref connectionGeneration) &&
                profile.Id == Snapshot.ProfileId ? state.TestUrl(request.LatencyUrlGroup ?? request.Group) : null,
            profileId, generation, cancellation, request.NodeTargetIds is not null, targets);
        testTasks = new Queue<Task>(testTasks.Where(t => !t.IsCompleted));
        testTasks.Enqueue(task);
        // The linked source is disposed by a continuation once the task ends, whatever its
        // outcome, because the run still uses its token.
        testTasks.Enqueue(task.ContinueWith(
            _ => cancellation.Dispose(),
            TaskScheduler.Default));
        currentTests.Enqueue(task);
        // The task is not awaited, so StartLatencyAsync returns once the test is queued; a fault
        // is recorded by this continuation instead.
        _ = task.ContinueWith(
            t => _ = RecordOperationFailure(t.Exception!.GetBaseException()),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }


    /// <summary>
    /// Measures the targets one at a time with the same URL and session. Each reading is keyed by
    /// target id and URL and is written only while the run is current, so an older run's results
    /// never land in a newer state.
    /// </summary>
    private async Task RunQuickLatencyAsync(string profileId,
        LatencyState state, long generation,
        IReadOnlyList<NodeInventoryTarget> targets, OfflineLatencySession session,
        string? testUrl, CancellationToken ct)
    {
        try
        {
            string url = testUrl ?? state.TestUrl(null);
            foreach (NodeInventoryTarget target in targets)
            {
                int result = await MeasureTargetAsync(target, state.Policy, url, session.Id, ct);
                if (IsCurrentLatency(profileId, state, generation, ct))
                    state.Readings[(target.Id, url)] = (result, DateTimeOffset.UtcNow, false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException error)
        {
            // A failure of a current run drops the profile's entry from latencyStates and records
            // the error; a failure of a stale run is ignored.
            if (IsCurrentLatency(profileId, state, generation, ct))
            {
                latencyStates.Remove(profileId);
                RecordOperationFailure(error);
            }
        }
        catch (Exception error)
        {
            if (!IsCurrentLatency(profileId, state, generation, ct)) return;
            latencyStates.Remove(profileId);
            RecordOperationFailure(error);
        }
        finally
        {
            // The testing marks are removed in every outcome, cancellation included, so no node
            // stays shown as under test.
            foreach (NodeInventoryTarget target in targets)
                testingNodes.Remove(target.Id);
            if (IsCurrentLatency(profileId, state, generation,
                    CancellationToken.None) && !stopping.IsCancellationRequested)
            {
                RefreshSnapshot();
                // Currency is checked again after RefreshSnapshot before the fingerprint is
                // recorded. A missing fingerprint is recorded as an empty string.
                if (IsCurrentLatency(
                        profileId, state, generation, CancellationToken.None))
                    automaticLatency.Record(profileId, state.Fingerprint ?? "");
            }
        }
    }

    /// <summary>
    /// The proof is saved under the authentication lock; an I/O failure is recorded and leaves
    /// the previous proof, any other failure is raised as an access-protection failure.
    /// </summary>
    private async Task WriteManagedAccessProofAsync(ManagedAccessProof proof,
        AuthenticationScope scope, CancellationToken ct)
    {
        // The lock is taken outside the try, so a wait cancelled through ct throws without
        // reaching the finally that releases it.
        await authenticationLock.WaitAsync(ct);
        try
        {
            // The proof goes to the managed-access store, which protects it and replaces the
            // previous one in one move, after checking that the authentication is still the one
            // captured.
            await new ManagedAccessStore(directory).SaveAsync(proof, () => CheckAuthentication(scope, ct), ct);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or
            TimeoutException or TaskCanceledException &&
            ct.IsCancellationRequested)
        {
            // A failed save leaves the previous proof in place (the store removes its temporary
            // file), so nothing half-written is left to cancel.
            RecordOperationFailure(error);
        }
        catch (Exception error)
        {
            throw new AccessProtectionException("登录状态验证器保存失败", error);
        }
        finally { authenticationLock.Release(); }
    }

    /// <summary>
    /// The remembered session is read under cacheLock and dropped in finally, so it never outlives
    /// the call; the destinations it is used with are the resolved site's gateways.
    /// </summary>
    private async Task<IReadOnlyList<Uri>> RememberedDestinationsAsync(SiteResolution resolution,
        ClientIdentity identity, CancellationToken ct)
    {
        // Only the session's TrustedGateways is read, and only after cacheLock is released, so the
        // gateway filtering runs without holding the lock.
        PanelSession? retainedSecret = null;
        try
        {
            await cacheLock.WaitAsync(ct);
            try
            {
                if (backendCredentials is not null && backendScope is not null)
                {
                    PanelSession? stored = await backendCredentials.LoadSessionAsync(backendScope, ct);
                    if (stored is not null)
                    {
                        retainedSecret = stored;
                    }
                }
            }
            finally { cacheLock.Release(); }
            // A remembered session that names the gateways it was trusted on keeps to those of
            // the resolved site; any other goes to all of them.
            return retainedSecret?.TrustedGateways is { } trusted
                ? [.. resolution.Gateways.Where(gateway => trusted.Contains(gateway.AbsoluteUri, StringComparer.OrdinalIgnoreCase))]
                : resolution.Gateways;
        }
        finally { retainedSecret = null; }
    }

}
