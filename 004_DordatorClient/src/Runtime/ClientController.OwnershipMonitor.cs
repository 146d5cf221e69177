// The pieces the connection monitor of ClientController.ConnectionMonitor.cs calls that no
// file held. The monitor reaches the core through the service as the in-build members do: the
// Status reply stands for the core's API (ActiveCoreProcess, given only to the connection's owner,
// and ActiveMixedPort tell whose core and listener it is) and the Connections reply for its
// statistics.
namespace Dordator.Client.Runtime;

using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dordator.Client.UI;
using Dordator.Shared;

public sealed partial class ClientController
{
	/// <summary>
	/// The generation the monitor watches and the core process the service reported for it when
	/// the listener was last claimed.
	/// </summary>
	private (long Generation, CoreProcessIdentity? Process) ownershipClaim;

	/// <summary>Whether statistics come from the core the listener was claimed for.</summary>
	private enum Confirmation
	{
		Unavailable,
		Verified,
		Refused
	}

	/// <summary>
	/// Trusted while the core is the one the service started for this client's connection (the
	/// service verifies the runtime folder before it starts a core).
	/// </summary>
	private CoreBinaryIdentity.Observation EvaluateCoreBinaryIdentity() =>
		ownsConnection ? CoreBinaryIdentity.Observation.Trusted : CoreBinaryIdentity.Observation.Unknown;

	/// <summary>A new connection generation starts with no claimed core process.</summary>
	private void BeginConnectionOwnershipMonitoring()
	{
		long generation = Volatile.Read(ref connectionGeneration);
		if (ownershipClaim.Generation != generation) ownershipClaim = (generation, null);
	}

	/// <summary>The service's Status reply while it runs the core; null otherwise.</summary>
	private static async Task<ServiceReply?> CoreAvailabilityAsync(AdaptiveConnectionService adaptive, CancellationToken ct)
	{
		ServiceReply reply = await adaptive.SendAsync(new ServiceRequest(ServiceAction.Status), ct);
		return reply.Success && reply.State == CoreState.Running ? reply : null;
	}

	/// <summary>
	/// False when the service now runs a core of another version than the one this connection
	/// started (the service may switch cores, RecoveredFromCore); an unreported version counts as
	/// current.
	/// </summary>
	private bool CoreCompatibilityIsCurrent(ServiceReply reply) =>
		reply.ActiveCoreVersion is null || runningCoreVersion is null ||
		string.Equals(reply.ActiveCoreVersion, runningCoreVersion, StringComparison.Ordinal);

	/// <summary>The service reports the core listening on another port than the connection holds.</summary>
	private bool ShouldRebindCurrentListener(ServiceReply reply) =>
		reply.ActiveMixedPort is { } active && connectionMixedPort is { } held && active != held;

	/// <summary>
	/// Takes the listener on <paramref name="port"/> (0: the one the service reports) as this
	/// connection's, with the core process the service reports for it.
	/// </summary>
	private Task ClaimListenerAsync(int port, ServiceReply reply, CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		ownershipClaim = (ownershipClaim.Generation, reply.ActiveCoreProcess);
		int? claimed = port != 0 ? port : reply.ActiveMixedPort;
		if (claimed is not null) connectionMixedPort = claimed;
		return Task.CompletedTask;
	}

	/// <summary>
	/// After a rebind: shows what the system proxy points at against the claimed listener. Core
	/// logs are cleared unless kept. False when the connection is no longer the current one.
	/// </summary>
	private async Task<bool> TryInitializeMonitoredStatusAsync(long generation, int mixedPort, bool preserveCoreLogs, bool ownsProxyRecovery, CancellationToken ct)
	{
		if (!IsCurrentConnection(generation)) return false;
		if (!preserveCoreLogs) await service.SendAsync(new ServiceRequest(ServiceAction.ClearCoreLogs), ct);
		SystemProxyObservation observed = await Task.Run(() => ReadProxyObservation(mixedPort), ct);
		if (!IsCurrentConnection(generation)) return false;
		// A shown issue stays shown; a new one is shown only to the owner of proxy recovery.
		Set(WithProxyObservation(Snapshot, observed, ownsProxyRecovery || Snapshot.SystemProxyIssue is not null));
		return true;
	}

	/// <summary>
	/// Marks the listener lost when the service now reports another core process than the claimed
	/// one, or the core listens elsewhere than <paramref name="mixedPort"/>. A core that stopped is
	/// left to the caller's unavailability check.
	/// </summary>
	private async Task ReportOwnershipLossAsync(long generation, int mixedPort, CancellationToken ct)
	{
		if (ownershipClaim.Generation != generation || !IsCurrentConnection(generation) ||
			service is not AdaptiveConnectionService adaptive) return;
		if (await CoreAvailabilityAsync(adaptive, ct) is not { } current) return;
		bool lost = (current.ActiveCoreProcess is { } process && ownershipClaim.Process is { } claimed && process != claimed) ||
			(mixedPort != 0 && current.ActiveMixedPort is { } active && active != mixedPort);
		if (!lost || !IsCurrentConnection(generation)) return;
		ownershipLost = true;
		MarkCoreStatisticsUnavailable();
	}

	/// <summary>The statistics reply as a JSON object; the pipe already bounds its size.</summary>
	private static JsonObject BoundedResponseObject(byte[] response) =>
		JsonNode.Parse(response) as JsonObject ?? throw new JsonException(Strings.CoreStatisticsUnavailable);

	/// <summary>
	/// Refused when the reply names another core process than the claimed one; Unavailable when
	/// the claim belongs to an older connection or the reply carries no connections.
	/// </summary>
	private Task<Confirmation> VerifyCoreStatisticsAuthenticityAsync(JsonObject statistics, ServiceReply reply) =>
		Task.FromResult(
			reply.ActiveCoreProcess is { } process && ownershipClaim.Process is { } claimed && process != claimed ? Confirmation.Refused :
			ownershipClaim.Generation != Volatile.Read(ref connectionGeneration) ||
				statistics[ConnectionsField] is not JsonArray ? Confirmation.Unavailable :
			Confirmation.Verified);

	/// <summary>The path of the service's Connections request and the field of its reply that lists
	/// the connections (as RefreshConnectionsAsync sends and reads them).</summary>
	internal const string ConnectionsPath = "5d1c0e7a9b3f4a62", ConnectionsField = "a6b95778f3d4e9b8";

	/// <summary>The notice lines the connection carries besides the statistics line.</summary>
	private void UnconfirmedConnectionMetadata(StringBuilder notice) =>
		notice.Append(WithoutCoreStatisticsNotice(Snapshot.Notice));

	/// <summary>Adds the running geo plan's warnings that the notice does not show yet.</summary>
	private ClientSnapshot WithConfigurationWarnings(ClientSnapshot state)
	{
		string[] shown = state.Notice?.Split(Environment.NewLine) ?? [];
		string[] missing = [.. (activeGeoPlan?.Warnings ?? []).Where(warning => !shown.Contains(warning)).Distinct()];
		return missing.Length == 0 ? state : state with
		{
			Notice = string.Join(Environment.NewLine, state.Notice is null ? missing : [state.Notice, .. missing])
		};
	}

	/// <summary>A rate in bytes per second, as RefreshConnectionsAsync shows one.</summary>
	private static string RateText(long bytesPerSecond) =>
		FormatBytes(bytesPerSecond) + "9cfb11190302e335e7826c296cbffdd2_7b8e0d81685a420b";

	/// <summary>
	/// The core no longer holds the connection's configuration: statistics are marked unavailable
	/// and the connection counts as interrupted, so recovery rebuilds it where armed.
	/// <paramref name="confirmApi"/> first asks the service whether the core is really gone.
	/// </summary>
	private async Task RevokeRejectedConfigAsync(bool confirmApi, CancellationToken ct)
	{
		if (!ownsConnection) return;
		if (confirmApi && !await CoreControllerUnavailableAsync(Volatile.Read(ref connectionGeneration), ct, true)) return;
		MarkCoreStatisticsUnavailable();
		ConnectionInterrupted();
	}
}
