/*
 * Refreshes the server-managed configuration, reloads the account section, reads profile files and
 * applies a manual route on the core for the current automation account. Before each await, the
 * async paths capture the account identity and the authenticationIntent counter, and sometimes the
 * geo revision. After the await they compare these again, and a mismatch or disposal makes them
 * return or cancel without publishing. State changes go out as copies of the snapshot, built with
 * `with` expressions and passed to Publish. Node-selection state and the inventory cache are
 * changed under rewriteCacheStateLock.
 */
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
using Dordator.Client.Backend;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using IOPath = System.IO.Path;
using IONetworkInformation = System.Net.NetworkInformation;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Fetches the client configuration, applies it through ApplyManagedConfiguration, runs the
    /// result through ApplySettings, persists preferences and then finishes through
    /// CompleteManagedConfigurationAsync. The loading flag is published with the previous warning
    /// cleared before anything is awaited.
    /// </summary>
    async Task RefreshManagedConfigurationAsync(CancellationToken ct)
    {
        string expectedIdentity = Snapshot.AutomationAccountIdentity;
        // The intent is read with Volatile.Read so the later comparisons see the value other
        // threads wrote, not a cached one.
        long expectedIntent = Volatile.Read(ref authenticationIntent);
        Publish(Snapshot with { ManagedConfigurationLoading = true, ManagedConfigurationWarning = null });
        try
        {
            JsonElement? definition = null;
            try
            {
                // A missing backend throws inside this inner try. It ends up as a published
                // warning instead of leaving the method.
                Task<JsonElement> fetch = (backend ?? throw new InvalidOperationException(Strings.AccountDataUnavailable)).ClientConfigurationAsync(ct);
                definition = await fetch.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure except cancellation clears the loading flag and shows the exception
                // message as a warning. The definition stays null, so the method ends at the null
                // check below without publishing a second time.
                Publish(Snapshot with { ManagedConfigurationLoading = false, ManagedConfigurationWarning = ex.Message });
            }
            // If the account changed, the intent counter moved or disposal began, the method
            // returns without touching the snapshot, whatever it got back.
            if (!string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                || Volatile.Read(ref authenticationIntent) != expectedIntent || disposing)
            {
                return;
            }
            if (definition is null)
            {
                // This is reached when the fetch gave no value without throwing. The loading flag
                // is cleared only if it is still set.
                if (Snapshot.ManagedConfigurationLoading)
                {
                    Publish(Snapshot with { ManagedConfigurationLoading = false });
                }
                return;
            }
            ConnectionPhase phase = Snapshot.Phase;
            // The definition is applied only while the client is loaded and idle: Disconnected or
            // Faulted, no cleanup pending and no node detection session. Otherwise the definition
            // is dropped and preferences are saved in the background with no cancellation; that
            // task is discarded.
            if (!loaded || phase is not (ConnectionPhase.Disconnected or ConnectionPhase.Faulted) || cleanupPending || nodeDetectionSession is not null)
            {
                Publish(Snapshot with { ManagedConfigurationLoading = false });
                _ = SavePreferencesAsync(CancellationToken.None);
                return;
            }
            // A null managedResolution throws here. The general catch at the end reports it as a
            // failed refresh if the scope still matches.
            ApplyManagedConfiguration(managedResolution ?? throw new InvalidOperationException(Strings.AccountDataUnavailable), definition.Value);
            // Goes through the normal ApplySettings request, so managed values get the same
            // validation as user edits.
            await ExecuteAsync(new ClientRequest(ClientAction.ApplySettings) { Settings = Snapshot.Settings, ExpectedAccountIdentity = Snapshot.AutomationAccountIdentity }, ct).ConfigureAwait(false);
            // ExecuteAsync can await for a while, so the scope is checked again before anything is
            // persisted.
            if (!string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                || Volatile.Read(ref authenticationIntent) != expectedIntent || disposing)
            {
                return;
            }
            // The core revision of the profile and settings is taken after ApplySettings has run.
            // The beforeNotify check compares against it, so any edit made while saving turns into
            // a conflict.
            string settingsRevision = SettingsChangePolicy.CoreRevision(CurrentProfile, Snapshot.Settings);
            // The preferences are written under their own write lock; a scope that has gone stale
            // or settings that changed since the capture refuse the write, which is raised as a
            // settings conflict and reported through the catch below.
            await SavePreferencesAsync(ct, beforeNotify: () =>
            {
                if (!string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                    || Volatile.Read(ref authenticationIntent) != expectedIntent || disposing
                    || SettingsChangePolicy.CoreRevision(CurrentProfile, Snapshot.Settings) != settingsRevision)
                {
                    throw new InvalidOperationException(Strings.SettingsConflict);
                }
            }).ConfigureAwait(false);
            // Success completes with a null message.
            await CompleteManagedConfigurationAsync(expectedIdentity, null, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a failed refresh only when the client is not disposing,
            // no cleanup is pending and the scope is unchanged. Completion runs unawaited with
            // CancellationToken.None, so a cancelled token cannot cut it short.
            if (!disposing && !cleanupPending
                && string.Equals(Snapshot.AutomationAccountIdentity, expectedIdentity, StringComparison.Ordinal)
                && Volatile.Read(ref authenticationIntent) == expectedIntent)
            {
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

    /// <summary>
    /// Decodes an execution status from the request text and applies it when its account and run id
    /// match the snapshot. After that, only read-only actions for the expected account go on to
    /// probe a provider or reload account data.
    /// </summary>
    async Task LoadAccountSectionAsync(ClientRequest request, CancellationToken ct)
    {
        Execution.AccountStatus? status = MemoryDecoder.ExecutionStatus(request.Text);
        if (string.Equals(Snapshot.AutomationAccountIdentity, status?.AccountIdentity, StringComparison.Ordinal)
            && Snapshot.ExecutionRunId == status?.RunId)
        {
            Publish(ClientSnapshot.ApplyExecutionStatus(Snapshot, status));
        }
        string action = request.Action.ToString();
        // readOnlyAction is matched against the enum name of the action, compared as a string.
        if (!readOnlyAction.Contains(action)
            || !string.Equals(request.ExpectedAccountIdentity, Snapshot.AutomationAccountIdentity, StringComparison.Ordinal))
        {
            return;
        }
        // Loading an inventory or testing the quick panel first cancels the quick-panel run named
        // by the request's run id, given as a "D" format GUID.
        if ((string.Equals(action, ClientAction.LoadNodeInventory.ToString(), StringComparison.Ordinal)
                || string.Equals(action, ClientAction.TestQuickPanel.ToString(), StringComparison.Ordinal))
            && nodeDetectionRunner is IQuickPanelCancellationTarget quickTarget
            && request.NodeDetectionRunId?.ToString("D") is string runId
            && Guid.TryParseExact(runId, "D", out Guid activeRunId))
        {
            try
            {
                // Only IO and access failures are turned into a notice. Other exceptions propagate
                // and stop the load.
                quickTarget.CancelRun(activeRunId);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Publish(Snapshot with { Notice = Strings.QuickPanelHelperFailure });
            }
        }
        if (string.Equals(action, ClientAction.ProbeProvider.ToString(), StringComparison.Ordinal))
        {
            // The provider is found by an id equal to request.Text, with null treated as empty. It
            // must belong to the expected account. A missing provider or a null probe result ends
            // the call.
            if (Snapshot.Providers.FirstOrDefault(provider => string.Equals(provider.Id, request.Text ?? "", StringComparison.Ordinal)) is not { } provider || provider.AccountIdentity != request.ExpectedAccountIdentity || await ProviderProbeService.ProbeAsync(provider, Snapshot.Settings, ct).ConfigureAwait(false) is not { } probe)
            {
                return;
            }
            // After the probe, the result is discarded if the account changed or the provider
            // entry now has a different revision, meaning it was replaced during the probe.
            if (!string.Equals(Snapshot.AutomationAccountIdentity, request.ExpectedAccountIdentity, StringComparison.Ordinal)
                || Snapshot.Providers.Any(item => string.Equals(item.Id, provider.Id, StringComparison.Ordinal) && item.Revision != provider.Revision))
            {
                return;
            }
            // Only the probed provider is rewritten. Reachable maps to Fresh, otherwise Error.
            // Null probe fields keep the old values, so a probe with Users null and Expires set
            // keeps the users and replaces the expiry. LastSynchronized moves only when usage came
            // back.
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
        // The backend and session instances are captured so the later ReferenceEquals checks can
        // tell whether either was swapped during the load.
        string identity = Snapshot.AutomationAccountIdentity;
        ManagedClient? apiBase = backend;
        PanelSession? accountId = accountSession;
        if (apiBase is null || accountId is null)
        {
            return;
        }
        long intent = Volatile.Read(ref authenticationIntent);
        string geoRevision = Snapshot.GeoResources?.Revision ?? "";
        // With no geo resources the origin is empty and the reload check is skipped. With a
        // revision such as "r1", the current geoRuntimeFingerprint is recorded, and if it differs
        // after the first load the data is read once more.
        string originGeoRevision = geoRevision.Length == 0 ? "" : geoRuntimeFingerprint;
        // The account section is read through the panel client with the held session: the
        // account and its subscription.
        async Task<(PanelAccount Section, PanelSubscription? Subscription)> LoadDataAsync()
        {
            // Account and subscription are read one after the other with the same session object.
            PanelAccount section = await apiBase.AccountAsync(accountId, ct).ConfigureAwait(false);
            return (section, await apiBase.SubscriptionAsync(accountId, ct).ConfigureAwait(false));
        }
        (PanelAccount Section, PanelSubscription? Subscription) result = await LoadDataAsync().ConfigureAwait(false);
        // If the decoded status for the current run is Saving, Completed, Failed or
        // AuthenticationExpired, the freshly loaded data is dropped.
        if (status?.State is ExecutionState.Saving or ExecutionState.Completed or ExecutionState.Failed or ExecutionState.AuthenticationExpired
            && Snapshot.ExecutionRunId == status.RunId)
        {
            return;
        }
        if (originGeoRevision.Length > 0 && !string.Equals(geoRuntimeFingerprint, originGeoRevision, StringComparison.Ordinal))
        {
            result = await LoadDataAsync().ConfigureAwait(false);
        }
        // Managed access is set only when a subscription came back and a session is still held.
        if (result.Subscription is not null && accountSession is not null)
        {
            // Account data is published only when the access is taken under the session it was
            // read with. Otherwise the snapshot keeps its previous section.
            if (!ReferenceEquals(apiBase, backend) || !ReferenceEquals(accountId, accountSession)
                || !string.Equals(Snapshot.AutomationAccountIdentity, identity, StringComparison.Ordinal)
                || Volatile.Read(ref authenticationIntent) != intent)
            {
                return;
            }
            SetManagedAccess(result.Section, result.Subscription);
        }
        // Presentation runs under the lock. For RefreshNodeProviders it is applied only when the
        // snapshot is managed.
        lock (rewriteCacheStateLock)
        {
            if (string.Equals(Snapshot.AutomationAccountIdentity, identity, StringComparison.Ordinal)
                && Volatile.Read(ref authenticationIntent) == intent
                && (!string.Equals(action, ClientAction.RefreshNodeProviders.ToString(), StringComparison.Ordinal) || Snapshot.IsManaged))
            {
                ApplyAccountPresentation(result.Section);
                // The time uses the current culture's short time pattern.
                Publish(Snapshot with { LastUpdated = $"Account data refreshed · {DateTime.Now:t}" });
            }
        }
    }

    /// <summary>
    /// Imports the file in non-manual mode and ignores any draft passed to the callback, all
    /// wrapped in WithMrsPreparationAsync.
    /// </summary>
    Task<string> ReadProfileFileAsync(string file, CancellationToken ct)
        => WithMrsPreparationAsync(ct => InternalImportConfigurationAsync(file, false, static _ => { }, ct), ct);

    /// <summary>
    /// Collects the draft through the import callback. A change of account, geo revision or intent,
    /// or the start of disposal, during the import raises OperationCanceledException carrying ct
    /// instead of returning the draft.
    /// </summary>
    async Task<ManualImportDraft> ReadManualProfileFileAsync(string file, CancellationToken ct, bool manual = true)
    {
        string accountIdentity = Snapshot.AutomationAccountIdentity;
        string geoRevision = Snapshot.GeoResources?.Revision ?? "";
        long intent = Volatile.Read(ref authenticationIntent);
        ManualImportDraft? draft = null;
        await InternalImportConfigurationAsync(file, manual, found => draft = found, ct).ConfigureAwait(false);
        if (!string.Equals(Snapshot.AutomationAccountIdentity, accountIdentity, StringComparison.Ordinal)
            || !string.Equals(Snapshot.GeoResources?.Revision ?? "", geoRevision, StringComparison.Ordinal)
            || Volatile.Read(ref authenticationIntent) != intent || disposing)
        {
            throw new OperationCanceledException(ct);
        }
        return draft!;
    }

    /// <summary>
    /// Maps each metadata group whose name is in selectedNodeGroups to a target. The saved
    /// selection is used when its stored key equals SelectionKey for this profile and a current
    /// selection exists, and the group's own Selected item is used otherwise. Both pass through
    /// TargetLookup. Groups without an entry are left out, and duplicate group names make
    /// ToDictionary throw ArgumentException.
    /// </summary>
    Dictionary<string, string> ChoicesForMetadata(StoredProfile profile, OfflineNodeInventory.Metadata metadata) =>
        metadata.Groups.Select(g => g.Item.Name).Where(selectedNodeGroups.ContainsKey)
            .ToDictionary(g => g, g => selectedNodeGroups.TryGetValue(g, out string? key) && key == SelectionKey(profile, g) && CurrentNodeSelections(profile, [.. metadata.Groups.Select(group => group.Item)]).TryGetValue(g, out string? saved) ? TargetLookup(metadata)(g, saved) : TargetLookup(metadata)(g, metadata.Groups.First(group => string.Equals(group.Item.Name, g, StringComparison.Ordinal)).Item.Selected), StringComparer.Ordinal);

    /// <summary>
    /// check is called before and after each awaited step, so the route can be stopped between
    /// them.
    /// </summary>
    async Task ApplyManualRouteAsync(GlobalNodePicker.Route route, Action<CancellationToken> check, CancellationToken ct)
    {
        check(ct);
        // The route is applied on the core this client runs through the service: the running
        // configuration when this client owns the connection, else the profile prepared afresh.
        string effective = (activeConfiguration.Length > 0, ownsConnection) switch
        {
            (true, true) => activeConfiguration,
            (true, _) => throw new InvalidOperationException(Strings.LinuxCleanupPending),
            _ => await PrepareRuntimeAsync(CurrentProfile, Snapshot.Settings, ct).ConfigureAwait(false)
        };
        check(ct);
        // activeConfiguration is replaced only after the check following preparation has passed. A
        // configuration that exists but is not owned throws before this point.
        activeConfiguration = effective;
        lock (rewriteCacheStateLock)
        {
            // The selection sequence is incremented and the inventory cache cleared under one
            // lock, so the two change together.
            _ = Interlocked.Increment(ref nodeSelectionSequence);
            nodeInventoryCache.Clear();
        }
        try
        {
            // The refresh is called through the interface's explicit implementation. On any
            // failure except cancellation, the cached metadata for this profile and account is
            // captured instead, with a null terminal target stored as empty.
            await ((IClientController)this).RefreshNodesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            OfflineNodeInventory.Metadata metadata = nodeInventoryCache[InventoryCacheKey(CurrentProfile, Snapshot.AutomationAccountIdentity)];
            lock (rewriteCacheStateLock)
            {
                CaptureNodeInventory(new NodeGroupState([.. metadata.Groups.Select(group => group.Item)], metadata.RuleTargets, metadata.TerminalTarget ?? ""));
            }
        }
        check(ct);
        // Once the route is selected on the core, the snapshot records route.Member as the
        // selected node.
        await SelectRouteOnCoreAsync(route, check, ct).ConfigureAwait(false);
        check(ct);
        Publish(Snapshot with
        {
            SelectedNode = route.Member
        });
    }

}
