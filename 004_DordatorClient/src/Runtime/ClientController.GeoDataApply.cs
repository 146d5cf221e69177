using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// Switches or downloads geo rule data. With no owned connection, the change is staged locally;
    /// otherwise the core is stopped first and the change is committed then.
    /// </summary>
    internal async Task<GeoResourceSnapshot> ApplyGeoDataResourcesAsync(
        GeoResourceChange change, Action checkScope, CancellationToken ct)
    {
        // Matched by reference, so the id comes only from the exact current profile instance in
        // the list.
        var profileId = profiles.FirstOrDefault(
            p => ReferenceEquals(p, CurrentProfile))?.Id;
        var targetProfile = profiles.FirstOrDefault(p => p.Id == profileId);
        // A one-element array lets the loop body store the statistics from the stop.
        var statistics = new[] { (ConnectionCount?)null };
        // Without an owned core, the change is committed to the client's geo store, which the
        // core reads its geo files from at the next start.
        if (!ownsConnection)
        {
            checkScope();
            return CheckGeoCommit(
                await GeoStore.CommitAsync(change, checkScope, ct)
                    .ConfigureAwait(false));
        }
        // Stop is retried when an attempt was aborted by the abort mechanism or disposal rather
        // than by the caller's token. The latch is reset so the next attempt can be aborted again.
        while (!ct.IsCancellationRequested)
        {
            var stopAttempt = AbortableStopAttempt.Enter(ref stopAttempts);
            var stopToken = AbortableStopAttempt.AbortOnCancellation(
                ct, stopAttempt, ref stopCancellationLatch);
            try
            {
                var snapshot = await StopAsync(stopToken).ConfigureAwait(false);
                snapshot.ThrowIfAborted(stopToken);
                ConfigurationChange.ObserveRunningCore(
                    snapshot, Snapshot.Rewrite, ref configurationApplyUnknown);
                statistics[0] = snapshot.Statistics;
                break;
            }
            catch (OperationCanceledException) when (
                !ct.IsCancellationRequested &&
                (stopToken.IsCancellationRequested ||
                    stopAttempt.AbortRequestedByCallerOrDispose))
            {
                stopCancellationLatch.Reset();
                continue;
            }
            finally
            {
                // Exit runs on every path so the attempt counter stays balanced with Enter.
                AbortableStopAttempt.Exit(ref stopAttempts);
            }
        }
        ct.ThrowIfCancellationRequested();
        // The configuration is recorded after the stop and before the commit, using the
        // statistics the stop captured.
        await RecordActiveConfigurationAsync(statistics: statistics[0]).ConfigureAwait(false);
        checkScope();
        // The service takes geo files only with Start, so the client's store commits the change
        // and the next start hands the files on.
        return CheckGeoCommit(await GeoStore.CommitAsync(change, checkScope, ct).ConfigureAwait(false));
    }
}
