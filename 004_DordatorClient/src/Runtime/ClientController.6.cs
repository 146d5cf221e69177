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
    /// With no group every target is returned. With a group, the result keeps source order but only
    /// names reachable from that group through offline target ids or nested "all" lists.
    /// </summary>
    private IReadOnlyList<string> LatencyTargets(string? group)
    {
        IEnumerable<string> allowedNodes = Snapshot.Nodes.Select(n => n.Name).Where(
            name => latencyDefaultInventory?.DefaultConnectionAllowedForLatency(
                name,
                Snapshot.SelectedNodes) != false);
        // Falls back to snapshot node names when the prepared configuration produced no proxy
        // names.
        string[] all = latencySourceNames.Length != 0
            ? latencySourceNames
            : [.. allowedNodes.Distinct(StringComparer.Ordinal)];
        if (group is null) return all;
        HashSet<string> allowed = new(StringComparer.Ordinal);
        HashSet<string> visited = new(StringComparer.Ordinal);
        void Walk(string name)
        {
            // The visited set stops cycles between groups that list each other.
            if (!visited.Add(name)) return;
            // Inline ids prefixed with "group>" have the prefix removed. For example, with group
            // "HK", "HK>node1" becomes "node1".
            Snapshot.Nodes.FirstOrDefault(n => n.Name == name)
                ?.OfflineTargetIds.ForEach(id => allowed.Add(id.Kind == OfflineTargetReferenceKind.Inline &&
                    id.Value.StartsWith(group + ">", StringComparison.Ordinal)
                    ? id.Value[(group.Length + 1)..] : id.Value));
            if (latencyInventory?[name] is JsonObject child)
            {
                if (child["all"] is not JsonArray array) return;
                foreach (JsonNode? node in array)
                {
                    // Entries in an "all" list that are not strings are skipped rather than ending
                    // the walk.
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
        // Latency tests are refused while a connection switch is in progress or other network work
        // is counting, since a probe would race the switch.
        if (isConnecting || (isConnected && transitionActive))
            throw new InvalidOperationException("请等待当前线路切换完成。");
        if (latencyOperationCount != 0)
            throw new InvalidOperationException("网络访问正忙，请稍后修改设置。");
        StoredProfile profile = CurrentProfile;
        string profileId = profile.Id;
        LatencyState state = LatencyFor(profile);
        long generation = Interlocked.Read(ref connectionGeneration);
        // Quick-panel requests use the ids they were given. Other requests re-fetch the
        // subscription unless this client already owns a connection for the same profile,
        // generation and state.
        IReadOnlyList<NodeInventoryTarget> targets =
            request.NodeTargetIds is not null
                ? QuickPanelTargets(request)
                : await latencyCoordinator.ApplyAsync(ct, async token =>
        {
            if (ownsConnection && Snapshot.ProfileId == profileId &&
                generation == Interlocked.Read(ref connectionGeneration) &&
                latencyStates.TryGetValue(profileId, out LatencyState? current) &&
                ReferenceEquals(current, state))
            {
                return await ResolveLatencyTargetsAsync(request,
                    profileId, state, generation, token);
            }

            byte[] document = AuthenticatedSubscriptionFetch.EncodeRequest(
                new AuthenticatedSubscriptionFetchRequest(
                    profile.Url, "auto", false, default, NoHistory: true));
            HttpResponseMessage response = await latencySubscriptionFetcher
                .FetchAsync(document, ct);
            SubscriptionFetchOutcome outcome = await subscriptionStore
                .SaveFromResponseAsync(response, requestAppHeader,
                    SubscriptionUrl.Redacted(profile.Url),
                    SubscriptionTrustReference.FromUrl(profile.Url), ct);
            using StoredProfile locked = outcome.LockLatestAccepted();
            // The profile, generation or state may change during the fetch. In that case the
            // fetched document is discarded as cancelled rather than applied to the wrong session.
            if (!ownsConnection || Snapshot.ProfileId != profileId ||
                generation != Interlocked.Read(ref connectionGeneration) ||
                !latencyStates.TryGetValue(profileId, out LatencyState? latest) ||
                !ReferenceEquals(latest, state))
            {
                throw new OperationCanceledException();
            }
            SetLatencySources(File.ReadAllText(locked.CandidatePath));
            return await ResolveLatencyTargetsAsync(request, profileId, state,
                generation, token);
        });
        // Only from this point does the new batch own the testing set and cancellation source; the
        // previous batch's token is cancelled before a new one is created.
        cancellationLatencyGeneration = generation;
        currentTests = testTasks.All(task => task.IsCompleted)
            ? new Queue<Task>()
            : new Queue<Task>(currentTests.Where(task => !task.IsCompleted));
        testingNodes.Clear();
        foreach (NodeInventoryTarget item in targets) testingNodes.Add(item.Id);
        testCancellation?.Cancel();
        testCancellation?.Dispose();
        testCancellation = new CancellationTokenSource();
        RefreshSnapshot();
        CancellationTokenSource cancellation =
            CancellationTokenSource.CreateLinkedTokenSource(stopping.Token,
                testCancellation.Token);
        Task? task = null;
        // The API test URL is passed only when the hard connection generation still matches and
        // this profile is the selected one.
        task = RunLatencyBatchAsync(profileId, state, generation, targets,
            cancellation, request.NodeTargetIds is not null,
            generation == Interlocked.Read(ref hardConnectionGeneration) &&
                profile.Id == selectedProfileId ? ApiTestUrl() : null);
        testTasks = new Queue<Task>(testTasks.Where(t => !t.IsCompleted));
        testTasks.Enqueue(task);
        // The linked cancellation source is disposed only after the batch ends, because the batch
        // keeps using its token.
        testTasks.Enqueue(task.ContinueWith(
            _ => cancellation.Dispose(),
            TaskScheduler.Default));
        currentTests.Enqueue(task);
        _ = task.ContinueWith(
            t => _ = CompleteRemovedObserversAsync(null!, t, ReferenceEquals, removeFailed: false),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }


    private async Task RunQuickLatencyAsync(string profileId,
        LatencyState state, long generation,
        IReadOnlyList<NodeInventoryTarget> targets, OfflineLatencySession session,
        string? testUrl, CancellationToken ct)
    {
        try
        {
            LatencyProbeResult result = await latencyProbe.ProbeAsync(new(
                ApiBackendSelection(), BackendProfileSelection(),
                session.PreparedConfigurationPath, null, testUrl,
                processMode),
                ct);
            ApplyProbedLatencyAdapter(
                profileId,
                state,
                generation,
                result,
                targets,
                ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (LatencyProbeException error)
        {
            // A probe failure drops the state only when it is still current, so the next request
            // rebuilds it; stale failures are ignored.
            if (IsCurrentLatency(profileId, state, generation, ct))
            {
                latencyStates.Remove(profileId);
                Publish(ClientLogText.Category.Proxy,
                    ClientLogText.Level.Warning,
                    $"进程内延迟探测失败：{ErrorText.Brief(error.Safe)}");
            }
        }
        catch (Exception error)
        {
            if (!IsCurrentLatency(profileId, state, generation, ct)) return;
            latencyStates.Remove(profileId);
            Publish(ClientLogText.Category.Proxy, ClientLogText.Level.Warning,
                $"延迟探测失败：{ErrorText.Brief(error.Message)}");
        }
        finally
        {
            // The testing markers are always removed, including on cancellation, so nodes never
            // stay shown as testing.
            foreach (NodeInventoryTarget target in targets)
                testingNodes.Remove(target.Id);
            if (IsCurrentLatency(profileId, state, generation,
                    CancellationToken.None) && latencyTeardownToken is null)
            {
                RefreshSnapshot();
                // Currency is checked again after the refresh, since RefreshSnapshot may have
                // replaced the latency state.
                if (IsCurrentLatency(
                        profileId, state, generation, CancellationToken.None))
                    ScheduleAutomaticLatency(profileId, state, generation);
            }
        }
    }

    /// <summary>
    /// The handoff runs as begin, send, commit under one operation id. A failure after begin tries
    /// to cancel that operation: an unfinished cancel is recorded for completion later, and a
    /// failed cancel is retried in the background.
    /// </summary>
    private async Task WriteManagedAccessProofAsync(ManagedAccessProof proof,
        AuthenticationScope scope, CancellationToken ct)
    {
        await authenticationLock.WaitAsync(ct);
        byte[]? attempt = null;
        Guid? operation = null;
        try
        {
            ManagedAccessProofManifest manifest = ManagedAccessStore.Save(
                proof, backendDataDirectory!);
            attempt = ManagedAccessStore.EncodeHandoff(manifest);
            operation = Guid.NewGuid();
            helpers.AssertTask(token =>
                    daemonClient!.BeginAccessProofHandoffAsync(scope, operation.Value, attempt,
                        new ServiceConnectionScope(requestAppHeader), token),
                new ServiceHandoffDisposition(), ct);
            helpers.AssertTask(token =>
                    daemonClient!.SendAccessProofAsync(scope, operation.Value, attempt,
                        new ServiceConnectionScope(requestAppHeader), token),
                new ServiceHandoffDisposition(), ct);
            helpers.AssertTask(token =>
                    daemonClient!.CommitAccessProofHandoffAsync(
                        scope, operation.Value,
                        new ServiceConnectionScope(requestAppHeader),
                        new ServiceHandoffDisposition(), token), true, ct);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception or
            TimeoutException or TaskCanceledException &&
            ct.IsCancellationRequested)
        {
            if (attempt is not null && operation is not null)
            {
                try
                {
                    await CancelAccessProofHandoffAsync(scope, operation.Value, attempt);
                }
                catch (OperationCanceledException)
                {
                    RecordControlComplete(
                        new ClientController.CompleteProofHandoffCancellation(
                            scope, operation, attempt));
                }
                catch (Exception cancellationError) when (error is IOException or UnauthorizedAccessException or
                    System.ComponentModel.Win32Exception or
                    TimeoutException or TaskCanceledException or
                    DaemonConnectionException)
                {
                    BackgroundFault.Record("access proof cancel after failed handoff",
                        cancellationError, ClientLogText.Level.Warning);
                    ForgetTask(helpers.ObserveTask(
                        token => CancelAccessProofHandoffAsync(scope, operation.Value,
                            attempt), CancellationToken.None));
                }
            }
            BackgroundFault.Record("access proof handoff", error, ClientLogText.Level.Warning);
        }
        catch (Exception error)
        {
            throw new AccessProtectionException("登录状态验证器保存失败", error);
        }
        finally
        {
            try
            {
                // The encoded handoff bytes are cleared before the lock is released, whether or
                // not the handoff succeeded.
                if (attempt is not null) helpers.ClearPayloadBytes(attempt);
            }
            finally { authenticationLock.Release(); }
        }
    }

    /// <summary>
    /// The remembered secret is duplicated under cacheLock and disposed in finally, so it never
    /// outlives the migration call.
    /// </summary>
    private async Task<IReadOnlyList<Uri>> RememberedDestinationsAsync(SiteResolution resolution,
        ClientIdentity identity, CancellationToken ct)
    {
        SecureBytes? retainedSecret = null;
        SecurityChangeRecord retainedTransfer = new([]);
        try
        {
            await cacheLock.WaitAsync(ct);
            try
            {
                if (backendDataDirectory is not null)
                {
                    ServiceConnectionScope connection = new(requestAppHeader);
                    daemonClient?.BeginDestinationMigrationIntent(
                        new AuthenticationScope(
                            backendDataDirectory,
                            Environment.ProcessId,
                            Process.GetCurrentProcess().StartTime.ToUniversalTime()),
                        resolution.GatewayBinding,
                        connection, null);
                    daemonClient?.MakeDestinationMigrationDurable(
                        new ServiceConnectionScope(requestAppHeader), null);
                }
                BackendCredentialRecord? stored = backendCredentials?.TryReadForAuthentication();
                if (stored?.Exists == true)
                {
                    SecureBytes secret = SecureBytes.FromArray(stored.Value.Secret, "remembered credential").Duplicate();
                    retainedSecret = secret;
                    retainedTransfer = stored.Value.SecurityChange;
                }
            }
            finally { cacheLock.Release(); }
            RememberedCredential? remembered = retainedSecret is null
                ? null
                : new RememberedCredential(identity.Install, retainedSecret);
            return await resolution.MigrateRememberedAsync(new(PublicManagedClient(
                    resolution.ReferenceAddresses.Select(destination => destination.GatewayBaseUrl).ToArray(),
                    identity), remembered, retainedTransfer), ct);
        }
        finally { retainedSecret?.Dispose(); }
    }

}
