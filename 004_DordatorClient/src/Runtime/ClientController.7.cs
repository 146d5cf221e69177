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

    Dictionary<string, string> ChoicesForMetadata(StoredProfile profile, OfflineNodeInventory.Metadata metadata) =>
        metadata.Groups.Select(g => g.Item.Name).Where(selectedNodeGroups.ContainsKey)
            .ToDictionary(g => g, g => selectedNodeGroups.TryGetValue(g, out string? key) && key == SelectionKey(profile, g) ? Dordator.Client.Core.DomainText.CanonicalCor.Connection(profile.ManualNodeOrder, g) : Dordator.Client.Core.DomainText.CanonicalCor.Connection(profile.ManualNodeOrder, g, metadata.Groups.First(group => string.Equals(group.Item.Name, g, StringComparison.Ordinal)).Primary), StringComparer.Ordinal);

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

}
