// A job of the first commit whose body is written against code that no file of the project holds
// yet (see the csproj comment beside this file); it is built with -p:WithLeftOut=true while that is
// written, and ClientController.GapsL.cs holds the member that does the job until then.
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
			AdaptiveConnectionService.ApiSnapshot confirmed = await adaptive.AvailabilityAsync(ct);
			if (confirmed is null) return;
			bool compatibilityStale = !adaptive.CoreCompatibilityIsCurrent(confirmed);
			// The listener is rebound only when the environment reports that it should be, and
			// only after a verified API or when recovery asks for it.
			if ((confirmed == AdaptiveConnectionService.ApiSnapshot.Verified ||
					recovery.ShouldRebindListener(compatibilityStale)) &&
				await (connectionEnvironment?.ShouldRebindCurrentListenerAsync(ct) ??
					Task.FromResult(false)))
			{
				if (adaptive is NetworkConnectionService network)
					network.AbandonListenerBinding();
				adaptive.InvalidateApi();
				if (await adaptive.PrepareForConfigureAsync(generation, ct) &&
					await adaptive.AvailabilityAsync(ct) is { } rebound)
				{
					mixedPort = connectionMixedPort ?? 0;
					await ClaimListenerAsync(mixedPort, rebound.ApiKey!, ct);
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
				// Port preference is the preview port, then the active port, then the recorded
				// port, with 0 as the fallback.
				mixedPort = Snapshot.PreviewMixedPort ?? Snapshot.ActiveMixedPort ?? connectionMixedPort ?? 0;
				await ClaimListenerAsync(mixedPort, confirmed.ApiKey!, ct);
				ownershipLost = false;
				successfulConnection = generation;
				statusIsCurrent = compatibilityStale;
			}

			await ReportOwnershipLossAsync(generation, mixedPort, ct);
			if (ownershipLost) return;
			if (NodeGroupSnapshot.Live(Snapshot.NodeGrouping, Snapshot.Nodes))
				SetNodeHealth(Snapshot.Nodes, checkingHealth: true);

			MemoryStream statisticsBuffer = new();
			ApiEvidence statisticsStatus = await SnapshotJsonGateway.ReadJsonAsync(
				adaptive.Transport, statisticsBuffer,
				new ConnectionStatisticsRequest { Type = MessageTypes.StatsGet, ApiKey = adaptive.ApiKey, Epoch = adaptive.Epoch },
				ct);
			// An empty buffer means no reply to judge, so the state is left unchanged instead of
			// being marked unavailable.
			if (statisticsBuffer.Length == 0) return;
			if (statisticsStatus == ApiEvidence.Verified)
			{
				JsonObject statistics = BoundedResponseObject(statisticsBuffer.ToArray());
				// Statistics from another epoch are rejected so that data from a previous core
				// instance is never shown.
				if (statistics[JsonNames.Type]?.GetValue<string>() != MessageTypes.StatsData ||
					statistics[JsonNames.Epoch]?.GetValue<long>() is not { } epoch || epoch != adaptive.Epoch)
					throw new InvalidOperationException(Strings.CoreStatisticsVersionMismatch);
				DateTimeOffset sampleAt = DateTimeOffset.UtcNow;
				Confirmation authenticity = await VerifyCoreStatisticsAuthenticityAsync(statistics, adaptive.MachineKeyManifest!);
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
					ConnectionCollection collection = statistics[JsonNames.Connections] ??
						throw new InvalidOperationException(Strings.RealTimeConnectionsGuardUsagePaths);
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
		catch (ResponseJsonCancelledException) when (!ct.IsCancellationRequested)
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
		catch (Dordator.Shared.ProtocolException ex) when (!ct.IsCancellationRequested && !ProtocolMalformation.IsOversize(ex))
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
        var resolution = await client.ResolveAsync(null, cancellationToken).ConfigureAwait(false);
        var node = new Client.Backend.Access.DefaultAccessNode(
            resolution.Service,
            new Client.Backend.Access.GatewayClient(resolution.Service),
            maximumAttempts: backendDiscovery.MaximumAttempts,
            memberCooldown: backendDiscovery.CooldownPeriod);
        var announcements = await node.Announcements(cancellationToken).ConfigureAwait(false);
        return announcements.Select(static value => new AnnouncementItem(
                value.Identifier,
                value.Blocks,
                value.Title,
                value.Text,
                value.Scope == AccessAnnouncementScope.PreLogin,
                value.BeforeLogin,
                value.Popup,
                value.Published,
                value.Current
            )).ToArray();
    }

}
