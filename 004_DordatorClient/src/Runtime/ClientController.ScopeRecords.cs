using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// Authentication, local storage, groups, nodes, settings, testing, updates, and diagnostics for the visual client.
/// </summary>
public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// Asks the service to remove a group member through the same authenticated request path.
    private Task RemoveGroupMemberAsync(string group, string member, CancellationToken token)
    {
        // The group name goes into the query string, so it is escaped; the member travels in the
        // JSON body instead and needs no escaping.
        string path = "/api/channels/members/remove?name=" + Uri.EscapeDataString(group);
        return service.SendAsync(new ServiceRequest(
            ServiceAction.Patch, null, path, JsonSerializer.Serialize(new { member })), token);
    }

    /// Prevents queued work from acting after disposal or intentional backend shutdown.
    private bool Accepting()
    {
        // Both conditions must hold: disposal alone, or a cancelled stopping token alone, is
        // enough to refuse new work.
        return !disposing && !stopping.IsCancellationRequested;
    }

    /// Switches to another profile and clears the nodes that belonged to the previous one.
    private void SelectProfile(string id)
    {
        // Nodes, grouping and the selected node all belong to the old profile and are cleared
        // together, so none of them outlives the switch. The false argument is passed through to
        // Set unchanged.
        Set(Snapshot with { ProfileId = id, Nodes = [], NodeGrouping = null,
            SelectedNode = null }, false);
        UpdateProfiles();
    }

    /// Replaces a stored profile only when the exact captured instance is still present.
    private void UpdateProfile(StoredProfile from, StoredProfile to, ref ProfileWriteContext state)
    {
        int slot = profiles.IndexOf(from);
        // The profile list has changed since the caller captured it. Cancelling here stops the
        // write from landing on the wrong slot or bringing back a removed profile.
        if (slot < 0) throw new OperationCanceledException("Profile changed.", state.ct);
        // A new list is built before the slot is replaced, so anyone still holding the old list
        // never sees a partial change.
        profiles = [.. profiles];
        profiles[slot] = to;
        UpdateProfiles();
    }

    /// Returns the request route memory.
    private RequestRouteMemory SessionRoutes() => requestRoutes;

    /// Captures the client, intent, account identity, and session policy of one authentication attempt.
    private sealed record AuthenticationScope(ManagedClient Client, long Intent, string AccountIdentity,
        RememberedSessionPolicy Policy)
    {
        /// <summary>The backend scope the authentication was captured under.</summary>
        internal string BackendScope => Policy.Scope;
        /// <summary>The account scope current when the authentication was captured.</summary>
        internal string? AccountScope { get; init; }
    }

    /// Reports whether the session is remembered, with an optional warning. Applied is false when
    /// the choice was dropped because the sign-in it belonged to is no longer current.
    private sealed record RememberResult(bool Remember, string? Warning, bool Applied = true)
    {
        internal static readonly RememberResult Saved = new(true, null);
        internal static readonly RememberResult Cleared = new(false, null);
        internal static readonly RememberResult Ignored = new(false, null, false);
        internal static readonly RememberResult Unavailable = new(false, L.T(L.SignInNotRemembered));
    }

    /// Describes the Windows service's product, application id, scope, and discovery sources.
    private sealed record WindowsServiceConfiguration(string Product, string ApplicationId, string Scope, string[] DiscoverySources);

    /// Groups persisted settings that establish the profile and identity before the first render.
    private sealed record Preferences(string ProfileId, bool IsGuest, ClientSettings Settings,
                                      bool QuickStartCompleted = false,
                                      Dictionary<string, string>? NodeSelections = null,
                                      NodeDetectionOptions? NodeDetectionOptions = null,
                                      bool UnifiedLatencyDefaults = false,
                                      DateTimeOffset LatencyHistoryAfter = default,
                                      int SchemaVersion = ConfigurationSchemaVersions.Preferences);

    /// Carries the identity, preference, profile, and route context that a folder import or export must revalidate.
    private sealed partial record FolderSyncScope(StoredProfile[] Profiles, ClientSettings Settings,
                                          RewriteSettings Rewrite, string SelectedId, string AccountScope,
                                          string AccountIdentity, long Generation, string Directory,
                                          string DeviceId, NodeDetectionOptions? Detection);
}
