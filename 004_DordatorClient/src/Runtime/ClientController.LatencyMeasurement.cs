/*
 * Measures node latency in up to two passes and saves provider preferences, resetting latency data
 * when the test URL or timeout changes. Measurement checks scope and snapshots prior results under
 * the operation lock, runs a first batch, then retries selected targets after a short delay.
 * Saving writes preferences through the repair writer with a history cutoff that moves to the
 * current time only when the latency settings differ from the last saved pair.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using Task = System.Threading.Tasks.Task;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : Dordator.Client.UI.IClientController, IAsyncDisposable
{
    private async Task MeasureLatencyAsync(
        string profileId,
        LatencyState state,
        long generation,
        OfflineLatencySession? session,
        string testUrl,
        IReadOnlyList<NodeInventoryTarget> targets,
        CancellationToken ct)
    {
        Dictionary<string, (int, DateTimeOffset, bool)> old;
        // The scope check and the snapshot of previous results run under the operation lock, which
        // is released before any measurement batch starts.
        await operation.WaitAsync(ct);
        try
        {
            if (session is null)
            {
                if (!IsCurrentLatency(profileId, state, generation, ct))
                    throw new OperationCanceledException(ct);
            }
            else
            {
                CheckLatencyScope(session.Scope, null, ct);
            }
            // Only targets with a prior result are kept, keyed by ordinal id; duplicate ids would
            // make ToDictionary throw.
            old = targets
                .Where(t => HasPreviousLatency(state, t))
                .ToDictionary(t => t.Id, t => PreviousLatency(state, t), StringComparer.Ordinal);
        }
        finally
        {
            operation.Release();
        }
        var first = await MeasureLatencyBatchAsync(targets, state, testUrl, session, profileId, generation, old, null, ct);
        var retry = targets.Where(t => NeedsLatencyRetry(t, first, old)).ToArray();
        if (retry.Length == 0)
            return;
        // The retry pass receives the first results and starts after 350 ms; cancellation during
        // the wait throws.
        await Task.Delay(350, ct);
        await MeasureLatencyBatchAsync(retry, state, testUrl, session, profileId, generation, old, first, ct);
    }

    public async Task SaveProviderPreferencesAsync(
        bool? quickStartCompleted,
        Dictionary<string, string> selectedNodes,
        CancellationToken ct,
        ClientSnapshot? source = null,
        Action? validateCommit = null)
    {
        await LoadNodeSelectionsAsync(false, ct);
        var value = source ?? Snapshot;
        var currentLatency = (value.Settings.TestUrl, value.Settings.TestTimeoutMs);
        var first = currentLatency != savedLatencySettings;
        // With the same URL and timeout, the existing cutoff is kept.
        var cutoff = first ? DateTimeOffset.UtcNow : latencyHistoryAfter;
        await UserDataRepair.WriteAsync(ConfigurationDirectory, Strings.PreferencesFolderName,
            content => WriteProviderPreferencesAsync(content, quickStartCompleted, selectedNodes, value, cutoff, validateCommit, ct),
            ct, repairStartupPreferenceLock, repairStartupPreferenceLock);
        // Cleared once the write returns, so later saves pass false.
        repairStartupPreferenceLock = false;
        // Saved settings and cutoff change only after the write completes; running tests are
        // cancelled and every latency state is invalidated.
        if (first)
        {
            savedLatencySettings = currentLatency;
            latencyHistoryAfter = cutoff;
            testCancellation?.Cancel();
            foreach (var id in latencyStates.Keys.ToArray())
                InvalidateLatency(id, true);
        }
    }
}
