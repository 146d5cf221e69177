using Dordator.Shared;

namespace Dordator.Client.Runtime;

/// <summary>
/// What a stop of the core saw: the statistics captured before it, whether the core may still run
/// (the stop left a cleanup or a retry owed) and the rewrite settings the core ran under.
/// </summary>
internal sealed record CoreStopSnapshot(ConnectionCount Statistics, bool CoreMayRun, RewriteSettings Rewrite)
{
    /// <summary>A stop that returned after its token fired counts as aborted.</summary>
    internal void ThrowIfAborted(CancellationToken token) => token.ThrowIfCancellationRequested();
}
