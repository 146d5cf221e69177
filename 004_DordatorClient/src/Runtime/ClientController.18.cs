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
    /// otherwise the core is stopped first and the service performs the change.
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
        // Without an owned core, the plan is built off the UI thread against the rule-provider
        // directories. The trailing separator marks them as directory prefixes.
        if (!ownsConnection)
        {
            var plan = await Task.Run(() => GeoRuntimePlan.ForStagedGeoChange(
                targetProfile, Snapshot.Settings, change,
                IsRuntimeMirror,
                Path.Combine(Paths.Home, "rule-providers", "geoip") + Path.DirectorySeparatorChar,
                Path.Combine(Paths.Home, "rule-providers", "geosite") + Path.DirectorySeparatorChar),
                ct).ConfigureAwait(false);
            checkScope();
            return CheckGeoCommit(
                await geoAssetGuardian.ApplyAsync(plan.Change, checkScope, ct)
                    .ConfigureAwait(false));
        }
        var action = change.Mode == GeoResourceChangeMode.DefaultSources
            ? ServiceAction.UseDefaultGeoDataSources
            : change.Mode == GeoResourceChangeMode.Download
                ? ServiceAction.DownloadGeoDataResources
                : ServiceAction.UseCustomGeoDataSources;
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
        // The configuration is recorded after the stop and before the service request, using the
        // statistics the stop captured.
        await RecordActiveConfigurationAsync(statistics: statistics[0]).ConfigureAwait(false);
        checkScope();
        var response = await service.SendAsync(new ServiceRequest(action,
            null, change.Urls)).ConfigureAwait(false);
        // A failed response or an empty message both count as no result, since the message carries
        // the snapshot JSON.
        if (!response.Ok || string.IsNullOrWhiteSpace(response.Message))
            throw new InvalidOperationException(AppText.GeoDataResultUnavailable);
        return CheckGeoCommit(JsonSerializer.Deserialize(response.Message!, DordatorSourceJsonContext.Default.GeoResourceSnapshot)
            ?? throw new InvalidOperationException(AppText.GeoDataResultUnavailable));
    }
}
