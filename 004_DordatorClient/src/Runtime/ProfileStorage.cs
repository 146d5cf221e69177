namespace Dordator.Client.Runtime;

/// <summary>
/// Reserved profile ids of another storage model (staging, starting, current, current-node
/// profiles). This storage model reserves none (profile ids are GUIDs), so the ids are null and
/// equal no stored profile's id.
/// </summary>
internal static class ProfileStorage
{
    internal const string? StagingProfileId = null;
    internal const string? StartingProfileId = null;
    internal const string? CurrentProfileId = null;
    internal const string? CurrentNodeProfileId = null;
}
