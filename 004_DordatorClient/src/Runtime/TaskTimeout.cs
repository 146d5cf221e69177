namespace Dordator.Client.Runtime;

/// <summary>Bounds of the controller's waits on its own background work.</summary>
internal static class TaskTimeout
{
    /// <summary>How long a stop waits for a background run to wind down before giving up on it.</summary>
    internal static readonly TimeSpan RejectionCleanup = TimeSpan.FromSeconds(10);
}
