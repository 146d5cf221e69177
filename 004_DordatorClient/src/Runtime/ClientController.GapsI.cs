using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Set by another generation's batch when a manual request for one profile was deferred out of
    /// an all-profiles batch; nothing here defers one, so it stays false.
    /// </summary>
    private bool manualProfileIdBatchDeferred;

    /// <summary>Cleared by .33 when the panel reports configuration safety; nothing reads it.</summary>
    private bool WorkspaceCredentialRetiredSinceHistory;

    /// <summary>
    /// The id of the managed profile of an account scope: the stored managed profile of that scope
    /// keeps its id (one per scope, as .24 finds it); otherwise a new one.
    /// </summary>
    private string ManagedProfileId(string? accountScope) =>
        profiles.FirstOrDefault(p => p.IsManaged && string.Equals(p.AccountScope, accountScope, StringComparison.Ordinal))?.Id
        ?? Guid.NewGuid().ToString("N");

    /// <summary>
    /// One profile's refresh in .48's batch: .21 UpdateProfileAsync with the stored profile as the
    /// one it replaces and the runtime configuration prepared from it.
    /// </summary>
    private Task<ProfileRefreshOutcome> RefreshProfileSnapshotAsync(StoredProfile profile, bool automatic,
        CancellationToken ct) =>
        UpdateProfileAsync(profile, profile, ct, false, p => PrepareRuntimeAsync(p, Snapshot.Settings, ct));
}
