// Configuration edit helpers (ExecuteConfigurationEditAsync, CommitProfileEditAsync): the
// semantic-validation helper and the field audit of a
// configuration request, the provider intervals held across a profile edit, and the profile list
// written entry by entry (ProfileRepository stores the whole list in one write).
namespace Dordator.Client.Runtime;

using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

public sealed partial class ClientController
{
    /// <summary>
    /// The helpers a configuration request can run in place of the field audit: the semantic
    /// validation, in which the core checks the configuration as it would load it
    /// (ConfigurationSemanticValidationRunner).
    /// </summary>
    private enum ConfigurationHelperKind
    {
        SemanticValidation,
    }

    /// <summary>
    /// The helper a request kind names by itself: validating a configuration's semantics is the
    /// semantic validation runner's job; every other kind goes to its handler.
    /// </summary>
    private static ConfigurationHelperKind? KnownConfigurationHelper(ClientRequestKind kind) =>
        kind == ClientRequestKind.ValidateConfigurationSemantics ? ConfigurationHelperKind.SemanticValidation : null;

    /// <summary>
    /// Runs a helper on the selected profile's effective configuration (SemanticValidationInput) and
    /// shows what it reported.
    /// </summary>
    private async Task ExecuteConfigurationHelperAsync(ClientRequest request, StoredProfile selected,
        ConfigurationHelperKind helper, CancellationToken ct)
    {
        CheckConfigurationRequestTarget(request, selected);
        Action checkCommit = CaptureFieldAuditCommitGuard(ct);
        switch (helper)
        {
            case ConfigurationHelperKind.SemanticValidation:
                if (semanticValidationRunner.NeedsCleanup) await semanticValidationRunner.StopAsync(ct);
                IReadOnlyList<string> warnings = await semanticValidationRunner.ValidateAsync(SemanticValidationInput(selected), GeoStore, ct);
                checkCommit();
                Set(Snapshot with { Notice = WithFieldWarnings(L.T("The configuration passed semantic validation"), warnings) });
                return;
            default:
                throw new InvalidOperationException("Unknown configuration helper.");
        }
    }

    /// <summary>
    /// A profile's effective configuration as the semantic validation takes it: a copy (so the
    /// profile's own configuration is left unchanged) with the geo resources the settings resolve.
    /// </summary>
    private JsonObject SemanticValidationInput(StoredProfile profile)
    {
        var configuration = (JsonObject)ConfigurationFieldAuditPlan.Create(profile, Snapshot.Settings, null).Inputs
            .Single(i => i.IsEffective).Configuration.DeepClone();
        configuration[GeoResourceKeys.GeoResources] = GeoResourceSources.Resolve(configuration, Snapshot.Settings.GeoUrls).ConfigurationMapping();
        return configuration;
    }

    /// <summary>
    /// The field audit of the selected profile (AuditProfileFieldsAsync, the field audit runner);
    /// its warnings are shown, an error is thrown.
    /// </summary>
    private async Task ExecuteFieldAuditAsync(ClientRequest request, StoredProfile selected, CancellationToken ct)
    {
        CheckConfigurationRequestTarget(request, selected);
        Action checkCommit = CaptureFieldAuditCommitGuard(ct);
        string[] warnings = await AuditProfileFieldsAsync(selected, Snapshot.Settings, ct, null);
        checkCommit();
        Set(Snapshot with { Notice = WithFieldWarnings(L.T("The configuration fields were checked"), warnings) });
    }

    /// <summary>A request that names a profile must name the selected one.</summary>
    private void CheckConfigurationRequestTarget(ClientRequest request, StoredProfile selected)
    {
        if (request.Id is { } id && id != selected.Id ||
            request.ExpectedAccountIdentity is { } identity && identity != Snapshot.AutomationAccountIdentity)
            throw new InvalidOperationException(L.T("The selected profile changed. Refresh and try again."));
    }

    /// <summary>
    /// The provider intervals as they stood before an edit of the profile they run for; null when
    /// no edit holds any back.
    /// </summary>
    private KeyValuePair<ProviderSourceId, ProviderIntervalEntry>[]? providerEditHold;

    /// <summary>
    /// What an edit does to the provider intervals of a running profile: rejected (nothing is
    /// saved) while a provider it changes is refreshing; Commit ends the hold once it is stored.
    /// </summary>
    private sealed class ProviderRunUpdate(bool rejected, string[] warnings, Action commit)
    {
        internal bool Rejected => rejected;
        internal string[] Warnings => warnings;
        internal void Commit() => commit();
    }

    /// <summary>
    /// Holds back the interval entries of the providers an edit changes or removes, when the
    /// edited profile is the one the provider monitor runs for, so the monitor does not refresh a
    /// declaration the edit replaces. Other profiles have no intervals running: nothing to do.
    /// </summary>
    private Task<ProviderRunUpdate> PrepareProviderEdit(StoredProfile prepared, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return Task.FromCanceled<ProviderRunUpdate>(ct);
        ProviderRunUpdate unchanged = new(false, [], () => { });
        lock (nodeSourceRefreshLock)
        {
            providerEditHold = null;
            if (providerIntervalProfile is not { } active || active.Id != prepared.Id || providerIntervals.Count == 0)
                return Task.FromResult(unchanged);
            JsonObject source = ProfilePreparation.ParseImport(prepared.Content);
            var changed = providerIntervals.Where(pair => !(source[pair.Key.Section] is JsonObject named
                && named[pair.Key.Name] is JsonObject declaration
                && JsonNode.DeepEquals(declaration, pair.Value.Declaration))).ToArray();
            if (changed.Length == 0) return Task.FromResult(unchanged);
            providerEditHold = providerIntervals.ToArray();
            if (changed.Any(pair => pair.Value.InFlight))
                return Task.FromResult(new ProviderRunUpdate(true,
                    [L.T("A provider of this configuration is refreshing; the configuration was not saved. Save it again once the refresh finishes.")],
                    () => { }));
            foreach (var pair in changed) providerIntervals.Remove(pair.Key);
            return Task.FromResult(new ProviderRunUpdate(false, [], () =>
            {
                lock (nodeSourceRefreshLock) providerEditHold = null;
            }));
        }
    }

    /// <summary>Puts back the interval entries an edit held back (a rejected or failed edit).</summary>
    private void RestoreProviderIntervals()
    {
        lock (nodeSourceRefreshLock)
        {
            if (providerEditHold is not { } held) return;
            providerEditHold = null;
            providerIntervals.Clear();
            foreach (var pair in held) providerIntervals[pair.Key] = pair.Value;
        }
        WakeProviderMonitor();
    }

    /// <summary>
    /// Hands the intervals as the edit left them to the provider monitor, which schedules from
    /// them. The entries live in memory and their fetch times in the provider material cache,
    /// which each refresh commits (PublishProviderCacheAsync), so nothing else is written here.
    /// </summary>
    private Task PersistProviderIntervals(CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return Task.FromCanceled(ct);
        WakeProviderMonitor();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lets work finish in the background: a failure there is recorded and shown as the given
    /// notice, never thrown to the caller that started it; a cancelled run says nothing.
    /// </summary>
    private void RunTask(Task work, string failureNotice)
    {
        _ = Observe();

        async Task Observe()
        {
            try { await work.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception error)
            {
                if (disposing) return;
                RecordOperationFailure(error);
                Set(Snapshot with { Notice = L.T(failureNotice) }, true);
            }
        }
    }

    /// <summary>
    /// The node selections a profile holds (SelectionKey: profile Id, account scope, then the
    /// group), each as the key's tail and the node; a replacement under another Id keeps them.
    /// </summary>
    private IReadOnlyList<(string?[] Tail, string Node)> InheritedGroupMemberships(StoredProfile previous)
    {
        List<(string?[] Tail, string Node)> inherited = [];
        foreach (var (key, node) in nodeSelections ?? [])
        {
            string?[]? parts;
            try { parts = JsonSerializer.Deserialize<string?[]>(key); }
            catch (JsonException) { continue; }
            if (parts is { Length: > 2 } && parts[0] == previous.Id && parts[1] == previous.AccountScope)
                inherited.Add((parts[2..], node));
        }
        return inherited;
    }

    /// <summary>
    /// Stores an edited profile under its unchanged Id; the list is written as the caller leaves
    /// it in memory afterwards (the edited entry last).
    /// </summary>
    private async Task<StoredProfile> StoreProfileEntryAsync(StoredProfile profile, CancellationToken ct)
    {
        if (!profiles.Any(p => p.Id == profile.Id)) throw new InvalidOperationException(L.T(Strings.NoConfigurationSelected));
        await repository.SaveAsync([.. profiles.Where(p => p.Id != profile.Id), profile], ct);
        return profile;
    }

    /// <summary>
    /// Stores a profile under a new Id beside the profiles in memory, and gives it the node
    /// selections it inherits. A selection that cannot be saved stays in effect for the session
    /// (as a node selection does), since the profile itself is already stored.
    /// </summary>
    private async Task<StoredProfile> CreateProfileEntryAsync(StoredProfile profile,
        IReadOnlyList<(string?[] Tail, string Node)> memberships, CancellationToken ct)
    {
        if (profiles.Any(p => p.Id == profile.Id))
            throw new InvalidOperationException(L.T("A configuration with this Id already exists"));
        await repository.SaveAsync([.. profiles, profile], ct);
        if (memberships.Count == 0) return profile;
        Dictionary<string, string> next = new(nodeSelections ?? [], StringComparer.Ordinal);
        foreach (var (tail, node) in memberships)
            next[JsonSerializer.Serialize(new string?[] { profile.Id, profile.AccountScope }.Concat(tail).ToArray())] = node;
        nodeSelections = next;
        try { await SavePreferencesAsync(ct, nodeSelections: next); }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            RecordOperationFailure(error);
        }
        return profile;
    }

    /// <summary>
    /// Removes a profile from the store once its replacement is stored; the replacement stays, last.
    /// </summary>
    private Task DeleteProfileEntryAsync(string id, StoredProfile replacement, CancellationToken ct) =>
        repository.SaveAsync([.. profiles.Where(p => p.Id != id && p.Id != replacement.Id), replacement], ct);
}
