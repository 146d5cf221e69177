using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

/// <summary>Decides whether a settings change made without a running core must start the connection again.</summary>
internal static class FreshConnectionStartResultMapper
{
    /// <summary>
    /// A draft while this client's connection is still starting (it has no running core yet): the
    /// start is made again once the change has committed, so it runs with the new settings. Null
    /// otherwise.
    /// </summary>
    internal static FreshConnectionStartDraft? CreateDraft(ClientSnapshot snapshot, string? serverUrl,
        bool ownsConnection, bool hasGeoPlan, string? geoRevision) =>
        ownsConnection && snapshot.Phase == ConnectionPhase.Connecting && snapshot.ProfileId.Length > 0
            ? new FreshConnectionStartDraft(snapshot.ProfileId, serverUrl, hasGeoPlan ? geoRevision : null)
            : null;
}
