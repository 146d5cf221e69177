using System.Text.Json;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>Run after a proxy recovery, when set, to drop what was assumed about local endpoints.</summary>
    private Action? invalidateAssumedLoopbackEndpoints;

    /// <summary>Whether the state holds an earlier reading of the target under the policy test URL.</summary>
    private static bool HasPreviousLatency(LatencyState state, NodeInventoryTarget target) =>
        state.Readings.ContainsKey((target.Id, state.TestUrl(null)));

    /// <summary>The earlier reading of the target under the policy test URL.</summary>
    private static (int, DateTimeOffset, bool) PreviousLatency(LatencyState state, NodeInventoryTarget target) =>
        state.Readings[(target.Id, state.TestUrl(null))];

    /// <summary>
    /// A target is tried again when its measurement failed and it had no earlier reading, or an
    /// earlier one that succeeded.
    /// </summary>
    private static bool NeedsLatencyRetry(NodeInventoryTarget target, Dictionary<string, int> first,
        Dictionary<string, (int, DateTimeOffset, bool)> old) =>
        first.TryGetValue(target.Id, out var delay) && delay <= 0 &&
        (!old.TryGetValue(target.Id, out var before) || before.Item1 > 0);

    /// <summary>
    /// Measures the targets, at most <see cref="Product.LatencyConcurrency"/> at once, through the
    /// running core or the session's probe, and records each reading while the run is still
    /// current. A failed try leaves an earlier reading in place. The results (delay by target id,
    /// -1 for a failure) start from <paramref name="previous"/>.
    /// </summary>
    private async Task<Dictionary<string, int>> MeasureLatencyBatchAsync(
        IReadOnlyList<NodeInventoryTarget> targets,
        LatencyState state,
        string testUrl,
        OfflineLatencySession? session,
        string profileId,
        long generation,
        Dictionary<string, (int, DateTimeOffset, bool)> old,
        Dictionary<string, int>? previous,
        CancellationToken ct)
    {
        var results = new Dictionary<string, int>(previous ?? [], StringComparer.Ordinal);
        await Parallel.ForEachAsync(
            targets,
            new ParallelOptions { MaxDegreeOfParallelism = Product.LatencyConcurrency, CancellationToken = ct },
            async (target, token) =>
            {
                var delay = await MeasureTargetAsync(target, state.Policy, testUrl, session?.Id, token);
                await operation.WaitAsync(token);
                try
                {
                    if (session is null)
                    {
                        if (!IsCurrentLatency(profileId, state, generation, token))
                            throw new OperationCanceledException(token);
                    }
                    else
                    {
                        CheckLatencyScope(session.Scope, null, token);
                    }
                    results[target.Id] = delay;
                    if (delay > 0 || !old.ContainsKey(target.Id))
                        state.Readings[(target.Id, testUrl)] = (delay, DateTimeOffset.UtcNow, false);
                    testingNodes.Remove(target.Id);
                    Set(Snapshot, false);
                }
                finally
                {
                    operation.Release();
                }
            });
        return results;
    }

    /// <summary>
    /// Writes the preferences of <paramref name="value"/> with the node choices and latency history
    /// cutoff given into the preferences folder; <paramref name="validateCommit"/> runs just before.
    /// </summary>
    private async Task WriteProviderPreferencesAsync(
        string folder,
        bool? quickStartCompleted,
        Dictionary<string, string> selectedNodes,
        ClientSnapshot value,
        DateTimeOffset cutoff,
        Action? validateCommit,
        CancellationToken ct)
    {
        var preferences = new Preferences(value.ProfileId, value.IsGuest, value.Settings,
            quickStartCompleted ?? value.QuickStartCompleted,
            new Dictionary<string, string>(selectedNodes, StringComparer.Ordinal),
            value.NodeDetectionOptions, true, cutoff);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(preferences, ClientJsonContext.Default.Preferences);
        validateCommit?.Invoke();
        await DiagnosticsJournal.AtomicWriteAsync(Path.Combine(folder, SettingsFile), bytes, ct);
    }
}
