using System.Buffers.Binary;
using System.Buffers;
using System.IO;
using System.IO.Packaging;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Unicode;
using System.Threading.Channels;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using IOPath = System.IO.Path;
using IONetworkInformation = System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    async Task RefreshManagedConfigurationAsync(CancellationToken ct)
    {
        string expectedIdentity = Snapshot.AutomationAccountIdentity;
        long expectedIntent = Volatile.Read(ref authenticationIntent);
        // The previous error is cleared together with setting loading, so the UI never shows an
        // old error beside a fresh spinner.
        Publish(Snapshot with { ManagedConfigurationLoading = true, ManagedConfigurationError = null });
        try
        {
            ManagedConfigurationDefinition? definition = null;
            try
            {
                Task<ManagedConfigurationDefinition?> fetch = HandoffRoutes.FetchManagedConfigurationAsync(GeoNormalizer.Acknowledged(Snapshot.Settings), Snapshot.Settings.PartnerUserAgent, null, ct);
                definition = await fetch.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A fetch failure is published at once and leaves definition null, so the null
                // branch below ends the refresh without a second error.
                Publish(Snapshot with { ManagedConfigurationLoading = false, ManagedConfigurationError = ex.Message });
            }
            if (!string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                || Volatile.Read(ref authenticationIntent) != expectedIntent || disposing)
            {
                return;
            }
            if (definition is null)
            {
                // Only clear loading if the catch above has not already done so, to avoid a
                // redundant publish.
                if (Snapshot.ManagedConfigurationLoading)
                {
                    Publish(Snapshot with { ManagedConfigurationLoading = false });
                }
                return;
            }
            ConnectionPhase phase = Snapshot.Phase;
            // Managed settings are applied only while idle and fully loaded. Otherwise loading is
            // cleared and the current snapshot is persisted, and nothing is applied.
            if (!loaded || phase is not (ConnectionPhase.Disconnected or ConnectionPhase.Faulted) || cleanupPending || nodeDetectionSession is not null)
            {
                Publish(Snapshot with { ManagedConfigurationLoading = false });
                _ = SaveSnapshotAsync(CancellationToken.None);
                return;
            }
            string update = System.Text.Json.JsonSerializer.Serialize(definition.Settings, ClientJsonContext.Default.ClientSettings);
            // Goes through the normal UpdateSettings request, so managed values get the same
            // validation as user edits.
            await HandleAsync(new ClientRequest(ClientAction.UpdateSettings.ToString(), update, null, Snapshot.AutomationAccountIdentity), ct).ConfigureAwait(false);
            // HandleAsync can await for a while, so the scope is checked again before anything is
            // persisted.
            if (!string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                || Volatile.Read(ref authenticationIntent) != expectedIntent || disposing)
            {
                return;
            }
            string settingsRevision = SettingsChangePolicy.CoreRevision(CurrentProfile, Snapshot.Settings);
            ClientAutomationContext context = new(
                Snapshot.AutomationAccountId ?? throw new InvalidOperationException(Strings.AccountDataUnavailable), Snapshot.AutomationAccountIdentity, Guid.Empty.ToString("D"),
                settingsRevision, ++connectionGeneration, phase);
            ConfigurationLocks.Lock? configurationLock = await locks.TryAcquireAsync(context.Scope, settingsRevision, LockKind.Shared, ct).ConfigureAwait(false);
            // A lock acquired for a scope that has since gone stale is released at once, without
            // committing.
            if (configurationLock is not null && (!string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                || Volatile.Read(ref authenticationIntent) != expectedIntent || disposing))
            {
                await configurationLock.DisposeAsync().ConfigureAwait(false);
                return;
            }
            try
            {
                string settingsRecordRevision = RevisionText(AccountConfigurationRevisions.Settings(Snapshot.AutomationAccountId ?? throw new InvalidOperationException(Strings.AccountDataUnavailable), ConfigurationDirectory)).Text;
                // Only Committed and Unchanged count as success. Any other outcome, such as a
                // concurrent writer, is raised as a settings conflict and reported through the
                // catch below.
                if (await ConfigurationSelectionStore.CommitAsync(context, ConfigurationDirectory, settingsRecordRevision, configurationLock, _ => Task.CompletedTask,
                    static (account, directory, revision, ct) => AccountConfigurationStore.SaveSettingsAsync(account, directory, revision, ct), ClientJsonContext.Default.ClientSettings, ct).ConfigureAwait(false) is not
                    ConfigurationSelectionStore.Outcome.Committed and not ConfigurationSelectionStore.Outcome.Unchanged)
                {
                    throw new InvalidOperationException(Strings.SettingsConflict);
                }
            }
            finally
            {
                if (configurationLock is not null)
                {
                    await configurationLock.DisposeAsync().ConfigureAwait(false);
                }
            }
            await CompleteManagedConfigurationAsync(context.Identity, null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a refresh failure only when this refresh is still
            // current. After a sign-out, disposal or cleanup, it stays silent.
            if (!disposing && !cleanupPending
                && string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                && Volatile.Read(ref authenticationIntent) == expectedIntent)
            {
                // Fire-and-forget with CancellationToken.None, because ct is already cancelled
                // here.
                _ = CompleteManagedConfigurationAsync(expectedIdentity, Strings.ManagedConfigurationRefreshFailed, CancellationToken.None);
            }
        }
        catch when (!disposing && !cleanupPending
            && string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
            && Volatile.Read(ref authenticationIntent) == expectedIntent)
        {
            _ = CompleteManagedConfigurationAsync(expectedIdentity, Strings.ManagedConfigurationRefreshFailed, CancellationToken.None);
        }
    }

    async Task LoadAccountSectionAsync(ClientRequest request, CancellationToken ct)
    {
        Execution.AccountStatus? status = MemoryDecoder.ExecutionStatus(request.Body);
        // An execution status is applied only when it matches both the current account and the
        // current run. Status from an earlier run is ignored.
        if (string.Equals(Snapshot.AutomationAccountIdentity, status?.AccountIdentity, StringComparison.Ordinal)
            && Snapshot.ExecutionRunId == status?.RunId)
        {
            Publish(ClientSnapshot.ApplyExecutionStatus(Snapshot, status));
        }
        string action = request.Action;
        // Everything after this runs only for read-only actions aimed at the current account.
        if (!readOnlyAction.Contains(action)
            || !string.Equals(request.ExpectedAccountIdentity, Snapshot.AutomationAccountIdentity, StringComparison.Ordinal))
        {
            return;
        }
        // Loading an inventory or testing the quick panel first cancels the quick-panel run named
        // by the request's automation context, given as a "D" format GUID.
        if ((string.Equals(action, ClientAction.LoadNodeInventory.ToString(), StringComparison.Ordinal)
                || string.Equals(action, ClientAction.TestQuickPanel.ToString(), StringComparison.Ordinal))
            && nodeDetectionRunner is IQuickPanelCancellationTarget quickTarget
            && request.ExpectedAutomationContext is string runId
            && Guid.TryParseExact(runId, "D", out Guid activeRunId))
        {
            try
            {
                quickTarget.CancelRun(activeRunId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Publish(Snapshot with { QuickPanel = new QuickPanelPresentation(QuickPanelStatus.Error, 0, Strings.QuickPanelHelperFailure) });
            }
        }
        if (string.Equals(action, ClientAction.ProbeProvider.ToString(), StringComparison.Ordinal))
        {
            // The probe is skipped when the provider is unknown, belongs to another account, or
            // gives no result.
            if (Snapshot.Providers.FirstOrDefault(provider => string.Equals(provider.Id, request.Body ?? "", StringComparison.Ordinal)) is not { } provider || provider.AccountIdentity != request.ExpectedAccountIdentity || await ProviderProbeService.ProbeAsync(provider, Snapshot.Settings, ct).ConfigureAwait(false) is not { } probe)
            {
                return;
            }
            // The result is thrown away if the account switched or the provider's revision changed
            // during the probe, so newer provider data is never overwritten.
            if (!string.Equals(Snapshot.AutomationAccountIdentity, request.ExpectedAccountIdentity, StringComparison.Ordinal)
                || Snapshot.Providers.Any(item => string.Equals(item.Id, provider.Id, StringComparison.Ordinal) && item.Revision != provider.Revision))
            {
                return;
            }
            Publish(Snapshot with
            {
                Providers = Snapshot.Providers.Select(item => string.Equals(item.Id, provider.Id, StringComparison.Ordinal)
                    ? item with
                    {
                        State = probe.Reachable ? ProviderState.Fresh : ProviderState.Error,
                        Users = probe.Users ?? item.Users,
                        Expires = probe.Expires ?? item.Expires,
                        Subnodes = probe.Subnodes ?? item.Subnodes,
                        LastSynchronized = probe.Usage is null ? item.LastSynchronized : DateTimeOffset.Now
                    }
                    : item).ToArray()
            });
            return;
        }
        string identity = Snapshot.AutomationAccountIdentity;
        Uri? apiBase = Snapshot.Settings.AirportApiBase;
        string? accountId = Snapshot.AutomationAccountId;
        if (apiBase is null || accountId is null)
        {
            return;
        }
        long intent = Volatile.Read(ref authenticationIntent);
        IReadOnlyDictionary<string, string[]> geoResources = Snapshot.GeoResources?.Resources
            ?? new Dictionary<string, string[]>(StringComparer.Ordinal);
        string geoRevision = Snapshot.GeoResources?.Revision ?? "";
        // The origin fingerprint is recorded only when geo resources exist, so the reload check
        // below is skipped without them.
        string originGeoRevision = geoRevision.Length == 0 ? "" : originConfigurationFingerprint;
        async Task<AirportService.LoadResult> LoadDataAsync()
        {
            await using AirportService airport = new(Snapshot.Settings, Snapshot.AutomationAccount, ConfigurationDirectory, accountSession);
            return await airport.LoadAsync(Program.CurrentExecutable, geoResources, geoRevision, origin, false, ct).ConfigureAwait(false);
        }
        AirportService.LoadResult result = await LoadDataAsync().ConfigureAwait(false);
        // Once this run has reached a terminal or saving state, the loaded data is no longer
        // wanted.
        if (status?.State is ExecutionState.Saving or ExecutionState.Completed or ExecutionState.Failed or ExecutionState.AuthenticationExpired
            && Snapshot.ExecutionRunId == status.RunId)
        {
            return;
        }
        // If the origin configuration changed while loading, the load is repeated once with fresh
        // data. A second change is not retried.
        if (originGeoRevision.Length > 0 && !string.Equals(originConfigurationFingerprint, originGeoRevision, StringComparison.Ordinal))
        {
            result = await LoadDataAsync().ConfigureAwait(false);
        }
        if (result.Subscription is not null && accountSession is not null)
        {
            AccountSessionResult<AccountAccessStatus> submitted = await accountSession
                .SubmitAccessStatusAsync(Snapshot.AutomationAccount, result.Subscription, identity, intent, ct)
                .ConfigureAwait(false);
            // Account data is published only after the access status is committed or a no-op.
            // Otherwise the snapshot keeps its previous section.
            if (submitted.Disposition is not (AccountSessionDisposition.Committed or AccountSessionDisposition.Noop))
            {
                return;
            }
        }
        lock (rewriteCacheStateLock)
        {
            if (string.Equals(Snapshot.AutomationAccountIdentity, identity, StringComparison.Ordinal)
                && Volatile.Read(ref authenticationIntent) == intent
                && (!string.Equals(action, ClientAction.RefreshProviders.ToString(), StringComparison.Ordinal) || string.Equals(Snapshot.ProfileId, Snapshot.AutomationAccountId, StringComparison.Ordinal)))
            {
                Publish(ClientSnapshot.ApplyAccountSection(Snapshot, result.Section) with { Status = $"Account data refreshed · {DateTime.Now:t}" });
            }
        }
    }

    void CancelMrsPreparations()
    {
        CancellationTokenSource[] active;
        lock (mrsPreparationLock)
        {
            // Bumping the intent first lets work that captured the old intent see that it was
            // cancelled, even if it starts after this snapshot of sources.
            ++mrsPreparationIntent;
            // Copied under the lock so sources can be cancelled outside it. A source may already
            // be disposed by the time Cancel runs, which is why ObjectDisposedException is
            // swallowed below.
            active = [.. mrsPreparations.Keys];
        }
        foreach (CancellationTokenSource source in active)
        {
            try { source.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    async Task DrainMrsPreparationsAsync()
    {
        while (true)
        {
            Task completion;
            lock (mrsPreparationLock)
            {
                if (mrsPreparations.Count == 0)
                {
                    return;
                }
                // The dictionary is never empty here, so MinBy returns a value and the
                // null-forgiving operator holds.
                completion = mrsPreparations.Values.MinBy(pending => pending.Task.Id)!.Task;
            }
            // Waits for the pending entry with the lowest task id, then rescans, so entries added
            // while waiting are also drained. Each wait is capped at 15 seconds, and a timeout
            // throws.
            await completion.WaitAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false);
        }
    }

    async Task StopMrsPreparationsAsync(CancellationToken ct)
    {
        // Cancel before taking the fence, so preparations holding or waiting on the fence can
        // finish and release it.
        CancelMrsPreparations();
        await profileMutationFence.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            using CancellationTokenSource bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The whole drain is bounded to 15 seconds in total, on top of each per-task cap, and
            // it also stops when the caller cancels.
            bounded.CancelAfter(TimeSpan.FromSeconds(15));
            await DrainMrsPreparationsAsync().WaitAsync(bounded.Token).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally so a drain timeout cannot leave profile mutations blocked.
            profileMutationFence.Release();
        }
        PublishMrsCleanupPending();
    }

    void PublishMrsCleanupPending()
    {
        lock (rewriteCacheStateLock)
        {
            Set(Snapshot, false);
        }
    }

    static InvalidOperationException MrsCleanupPending() =>
        new(Strings.MihomoCleanupPending);

    /// <summary>
    /// Preparation runs through WithMrsPreparationAsync so that stop and cleanup can cancel and
    /// drain it. Injected fetchers switch it to the byte-based path.
    /// </summary>
    Task<string> PrepareRuntimeAsync(StoredProfile profile, ClientSettings settings, CancellationToken ct, ProviderMaterialCache.Batch? cache = null)
        => WithMrsPreparationAsync(ct => providerBytesFetcher is null && providerFetcher is null
            ? ProfilePreparation.PrepareAsync(profile, settings, ProfilePreparation.DownloadProviderBytesAsync, mrsRuleConverter, ct, cache, routedFetch: ProviderTransport)
            : PrepareProviderBytesAsync(profile, settings, ct, cache, false), ct);

    Task<string> PrepareProviderBytesAsync(StoredProfile profile, ClientSettings settings, CancellationToken ct, ProviderMaterialCache.Batch? cache, bool nodeSourcesOnly)
    {
        // providerBytesFetcher comes first. A string fetcher is wrapped so its text is encoded as
        // UTF-8 bytes.
        Func<Uri, IReadOnlyDictionary<string, string[]>, CancellationToken, Task<byte[]>> fetch = providerBytesFetcher
            ?? (providerFetcher is null
                ? ProfilePreparation.DownloadProviderBytesAsync
                : async (uri, headers, caller) => System.Text.Encoding.UTF8.GetBytes(await providerFetcher(uri, headers, caller).ConfigureAwait(false)));
        return ProfilePreparation.PrepareBytesAsync(
            profile,
            settings,
            fetch,
            nodeSourcesOnly ? null : mrsRuleConverter,
            ct,
            cache,
            null,
            nodeSourcesOnly,
            ProviderTransport);
    }

    Task<string> ReadProfileFileAsync(string file, CancellationToken ct)
        => WithMrsPreparationAsync(ct => ProfilePreparation.ReadFileAsync(file, mrsRuleConverter, ct), ct);

    async Task<ManualImportDraft> ReadManualProfileFileAsync(string file, CancellationToken ct, bool manual = true)
    {
        string accountIdentity = Snapshot.AutomationAccountIdentity;
        string geoRevision = Snapshot.GeoResources?.Revision ?? "";
        long intent = Volatile.Read(ref authenticationIntent);
        ManualImportService service = new(mrsRuleConverter);
        ManualImportDraft draft = await (manual
            ? service.ReadAsync(file, ct)
            : service.ReadAsync(file, BackgroundOrder(), geoRevision, ct)).ConfigureAwait(false);
        // Any change to the account, the geo revision or authentication while reading turns the
        // result into a cancellation, so a stale draft is never returned.
        if (!string.Equals(Snapshot.AutomationAccountIdentity, accountIdentity, StringComparison.Ordinal)
            || !string.Equals(Snapshot.GeoResources?.Revision ?? "", geoRevision, StringComparison.Ordinal)
            || Volatile.Read(ref authenticationIntent) != intent || disposing)
        {
            throw new OperationCanceledException(ct);
        }
        return draft;
    }

    async Task<string> WithMrsPreparationAsync(Func<CancellationToken, Task<string>> prepare, CancellationToken ct)
    {
        TaskCompletionSource<string>? announce;
        CancellationTokenSource source;
        lock (mrsPreparationLock)
        {
            // While the connection is stopping, disconnecting or faulted, no announcement is made,
            // so a preparation started then does not reuse the announced profile.
            announce = Snapshot.Phase is ConnectionPhase.Disconnecting or ConnectionPhase.Faulted ? null : mrsPreparationLease.Announce;
            source = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Registering under the same lock as CancelMrsPreparations means any source added
            // after a cancel sweep is not missed by a later drain, because the drain reads this
            // dictionary.
            mrsPreparations[source] = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            if (announce is not null) { TryPublishCommitted(announce, ReuseAnnouncedProfile); }
            return await prepare(source.Token).ConfigureAwait(false);
        }
        finally
        {
            TaskCompletionSource? idle;
            lock (mrsPreparationLock)
            {
                // Removed before the completion is signalled, so a drainer that wakes always sees
                // the entry gone and does not wait on it again.
                mrsPreparations.Remove(source, out idle);
            }
            // TrySetResult runs outside the lock. Continuations run asynchronously, because the
            // source was created with RunContinuationsAsynchronously, so drainers never run inline
            // while holding state.
            idle?.TrySetResult();
            source.Dispose();
        }
    }

    internal static NodeDetectionOptions ValidateNodeDetectionOptions(NodeDetectionOptions options)
    {
        // Limits are 4 MiB for the script and 1 MiB for the argument, counted in UTF-8 bytes, and
        // a finite timeout from 5 to 120 seconds. For example, 4.5 seconds or NaN is rejected.
        if (options.Script is null || options.Argument is null
            || System.Text.Encoding.UTF8.GetByteCount(options.Script) > 4 * 1024 * 1024
            || System.Text.Encoding.UTF8.GetByteCount(options.Argument) > 1024 * 1024
            || !double.IsFinite(options.TimeoutSeconds) || options.TimeoutSeconds is < 5 or > 120)
        {
            throw new InvalidDataException(Strings.DetectionOptionsInvalid);
        }
        return options;
    }

    static bool InvalidatesNodeDetection(ClientAction action) =>
        action switch
        {
            ClientAction.SelectNode => false,
            _ when InvalidatesNodeSourceRefresh(action) => true,
            ClientAction.ImportProfileUrl or ClientAction.ImportProfileFile or ClientAction.ImportProfileText
                or ClientAction.TestLatency or ClientAction.RefreshNodeProviders or ClientAction.ApplyPortableImport or ClientAction.RetryPortableRecovery
                or ClientAction.SynchronizeFolder or ClientAction.LoadNodeInventory or ClientAction.TestQuickPanel => true,
            _ => false
        };

    bool MatchesNodeDetectionScope(NodeDetectionSession session, ClientSnapshot value)
        => ReferenceEquals(nodeDetectionSession, session)
            && MatchesNodeDetectionScope(session.Scope, session.Target.Id, value);

    /// <summary>
    /// A detection result is valid only while every captured input still matches: account, both
    /// intents, the same profile instance, core settings, inventory, connection generation, phase,
    /// geo revision, and a target that still exists.
    /// </summary>
    bool MatchesNodeDetectionScope(NodeDetectionScope scope, string? target, ClientSnapshot value)
        => string.Equals(scope.AccountIdentity, value.AutomationAccountIdentity, StringComparison.Ordinal)
            && scope.AuthenticationIntent == Volatile.Read(ref authenticationIntent)
            && scope.Intent == Interlocked.Read(ref nodeDetectionIntent)
            && string.Equals(scope.Profile.Id, value.ProfileId, StringComparison.Ordinal)
            && profiles.Any(profile => ReferenceEquals(profile, scope.Profile))
            && SettingsChangePolicy.SameCoreInputs(scope.Settings, value.Settings)
            && string.Equals(scope.InventoryRevision, value.NodeInventoryRevision, StringComparison.Ordinal)
            && scope.ConnectionGeneration == Interlocked.Read(ref connectionGeneration)
            && scope.Phase == value.Phase
            && string.Equals(scope.GeoRevision, value.GeoResources?.Revision ?? "", StringComparison.Ordinal)
            && value.NodeInventoryTargets.Any(candidate => string.Equals(candidate.Id, target, StringComparison.Ordinal));

    ClientSnapshot WithNodeDetection(ClientSnapshot value)
    {
        // A completed result is dropped once its scope stops matching, so an old result is not
        // shown against changed inputs.
        if (nodeDetectionSession is null && completedNodeDetectionScope is { } completedScope
            && !MatchesNodeDetectionScope(completedScope, completedNodeDetectionTarget, value))
        {
            completedNodeDetectionScope = null;
            completedNodeDetectionTarget = null;
            value = value with { NodeDetection = new NodeDetectionState() };
        }
        NodeDetectionSession? session = nodeDetectionSession;
        // An out-of-scope running session is cancelled, but its run id, running flag and cleanup
        // flag are kept until the run itself finishes and clears them.
        if (session is not null && !MatchesNodeDetectionScope(session, value))
        {
            try { session.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            value = value with
            {
                NodeDetection = new NodeDetectionState
                {
                    RunId = session.Id,
                    IsRunning = value.NodeDetection.IsRunning,
                    CleanupRequired = value.NodeDetection.CleanupRequired,
                    Stage = value.NodeDetection.IsRunning ? Strings.WaitingForAuthenticationExpiryToStop : value.NodeDetection.Stage,
                    Error = value.NodeDetection.CleanupRequired ? value.NodeDetection.Error : null
                }
            };
        }
        // Detection can start during cleanup only if this process owns a connected session. Any
        // busy refresh, recovery or sync blocks it.
        bool ready = loaded && nodeDetectionSession is null && !nodeDetectionRunner.NeedsCleanup && !disposing
            && !value.IsManaged && value.ProfileId.Length > 0 && value.NodeInventoryTargets.Count > 0
            && value.NodeInventoryError is null && !value.NeedsStopRetry && (!cleanupPending || (ownsConnection && value.Phase == ConnectionPhase.Connected))
            && !value.RecoveryWaiting && !value.FolderSyncBusy && !value.PortableRecoveryRequired&& !value.IsRefreshingNodeSources && value.RefreshingProfileIds.Count == 0
            && value.Phase is ConnectionPhase.Disconnected or ConnectionPhase.Connected or ConnectionPhase.Faulted;
        return value with
        {
            CanStartNodeDetection = ready,
            CanTestLatency = value.CanTestLatency && nodeDetectionSession is null
        };
    }

    void CheckNodeDetectionRequest(ClientRequest request, bool requireTarget)
    {
        StoredProfile profile = CurrentProfile;
        // The request must target the current, unmanaged profile at its current revision. With
        // requireTarget, the inventory revision must match and the target must exist.
        if (profile.IsManaged || request.Id != profile.Id
            || request.ExpectedAccountIdentity != Snapshot.AutomationAccountIdentity
            || request.ExpectedProfileRevision != ConfigurationEditing.Revision(profile)
            || requireTarget && (request.ExpectedInventoryRevision != Snapshot.NodeInventoryRevision
                || !Snapshot.NodeInventoryTargets.Any(target => string.Equals(target.Id, request.ExpectedNodeTargetId, StringComparison.Ordinal))))
        {
            throw new InvalidOperationException(Strings.NoNodeInventory);
        }
    }

    void CheckNodeDetectionScope(NodeDetectionSession session)
    {
        session.Cancellation.Token.ThrowIfCancellationRequested();
        if (!MatchesNodeDetectionScope(session, Snapshot))
        {
            throw new OperationCanceledException(Strings.NodeDetectionStopped, session.Cancellation.Token);
        }
    }

    async Task SetNodeDetectionStageAsync(NodeDetectionSession session, string stage, IReadOnlyList<string>? logs = null)
    {
        // Stage writes are serialized, so the pump and the run loop never interleave publishes.
        await nodeDetectionWrite.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            CheckNodeDetectionScope(session);
            Publish(Snapshot with { NodeDetection = new NodeDetectionState { RunId = session.Id, Stage = stage, Logs = logs ?? Snapshot.NodeDetection.Logs } });
        }
        finally { _ = nodeDetectionWrite.Release(); }
    }

    static string DisplayDetectionValue(JsonElement value) =>
        value.ValueKind != JsonValueKind.String
            ? System.Text.Json.JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true })
            : value.GetString() ?? "";

    async Task CancelNodeDetectionAsync(Guid? runId)
    {
        if (nodeDetectionSession is not { } session
            || runId is not null && session.Id != runId)
        {
            return;
        }
        // A second cancel, or one after a fault was already reported, does nothing.
        if (session.Cancellation.IsCancellationRequested || session.IsFaultPublished)
        {
            return;
        }
        try { session.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { return; }
        Task? run = session.Run;
        // If the run ends within 12 seconds, it has done its own cleanup. Otherwise cleanup is
        // forced here.
        if (run is not null && await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(12))).ConfigureAwait(false) == run)
        {
            return;
        }
        try { await CleanNodeDetectionAsync(session).ConfigureAwait(false); }
        catch (Exception ex)
        {
            ClientSnapshot latest = Snapshot;
            if (latest.NodeDetection.RunId == session.Id && latest.NodeDetection.IsRunning
                && session.TakeFaultPublication())
            {
                string message = Strings.NodeDetectionCleanupRequired + ": " + ex.Message;
                Publish(latest with { NodeDetection = new NodeDetectionState { RunId = session.Id, CleanupRequired = true, Error = message } });
            }
        }
    }

    /// <summary>
    /// Keys are JSON arrays, so a value containing a separator cannot collide with another key.
    /// </summary>
    static string SelectionKey(StoredProfile profile, string group) => System.Text.Json.JsonSerializer.Serialize(new[] { profile.Id, profile.AccountScope, group });
    static string GlobalPinKey(StoredProfile profile) => System.Text.Json.JsonSerializer.Serialize(new[] { profile.Id, profile.AccountScope, "GLOBAL", "GLOBAL" });

    static Func<string, string, string> TargetLookup(OfflineNodeInventory.Metadata? metadata)
    {
        IReadOnlyDictionary<string, OfflineNodeInventory.Group>? groups = metadata?.Groups.ToDictionary(g => g.Item.Name, StringComparer.Ordinal);
        return (group, member) => OfflineNodeInventory.ConnectionTarget(groups, group, member);
    }

    static string InventoryCacheKey(StoredProfile profile, string identity) => System.Text.Json.JsonSerializer.Serialize(new[] { identity, profile.Id, profile.AccountScope });

    /// <summary>The saved choice of each of the groups, by group name (the loaded selections are keyed by SelectionKey).</summary>
    Dictionary<string, string> CurrentNodeSelections(StoredProfile profile, IReadOnlyList<NodeGroupItem> groups) =>
        groups.Select(g => g.Name).Distinct(StringComparer.Ordinal)
            .Where(g => nodeSelections?.ContainsKey(SelectionKey(profile, g)) == true)
            .ToDictionary(g => g, g => nodeSelections![SelectionKey(profile, g)], StringComparer.Ordinal);

    Dictionary<string, string> ChoicesForMetadata(StoredProfile profile, OfflineNodeInventory.Metadata metadata) =>
        metadata.Groups.Select(g => g.Item.Name).Where(selectedNodeGroups.ContainsKey)
            .ToDictionary(g => g, g => selectedNodeGroups.TryGetValue(g, out string? key) && key == SelectionKey(profile, g) ? Dordator.Client.Core.DomainText.CanonicalCor.Connection(profile.ManualNodeOrder, g) : Dordator.Client.Core.DomainText.CanonicalCor.Connection(profile.ManualNodeOrder, g, metadata.Groups.First(group => string.Equals(group.Item.Name, g, StringComparison.Ordinal)).Primary), StringComparer.Ordinal);

    /// <summary>
    /// The saved preferences at startup; a file that cannot be read moves the preferences folder on
    /// (UserDataRepair) and reads as none.
    /// </summary>
    Task<Preferences?> ReadStartupPreferencesAsync(CancellationToken ct)
        => UserDataRepair.ReadAsync(ConfigurationDirectory, Strings.PreferencesFolderName,
            folder => ReadPreferencesAsync(Path.Combine(folder, SettingsFile), ct), ct, error =>
        {
            _ = error;
        });

    static async Task<Preferences?> ReadPreferencesAsync(string path, CancellationToken ct)
    {
        try
        {
            byte[] payload = await Dordator.Client.Storage.IoRetry.ReadAllBytesAsync(path, 10 * 1024 * 1024, ct).ConfigureAwait(false);
            // Checked again in case the read cap lets a longer payload through.
            if (payload.Length > 10 * 1024 * 1024)
            {
                throw new InvalidDataException(Strings.PreferencesTooLarge);
            }
            Preferences value = JsonSerializer.Deserialize(payload, ClientJsonContext.Default.Preferences)
                ?? throw new InvalidDataException(Strings.PreferencesInvalidJson);
            if (value.SchemaVersion != ConfigurationSchemaVersions.Preferences)
            {
                throw new InvalidDataException(Strings.PreferencesSchemaMismatch);
            }
            // A file that loads with missing settings or null node selections is rejected.
            if (value.Settings is null || value.NodeSelections?.Any(pair => pair.Value is null) == true)
                throw new InvalidDataException("Imported preferences are incomplete.");
            ValidateNodeDetectionOptions(value.NodeDetectionOptions ?? new NodeDetectionOptions());
            // Older files get their latency settings migrated once, and the flag is set so that a
            // later load skips the migration.
            if (!value.UnifiedLatencyDefaults)
                value = value with
                {
                    Settings = LatencyPolicy.MigrateLegacyDefaults(value.Settings!),
                    UnifiedLatencyDefaults = true
                };
            return value;
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Nothing saved yet.
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not InvalidDataException)
        {
            // Any other failure reads as unreadable data, which UserDataRepair moves aside.
            throw new InvalidDataException(Strings.PreferencesRecoveryWarning, ex);
        }
    }

    internal static (string Group, string Name)? ProjectManagedAutomaticSelection(Dictionary<string, string> choices, NodeGroupState grouping, bool managed, string mode)
    {
        // Returns null unless the profile is managed and in TUN mode, the primary group is manual,
        // and any terminal pin names that group.
        if (!managed || mode != DordatorNaming.ModeTun)
        {
            return null;
        }
        NodeGroupItem? primary = NodeGroupPresentation.Create(grouping, mode, default).Primary;
        if (primary is null || !NodeGroupPresentation.IsManual(primary.Kind)
            || grouping.TerminalTarget is { } pin && pin != primary.Name)
        {
            return null;
        }
        // A valid current choice is kept. Otherwise the first member that is not a known special
        // entry is written into choices.
        if (choices.TryGetValue(primary.Name, out string? current) && primary.Members.Contains(current, StringComparer.Ordinal))
        {
            return null;
        }
        string? candidate = primary.Members.FirstOrDefault(item => !NodeGroupPresentation.IsSystemMember(item));
        if (candidate is null)
        {
            return null;
        }
        choices[primary.Name] = candidate;
        return (primary.Name, candidate);
    }

    void CaptureNodeInventory(NodeGroupState actual, JsonObject? providers = null)
    {
        // Only the live configuration owned by this process is captured.
        if (activeConfiguration is null || !ownsConnection)
        {
            return;
        }
        StoredProfile profile = CurrentProfile;
        OfflineNodeInventory.Metadata metadata = OfflineNodeInventory.Capture(ProfileForLiveInventory(profile), Snapshot.Settings, activeConfiguration, actual, configurationHelpers,
            chainedEntries, providers);
        // A new dictionary replaces the old one, so readers holding the previous reference never
        // see it change.
        nodeInventoryCache = new Dictionary<string, OfflineNodeInventory.Metadata>(nodeInventoryCache, StringComparer.Ordinal)
        {
            [InventoryCacheKey(profile, Snapshot.AutomationAccountIdentity)] = metadata
        };
    }

    NodeSelectionScope CaptureNodeSelectionScope(ClientRequest request)
    {
        StoredProfile profile = CurrentProfile;
        NodeSelectionScope scope = new(
            profile.Id,
            ConfigurationEditing.Revision(profile),
            Snapshot.AutomationAccountIdentity,
            Volatile.Read(ref authenticationIntent),
            Snapshot.NodeInventoryRevision,
            Snapshot.Phase,
            Snapshot.Settings.Mode,
            Interlocked.Read(ref connectionGeneration));
        CheckNodeSelectionScope(scope, request, CancellationToken.None);
        return scope;
    }

    void CheckNodeSelectionScope(NodeSelectionScope scope, ClientRequest request, CancellationToken ct)
    {
        CheckProfileIdentity(scope.Identity, scope.AuthenticationIntent, ct);
        StoredProfile profile = CurrentProfile;
        if (!string.Equals(scope.ProfileId, profile.Id, StringComparison.Ordinal)
            || scope.ProfileRevision != ConfigurationEditing.Revision(profile)
            || scope.InventoryRevision.Length == 0
            || scope.InventoryRevision != Snapshot.NodeInventoryRevision
            || scope.Phase != Snapshot.Phase
            || scope.Mode != Snapshot.Settings.Mode
            || scope.ConnectionGeneration != Interlocked.Read(ref connectionGeneration)
            || request.ExpectedAccountIdentity is not null && request.ExpectedAccountIdentity != scope.Identity
            || request.ExpectedProfileRevision is not null && request.ExpectedProfileRevision != scope.ProfileRevision
            || request.ExpectedInventoryRevision is not null && request.ExpectedInventoryRevision != scope.InventoryRevision)
        {
            throw new InvalidOperationException(Strings.NodeInventoryChanged);
        }
        if (cleanupPending && !ownsConnection || Snapshot.NeedsStopRetry || Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting)
        {
            throw new InvalidOperationException(Strings.LinuxCleanupPending);
        }
        // An automation-context request requires a live connection owned by this process.
        if (request.ExpectedAutomationContext is not null && (!ownsConnection || Snapshot.Phase != ConnectionPhase.Connected))
        {
            throw new InvalidOperationException(Strings.SelectionSessionChanged);
        }
    }

    async Task ApplyManualRouteAsync(GlobalNodePicker.Route route, Action<CancellationToken> check, CancellationToken ct)
    {
        check(ct);
        await new ElevatedLifecycleCoordinator(locks, transactions, link, ownsConnection).ApplyManualRouteAsync(route,
            request => new ElevatedLifecycleRequest(request.Account, request.Profile, request.Settings, request.CheckIdentity.ThrowOnFailure(), request.Phase),
            async context =>
            {
                NodeClient client = new(helper.Value, transactions?.Worker, transactions?.Recovery, context, owner);
                EffectiveConfiguration effective = (activeConfiguration is not null, context as ConnectedTransaction) switch
                {
                    (true, ConnectedTransaction transaction) => transaction.Configuration,
                    (true, _) => throw new InvalidOperationException(Strings.LinuxCleanupPending),
                    _ => await new RuntimeProfileBuilder(configurationTransactions, ConfigurationDirectory)
                        .BuildAsync(context.LifecycleRequest(), ct).ConfigureAwait(false)
                };
                OperationResult targetIdentity = check.ThrowOnFailure();
                // The active configuration is replaced before capture, because capture reads it.
                activeConfiguration = effective.Content;
                lock (rewriteCacheStateLock)
                {
                    _ = Interlocked.Increment(ref nodeSelectionSequence);
                    configurationHelpers = effective.Helpers.ToHashSet(StringComparer.Ordinal);
                    chainedEntries = effective.ChainedEntries.ToHashSet(StringComparer.Ordinal);
                    nodeInventoryCache.Clear();
                }
                try
                {
                    CaptureNodeInventory(await client.GetNodeInventoryAsync(Snapshot.Controller, Snapshot.Secret, BackgroundOrder(), ct).ConfigureAwait(false),
                        link.LastProviderSnapshot.CurrentValue is { } provider ? await client.Runtime.GetProvidersJsonAsync(ct).ConfigureAwait(false) : null);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // If the live inventory fetch fails, the cached inventory is reapplied. A
                    // missing cache entry throws here.
                    OfflineNodeInventory.Metadata metadata = nodeInventoryCache[InventoryCacheKey(CurrentProfile, Snapshot.AutomationAccountIdentity)];
                    lock (rewriteCacheStateLock)
                    {
                        link.ApplyCached(Snapshot.ProfileId, metadata.Names, isoSelections.CurrentValue ?? new Dictionary<string, string>(StringComparer.Ordinal), false);
                    }
                }
                targetIdentity = check.ThrowOnFailure();
                await client.SelectOnlyAsync(route.Group, route.Node, ct).ConfigureAwait(false);
                await Passthrough(route.Node);
                OfflineNodeInventory.Metadata metadataCached = nodeInventoryCache[InventoryCacheKey(CurrentProfile, Snapshot.AutomationAccountIdentity)];
                NodeGroupState selected = new NodeSelectionService(CurrentProfile, Snapshot.AccountScope).OfflineGraph(Snapshot.NodeGroups, route.Group, route.Node);
                ClientSnapshot details = await client.CaptureNodeDetailsAsync(Snapshot with
                {
                    NodeGroups = selected,
                    LastLatency = [.. Snapshot.LastLatency.Where(item => metadataCached.Items.ContainsKey(item.Name))]
                }, metadataCached.Groups, ct).ConfigureAwait(false);
                targetIdentity = check.ThrowOnFailure();
                Publish(details with
                {
                    NodeGroups = selected,
                    LastSelection = route.Title,
                    LastSelectionLogPath = null,
                    Status = route.Message
                });
            }, ct, check).ConfigureAwait(false);
    }

    void AcceptNodeSelection(string key)
    {
        Dictionary<string, long> tickets = new(nodeSelectionTickets, StringComparer.Ordinal);
        // Each accepted key gets the next sequence number, and a copy is swapped in so readers see
        // a consistent map.
        tickets[key] = ++nodeSelectionSequence;
        nodeSelectionTickets = tickets;
    }
}
