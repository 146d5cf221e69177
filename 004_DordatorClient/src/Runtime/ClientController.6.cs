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
    /// Hashes every input that changes how latency is measured, so stored latency results are
    /// dropped when any of them changes. The profile revision comes from the retained inventory
    /// metadata only when the same profile object and the same settings produced that inventory;
    /// otherwise it is recomputed from the profile.
    /// </summary>
    private string LatencyFingerprint(
        StoredProfile profile,
        ClientSettings? settings = null)
    {
        ClientSettings current = settings ?? Snapshot.Settings;
        string profileRevision = ReferenceEquals(inventoryProfile, profile)
            && inventorySettings == current
            ? inventoryMetadata switch
            {
                { } retained => retained.EffectiveRevision,
                null => OfflineNodeInventory.EffectiveRevision(
                    ProfileForLiveInventory(profile),
                    current)
            }
            : OfflineNodeInventory.EffectiveRevision(
                ProfileForLiveInventory(profile),
                current);
        // Anonymous-object member order fixes the JSON layout, so reordering or renaming these
        // members changes every fingerprint and discards all cached latency state once.
        byte[] document = JsonSerializer.SerializeToUtf8Bytes(new
        {
            profile = profileRevision,
            ipv6 = current.Ipv6,
            preferNodeIpv6 = current.PreferNodeIpv6,
            mode = current.Mode,
            dns = current.Dns,
            dnsEnabled = current.DnsEnabled,
            dnsMode = current.DnsMode,
            dnsNameservers = current.DnsNameservers,
            geoRuntime = geoRuntimeFingerprint,
            geoResources = Snapshot.GeoResources?.Revision ?? ""
        });
        // SHA-256 gives 32 bytes, so the fingerprint is always 64 uppercase hex characters.
        return Convert.ToHexString(SHA256.HashData(document));
    }

    /// <summary>
    /// Returns the cached latency state for the profile, replacing it when the fingerprint or
    /// policy changed. The replaced state's running test is not cancelled here; callers compare
    /// state references to notice that their results are stale.
    /// </summary>
    private LatencyState LatencyFor(StoredProfile profile)
    {
        string fingerprint = LatencyFingerprint(profile);
        LatencyPolicy policy = LatencyPolicy.FromSettings(Snapshot.Settings);
        if (!latencyStates.TryGetValue(profile.Id, out LatencyState? state) ||
            state.Fingerprint != fingerprint ||
            state.Policy != policy)
        {
            InvalidateLatency(profile.Id, cancelCurrent: false);
            state = new LatencyState(
                fingerprint,
                policy,
                historyAfter: latencyHistoryAfter);
            latencyStates[profile.Id] = state;
        }
        return state;
    }

    private void InvalidateLatency(
        string profileId,
        bool cancelCurrent = true)
    {
        // Both the per-profile state and the automatic-latency schedule are dropped, so neither
        // can revive old results.
        latencyStates.Remove(profileId);
        automaticLatency.Invalidate(profileId);
        if (Snapshot.ProfileId == profileId)
        {
            if (cancelCurrent) testCancellation?.Cancel();
            // Testing markers are cleared only for the profile on screen, because they belong to
            // the current snapshot.
            testingNodes.Clear();
        }
    }

    /// <summary>
    /// Iterates over a copy because InvalidateLatency removes entries from latencyStates during the
    /// loop.
    /// </summary>
    private void SynchronizeLatencyProfiles()
    {
        foreach (KeyValuePair<string, LatencyState> pair in
            latencyStates.ToArray())
        {
            StoredProfile? profile = profiles.FirstOrDefault(
                candidate => candidate.Id == pair.Key);
            // A profile whose fingerprint can no longer be computed (unreadable inventory or
            // configuration) is invalidated rather than left holding results for an unknown
            // revision.
            try
            {
                if (profile is null ||
                    LatencyFingerprint(profile) != pair.Value.Fingerprint)
                    InvalidateLatency(pair.Key);
            }
            catch (Exception error) when (error is InvalidDataException or
                InvalidOperationException or JsonException or
                YamlDotNet.Core.YamlException)
            {
                InvalidateLatency(pair.Key);
            }
        }
        // Prepared-source hashes for deleted profiles are pruned so the dictionary does not
        // outgrow the profile list.
        foreach (string id in latencyPreparedSources.Keys.Where(
            id => profiles.All(profile => profile.Id != id)).ToArray())
            latencyPreparedSources.Remove(id);
    }

    /// <summary>
    /// Only the subscription-derived sections are hashed, so client-side edits elsewhere in the
    /// configuration do not invalidate latency history. A changed hash for the current profile
    /// drops its latency state without cancelling the running test.
    /// </summary>
    private void SetLatencySources(string configuration)
    {
        JsonObject root = JsonNode.Parse(configuration)!.AsObject();
        JsonObject subscriptionConfiguration = new();
        foreach (string field in new[]
        {
            "proxies", "proxy-groups", "proxy-providers", "rule-providers",
            "rules", "sub-rules", "script", "configuration", "hosts"
        })
        {
            // Fields that are absent are stored as null, so the hash also changes when a section
            // appears or disappears.
            subscriptionConfiguration[field] = root[field]?.DeepClone();
        }
        string source = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            subscriptionConfiguration.ToJsonString())));
        if (latencyPreparedSources.TryGetValue(Snapshot.ProfileId, out string? previous) &&
            previous != source)
            InvalidateLatency(Snapshot.ProfileId, cancelCurrent: false);
        latencyPreparedSources[Snapshot.ProfileId] = source;
        JsonArray proxies = root["proxies"] as JsonArray ?? new JsonArray();
        // Names are deduplicated with ordinal comparison, so names that differ only in case count
        // as separate targets.
        latencySourceNames = proxies.OfType<JsonObject>()
            .Select(proxy => proxy["name"]?.GetValue<string>())
            .OfType<string>()
            .Where(name => !configurationHelpers.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        latencyInventory = new JsonObject();
        latencyProviders = new JsonObject();
    }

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

    /// <summary>
    /// Latency results apply only while the token is live, this client owns the connection, and
    /// profile, generation and state object are all unchanged.
    /// </summary>
    private bool IsCurrentLatency(string profileId, LatencyState state,
        long generation, CancellationToken token) =>
        !token.IsCancellationRequested && ownsConnection &&
        Snapshot.ProfileId == profileId &&
        generation == Interlocked.Read(ref connectionGeneration) &&
        latencyStates.TryGetValue(profileId, out LatencyState? current) &&
        ReferenceEquals(current, state);

    private IReadOnlyList<NodeInventoryTarget> QuickPanelTargets(
        ClientRequest request)
    {
        // A quick panel may send 1 to 12 distinct, non-empty ids. Duplicates and empty ids reject
        // the whole request.
        if (request.NodeTargetIds is not { Count: >= 1 and <= 12 } ||
            request.NodeTargetIds.Any(string.IsNullOrEmpty) ||
            request.NodeTargetIds.Distinct(StringComparer.Ordinal).Count() !=
                request.NodeTargetIds.Count)
        {
            throw new InvalidOperationException("快速面板收到的节点列表无效。");
        }
        Dictionary<string, NodeInventoryTarget> targets = Snapshot
            .NodeInventoryTargets
            .ToDictionary(t => t.Id, StringComparer.Ordinal);
        HashSet<string>? members = null;
        if (request.Group is not null)
        {
            if (Snapshot.NodeGrouping?.Groups.Any(
                    g => g.Name == request.Group) != true)
                throw new InvalidOperationException("快速面板分组已变化。");
            members = GlobalNodePicker.Rows(Snapshot)
                .Where(n => n.Group == request.Group)
                .Select(n => n.TargetId)
                .ToHashSet(StringComparer.Ordinal);
        }
        else if (Snapshot.NodeGrouping?.Groups is { Count: > 0 } groups &&
            groups.Any(group => group.Visibility != NodeVisibility.Global))
        {
            throw new InvalidOperationException("快速面板范围缺失。");
        }
        if (request.NodeTargetIds.Any(id => members is not null &&
                !members.Contains(id)))
            throw new InvalidOperationException(
                "快速面板节点已不属于当前范围。");
        // Ids missing from the snapshot still become targets, carrying the request's group and no
        // inventory data.
        return request.NodeTargetIds.Select(id =>
            id is not null && targets.TryGetValue(id, out NodeInventoryTarget? t)
                ? t
                : new NodeInventoryTarget(id, request.Group, null)).ToArray();
    }

    /// <summary>
    /// Imports delay history only for the policy test URL and the URLs of tracked groups. Samples
    /// under "extra" group keys follow their group URL; the "*" fallback is read only for the
    /// policy test URL.
    /// </summary>
    private void ImportLatencyHistory(LatencyState state, string id,
        JsonNode? adapter)
    {
        if (adapter is not JsonObject fields) return;
        void ApplyHistories(string url, JsonArray? array)
        {
            if (url != state.Policy.TestUrl && !state.GroupUrls.Any(
                    pair => pair.Value == url)) return;
            foreach (JsonNode? item in array ?? [])
            {
                if (item?["extra"] is not JsonObject extra) continue;
                foreach (KeyValuePair<string, string> pair in state.GroupUrls)
                {
                    if (pair.Value != url ||
                        extra[pair.Key] is not JsonObject group ||
                        group["history"] is not JsonArray histories)
                        continue;
                    foreach (JsonNode? sample in histories)
                        state.Record(id, url, sample);
                }
                if (url != state.Policy.TestUrl ||
                    extra["*"] is not JsonObject fallback ||
                    fallback["history"] is not JsonArray defaults) continue;
                foreach (JsonNode? sample in defaults)
                    state.Record(id, url, sample);
            }
        }
        if (fields["all-delay-history"] is JsonObject all)
        {
            foreach ((string url, JsonNode? node) in all)
                ApplyHistories(url, (node as JsonObject)?["history"] as JsonArray);
        }
        else if (state.HistoryAfter == DateTimeOffset.MinValue &&
            state.Policy.UseGroupTestUrl && state.Policy.DelayTimeoutMs == 10000 &&
            state.GroupUrls.Count == 0)
        {
            ApplyHistories(state.Policy.TestUrl, fields["history"] as JsonArray);
        }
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

    private NodeItem LatencyNode(string name, string? group, string kind,
        bool selected, JsonObject all, LatencyState state)
    {
        string id = OfflineNodeInventory.TargetId(null, name);
        ImportLatencyHistory(state, id, all[name]);
        return new NodeItem(name, group, kind, null, selected,
            testingNodes.Contains(id));
    }

    private string? AccessServiceScope => backendScope ?? backend!.GatewayBinding;

    /// <summary>
    /// These user codes mean the account itself is no longer usable, so they are treated like an
    /// expired session.
    /// </summary>
    private static bool ExpiredAccessSession(BackendException error) =>
        error.Kind == BackendErrorKind.SessionExpired ||
        error.Code is "USER_INACTIVE" or "USER_NOT_FOUND" or "USER_EXPIRED";

    /// <summary>
    /// The offline fallback is allowed for expired sessions, forbidden responses, and unconfirmed
    /// transport failures (408, 429, 5xx). Codes that reject the account, product, traffic or
    /// device never allow it.
    /// </summary>
    private static bool AllowsAccessFallback(Exception error) =>
        error is BackendException { Code: not ("USER_INACTIVE" or
            "USER_NOT_FOUND" or "USER_EXPIRED" or "PRODUCT_DISABLED" or
            "USER_TRAFFIC_EXHAUSTED" or "AUTH_ENABLED_DEVICE_LIMIT_REACHED" or
            "AUTH_DEVICE_SWITCH_LIMIT_REACHED") } backendError &&
            (backendError.Kind is BackendErrorKind.SessionExpired or
                 BackendErrorKind.Forbidden ||
             backendError is { Kind: BackendErrorKind.Transport,
                 ConfirmedRejection: false,
                 Status: 408 or 429 or >= 500 and < 600 });

    private void SetManagedAccess(
        PanelAccount account,
        PanelSubscription subscription)
    {
        AccessClock clock = accessClock();
        managedAccess = new ManagedAccessSnapshot(
            account, subscription, clock,
            backend?.ConfirmedServerDate ?? clock.Utc);
        purchaseAccount = account;
        managedAccessSubscription = subscription;
        workspaceSubscription = subscription;
    }

    private void SetManagedAccessSubscription(
        PanelSubscription subscription)
    {
        managedAccessSubscription = subscription;
        if (managedAccess is { } access &&
            access.Subscription.Id == subscription.Id)
        {
            managedAccess = access with { Subscription = subscription };
        }
    }

    private async Task<bool> RefreshAccessBeforeDeadlineAsync(TimeSpan limit,
        Action check, CancellationToken ct)
    {
        if (purchaseAccount is null || !usesBackendFallback) return false;
        Task<bool> refresh;
        Task deadline;
        using CancellationTokenSource linked = CancellationTokenSource
            .CreateLinkedTokenSource(ct);
        using CancellationTokenSource limited = new(limit);
        // Refreshes share one backend task under backendGate, so concurrent callers await the same
        // refresh.
        lock (backendGate)
        {
            if (backendRefresh is null || backendRefresh.IsCompleted)
            {
                backendRefresh = RunAccessRefreshAsync(accessClock,
                    linked.Token);
            }
            refresh = backendRefresh;
            if (refresh.IsCompleted && purchaseAccount is not null)
                ApplyAccountPresentation(purchaseAccount);
            deadline = AwaitAccessDeadlineAsync(limit, linked,
                limited.Token);
            // When the refresh has already finished, the deadline waiter is released at once.
            if (refresh.IsCompleted) linked.Cancel();
        }
        await Task.WhenAny(refresh, deadline);
        ct.ThrowIfCancellationRequested();
        if (refresh.IsCompleted)
        {
            await refresh;
            // cacheLock is taken around the check only when the backend fallback is off; otherwise
            // the check runs without it.
            if (!usesBackendFallback) await cacheLock.WaitAsync(ct);
            try { check(); } finally
            {
                if (!usesBackendFallback) cacheLock.Release();
            }
            return true;
        }
        // At the deadline the linked token is cancelled, and the refresh gets until the limit
        // token to wind down before the check runs and false is returned.
        CancellationToken deadlineToken = limited.Token;
        linked.Cancel();
        try
        {
            await refresh.WaitAsync(deadlineToken);
        }
        catch (OperationCanceledException) when
            (deadlineToken.IsCancellationRequested)
        {
        }
        ct.ThrowIfCancellationRequested();
        if (!usesBackendFallback) await cacheLock.WaitAsync(ct);
        try { check(); return false; } finally
        {
            if (!usesBackendFallback) cacheLock.Release();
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
    /// Requests use the verified subscription proxy only when no public HTTP client is configured.
    /// </summary>
    private ManagedRequestNetwork? ManagedNetwork => managedPublicHttp is null
        ? new ManagedRequestNetwork(() => (VerifiedSubscriptionProxyPort(), requestRoutes), null)
        : null;

    private SiteResolver CreateSiteResolver() =>
        new(backendDiscovery
            ?? throw new InvalidOperationException("官方线路发现接口不可用"), managedPublicHttp,
            Path.Combine(directory, "managed-site-cache")) { Network = ManagedNetwork };

    private ManagedClient PublicManagedClient(IReadOnlyList<Uri> gateways,
        ClientIdentity identity, bool loadErrorMessages = true) => new(gateways, identity,
        backendCredentials
            ?? throw new InvalidOperationException("官方线路发现接口不可用"), backendScope
            ?? throw new InvalidOperationException("官方线路发现接口不可用"),
        managedPublicHttp, loadErrorMessages: loadErrorMessages)
    { Network = ManagedNetwork };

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

    private void ApplyManagedConfiguration(
        SiteResolution resolution,
        JsonElement configuration)
    {
        // Called for its validation: an invalid configuration throws here before any field is
        // overwritten.
        ManagedSubscriptionPolicy.Parse(configuration);
        AnnouncementItem clientAlert = AnnouncementFeed.ClientAlert(configuration);
        string? previousRaw = operatorConfiguration is { } previous
            ? Protocol.OptionalString(previous, "clientAnnouncement")
            : null;
        bool notificationChanged = previousRaw != Protocol.OptionalString(
            configuration, "clientAnnouncement");
        backend?.ApplyClientConfiguration(configuration);
        operatorConfiguration = configuration;
        managedResolution = resolution;
        officialWebsite = resolution.Website;
        // Loaded account sections are cleared only when the client announcement text changed, so
        // they reload with the new notice.
        if (notificationChanged) loadedAccountSections.Clear();
        ClientSnapshot next = Snapshot with
        {
            RegistrationEnabled = resolution.RegistrationEnabled,
            InvitationsEnabled = resolution.InvitationsEnabled,
            SupportEnabled = SupportAvailable(configuration),
            OfficialWebsiteUrl = (SupportDestination.Https(
                    SupportDestination.String(configuration, "websiteUrl"))
                ?? officialWebsite)?.AbsoluteUri,
            CommunityUrl = SupportDestination.Https(SupportDestination.String(
                configuration, "communityUrl"))?.AbsoluteUri,
            ClientAnnouncement = clientAlert,
            AnnouncementServiceIdentity = backend?.GatewayBinding ?? "",
            InviteUrl = InvitationUrl(Protocol.OptionalString(configuration,
                    "frontendUrl"), Snapshot.InviteCode),
            ManagedConfigurationWarning = null
        };
        Set(next, false);
        if (Snapshot.IsAuthenticated && !Snapshot.IsGuest &&
            purchaseAccount is { } account) ApplyAccountPresentation(account);
    }

    private void EnsureManagedRefreshScheduled()
    {
        // Background refresh is started only while the controller is alive and discovery plus
        // credentials exist; without a backend it still runs for guest sessions, which resolve the
        // site anonymously.
        if (disposing || stopping.IsCancellationRequested ||
            backendDiscovery is null || backendCredentials is null ||
            backend is null && !Snapshot.IsGuest)
        {
            return;
        }
        lock (managedRefreshSync)
        {
            // At most one refresh loop runs at a time: a live, uncancelled run is left alone
            // instead of being replaced.
            if (managedRefreshCancellation is { } existing &&
                !existing.IsCancellationRequested &&
                managedRefreshRun is { IsCompleted: false })
            {
                return;
            }
            // The new run awaits the previous one first, so a cancelled loop finishes before its
            // successor touches shared state.
            Task previous = managedRefreshRun ?? Task.CompletedTask;
            CancellationTokenSource cancellation = CancellationTokenSource
                .CreateLinkedTokenSource(stopping.Token);
            managedRefreshCancellation = cancellation;
            managedRefreshRun = RunManagedRefreshLoopAsync(cancellation, previous);
        }
    }

    private void CancelManagedRefresh()
    {
        lock (managedRefreshSync)
        {
            if (managedRefreshCancellation is { } cancellation)
                cancellation.Cancel();
        }
    }

    /// <summary>
    /// Waits until the current refresh run has ended, then resets the refresh fields, but only if
    /// no newer run was started in the meantime; otherwise it loops and drains the newer run too.
    /// </summary>
    private async Task DrainManagedRefreshAsync()
    {
        while (true)
        {
            Task run;
            lock (managedRefreshSync) run = managedRefreshRun ?? Task.CompletedTask;
            if (run.IsCompleted)
            {
                await run;
                lock (managedRefreshSync)
                {
                    // The reference check keeps a drain from clearing the cancellation source of a
                    // run that replaced the one it awaited.
                    if (ReferenceEquals(run, managedRefreshRun))
                    {
                        managedRefreshRun = Task.CompletedTask;
                        managedRefreshCancellation?.Dispose();
                        managedRefreshCancellation = null;
                        return;
                    }
                }
                continue;
            }
            // Each wait on a still-running refresh is bounded by TaskTimeout.RejectionCleanup;
            // running past it is raised as an AccessProtectionException, not waited out forever.
            using CancellationTokenSource drain = new(TaskTimeout.RejectionCleanup);
            try
            {
                await run.WaitAsync(drain.Token);
            }
            catch (OperationCanceledException) when
                (drain.IsCancellationRequested)
            {
                throw new AccessProtectionException(
                    "托管线路刷新未能及时停止。");
            }
            lock (managedRefreshSync)
            {
                if (ReferenceEquals(run, managedRefreshRun))
                {
                    managedRefreshRun = Task.CompletedTask;
                    managedRefreshCancellation?.Dispose();
                    managedRefreshCancellation = null;
                    return;
                }
            }
        }
    }
}
