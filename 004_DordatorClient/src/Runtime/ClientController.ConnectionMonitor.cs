// One pass of the connection monitor (MonitorConnectionOnceAsync, moved out of
// ClientController.StateAndConstruction.cs) and the announcement feed (FetchAnnouncementsAsync, moved out of
// ClientController.cs).
namespace Dordator.Client.Runtime;

using Dordator.Client.Backend;
using Dordator.Client.Storage;
using Dordator.Client.UI;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.Localization;
using Dordator.Shared;

public sealed partial class ClientController
{
	internal async Task MonitorConnectionOnceAsync(CancellationToken ct)
	{
		// Monitoring is skipped entirely unless the core binary's identity is Trusted.
		if (EvaluateCoreBinaryIdentity() != CoreBinaryIdentity.Observation.Trusted) return;
		BeginConnectionOwnershipMonitoring();
		long generation = 0;
		int mixedPort = 0;
		bool statusIsCurrent = false;
		bool statisticsIsCurrent = false;
		try
		{
			generation = Volatile.Read(ref connectionGeneration);
			if (!ownsConnection || service is not AdaptiveConnectionService adaptive) return;
			// The service drops an owner that sent no heartbeat for 30 s; each pass renews the lease.
			await RequestHeartbeatAsync();
			ServiceReply? confirmed = await CoreAvailabilityAsync(adaptive, ct);
			if (confirmed is null) return;
			bool compatibilityStale = !CoreCompatibilityIsCurrent(confirmed);
			// The listener is rebound only when the service reports the core listening elsewhere
			// than the connection's port, and only while the core is the one this connection
			// started (same version) or recovery is armed.
			if ((!compatibilityStale ||
					recovery.Armed) &&
				ShouldRebindCurrentListener(confirmed))
			{
				clashApi?.InvalidateProxyReads();
				if (!await CoreControllerUnavailableAsync(generation, ct, true) &&
					await CoreAvailabilityAsync(adaptive, ct) is { } rebound)
				{
					mixedPort = rebound.ActiveMixedPort ?? connectionMixedPort ?? 0;
					await ClaimListenerAsync(mixedPort, rebound, ct);
					ownershipLost = false;
					successfulConnection = generation;
					statusIsCurrent =
						await TryInitializeMonitoredStatusAsync(generation, mixedPort, preserveCoreLogs: true, ownsProxyRecovery: false, ct);
				}
				else
				{
					return;
				}
			}
			else
			{
				// Port preference is the active port, then the recorded port, with 0 as the
				// fallback.
				mixedPort = Snapshot.ActiveMixedPort ?? connectionMixedPort ?? 0;
				await ClaimListenerAsync(mixedPort, confirmed, ct);
				ownershipLost = false;
				successfulConnection = generation;
				statusIsCurrent = compatibilityStale;
			}

			await ReportOwnershipLossAsync(generation, mixedPort, ct);
			if (ownershipLost) return;
			// The nodes' state is read from the running core again, as each refresh does; a read
			// that fails leaves the list as it was and the statistics are still sampled.
			try { await RefreshNodesAsync(ct); }
			catch (Exception error) when (error is not OperationCanceledException) { }

			MemoryStream statisticsBuffer = new();
			ServiceReply statisticsStatus = await adaptive.SendAsync(
				new ServiceRequest(ServiceAction.Connections, Path: ConnectionsPath), ct);
			if (statisticsStatus.Data is { } statisticsData) statisticsBuffer.Write(Encoding.UTF8.GetBytes(statisticsData));
			// An empty buffer means no reply to judge, so the state is left unchanged instead of
			// being marked unavailable.
			if (statisticsBuffer.Length == 0) return;
			if (statisticsStatus.Success)
			{
				JsonObject statistics = BoundedResponseObject(statisticsBuffer.ToArray());
				// Statistics from another epoch are rejected so that data from a previous core
				// instance is never shown.
				if (statisticsStatus.RuntimeRevision is { } epoch && epoch != runtimeRevision)
					throw new InvalidOperationException(Strings.CoreStatisticsVersionMismatch);
				DateTimeOffset sampleAt = DateTimeOffset.UtcNow;
				Confirmation authenticity = await VerifyCoreStatisticsAuthenticityAsync(statistics, statisticsStatus);
				// Statistics that fail authentication clear the shown connections and rates;
				// authentication being unavailable is handled as missing statistics.
				if (authenticity != Confirmation.Verified && authenticity != Confirmation.Unavailable)
				{
					lastConnectionSample = default;
					Set(Snapshot with {
						Connections = Array.Empty<ConnectionItem>(), UploadRate = "--", DownloadRate = "--",
						Notice = Snapshot.Notice is null ? Strings.CoreStatisticsUnauthenticated :
							$"{Snapshot.Notice}{Environment.NewLine}{Strings.CoreStatisticsUnauthenticated}"
					});
				}
				else if (authenticity == Confirmation.Unavailable)
				{
					MarkCoreStatisticsUnavailable();
				}
				else
				{
					ConnectionCollection collection = new(statistics[ConnectionsField] as JsonArray ??
						throw new InvalidOperationException(Strings.RealTimeConnectionsGuardUsagePaths));
					PreviousConnection[] previous = [.. Snapshot.Connections
						.Select(connection => new PreviousConnection(
							connection.Id, connection.ReceivedBytes, connection.SentBytes))];
					// Rates are derived from the previous byte counts and the previous sample
					// time, so lastConnectionSample is advanced only after use.
					ConnectionItem[] connections = collection.ForDisplay(previous,
							lastConnectionSample, sampleAt);
					lastConnectionSample = sampleAt;
					StringBuilder statisticsNotice = new();
					UnconfirmedConnectionMetadata(statisticsNotice);
					ClientSnapshot current = WithConfigurationWarnings(Snapshot with {
						Connections = connections,
						UploadRate = collection.SentRate == 0 ? "0 B/s" : RateText(collection.SentRate),
						DownloadRate = collection.ReceivedRate == 0 ? "0 B/s" : RateText(collection.ReceivedRate),
						Notice = statisticsNotice.Length == 0 ? null : statisticsNotice.ToString()
					});
					Set(current with { Diagnostics = diagnostics.Snapshot });
				}
			}
			else
			{
				MarkCoreStatisticsUnavailable();
			}
			statisticsIsCurrent = true;
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			// Faults after both status and statistics were refreshed are ignored; otherwise the
			// configuration is revoked only if the controller is confirmed unavailable.
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (TimeoutException) when (!ct.IsCancellationRequested)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (JsonException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (OverflowException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (InvalidDataException ex) when (!ct.IsCancellationRequested && !ProtocolMalformation.IsOversize(ex))
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (IOException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (SocketException)
		{
			if (statusIsCurrent && statisticsIsCurrent) return;
			if (!await CoreControllerUnavailableAsync(generation, ct)) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
		catch (System.Net.Http.HttpRequestException)
		{
			// HTTP failures revoke without first checking that the controller is available.
			if (statusIsCurrent && statisticsIsCurrent) return;
			await RevokeRejectedConfigAsync(confirmApi: false, CancellationToken.None);
		}
	}

    public async Task<IReadOnlyList<AnnouncementItem>> FetchAnnouncementsAsync(CancellationToken cancellationToken = default)
    {
        var client = await RequireBackendAsync(cancellationToken).ConfigureAwait(false);
        // The panel session is resolved for this client, and the notices are the panel's
        // (ManagedClient.NoticesAsync), read into the window's items (id, title, content, image, link).
        var resolution = await RequireSessionAsync(cancellationToken).ConfigureAwait(false);
        var announcements = await client.NoticesAsync(resolution, cancellationToken).ConfigureAwait(false);
        return AnnouncementFeed.ReadRows([.. announcements.EnumerateArray()]);
    }

}
