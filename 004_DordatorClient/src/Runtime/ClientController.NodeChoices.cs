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

// Node selection keys, the saved preferences read, the managed automatic selection, the node
// inventory capture and the selection checks.
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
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

    void AcceptNodeSelection(string key)
    {
        Dictionary<string, long> tickets = new(nodeSelectionTickets, StringComparer.Ordinal);
        // Each accepted key gets the next sequence number, and a copy is swapped in so readers see
        // a consistent map.
        tickets[key] = ++nodeSelectionSequence;
        nodeSelectionTickets = tickets;
    }
}
