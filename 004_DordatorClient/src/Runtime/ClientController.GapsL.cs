// The members that do these jobs while ClientController.LesserCopies.cs, which holds the first
// commit's own bodies of the same names, does not compile; this file is retired once it does
// (the csproj leaves it out under -p:WithLeftOut=true, where LesserCopies is built in).
namespace Dordator.Client.Runtime;

using Dordator.Client.Storage;
using Dordator.Client.UI;
using Dordator.Client.Backend;
using Dordator.Client.Localization;

public sealed partial class ClientController
{
	private async Task ExecuteConfigurationEditAsync(ClientRequest request, CancellationToken ct)
	{
		StoredProfile selected = CurrentProfile;
		// Drops editor state left over from another profile or an older revision before any
		// request reads it, so edits never land on nodes shown for a stale configuration.
		ClearStaleConfigurationEditor(selected);
		await EditConfigurationAsync(request, ct);
	}

	private async Task<string[]> CommitProfileEditAsync(StoredProfile previous, StoredProfile updated, CancellationToken ct)
	{
		if (!profiles.Any(p => p.Id == previous.Id)) throw new InvalidOperationException(L.T(Strings.NoConfigurationSelected));
		// The repository keys profiles by Id and stores the whole list in one write, so a changed
		// Id replaces the old entry in that same write and no reader sees both or neither.
		List<StoredProfile> saved = [.. profiles.Select(p => p.Id == previous.Id ? updated : p)];
		await repository.SaveAsync(saved, ct);
		// The caller holds profileSelections (ExecuteAsync), so a concurrent selection change cannot
		// slip in between reading and writing ProfileId.
		if (updated.Id != previous.Id && Snapshot.ProfileId == previous.Id)
		{
			Snapshot = Snapshot with { ProfileId = updated.Id };
		}

		// The list is updated only after the store has changed, so a failed save leaves the list as
		// it was.
		profiles = saved;
		UpdateProfiles();
		return [];
	}

	private async Task<bool> ApplyProviderConfigurationAsync(NodeSourceScope scope, string candidate, CancellationToken ct)
	{
		// The live core is touched only while connected (ApplyScopedCandidateAsync); when
		// disconnected, the refreshed sources alone are the result and the next connection prepares
		// them. A failed apply propagates: ReloadConfigurationAsync has already marked the
		// connection for a stop retry, and the caller reports the unknown outcome.
		return Snapshot.Phase != ConnectionPhase.Connected || await ApplyScopedCandidateAsync(scope, candidate, ct);
	}

	/// <summary>
	/// Applies a candidate to the running core through the service (ReloadConfigurationAsync); false
	/// when nothing is connected or the core cannot reload in place.
	/// </summary>
	private Task<bool> ApplyLiveConfigurationAsync(string expectedRevision, string candidate, (string Key, string Fingerprint)? geoUpdate, CancellationToken ct) =>
		Snapshot.Phase != ConnectionPhase.Connected
			? Task.FromResult(false)
			: ReloadConfigurationAsync(expectedRevision, ct, geoUpdate, candidate);

	/// <summary>
	/// One pass of the connection monitor: samples the running core's connections and totals
	/// (RefreshConnectionsAsync); a sample that fails marks the statistics unavailable and leaves the
	/// connection alone.
	/// </summary>
	internal async Task MonitorConnectionOnceAsync(CancellationToken ct)
	{
		if (!ownsConnection) return;
		try
		{
			await RefreshConnectionsAsync(ct);
		}
		catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			MarkCoreStatisticsUnavailable();
		}
	}

    /// <summary>The announcement feed the window asks for (IClientController): GetAnnouncementsAsync
    /// reads the panel's notices for the signed-in account.</summary>
    public Task<IReadOnlyList<AnnouncementItem>> FetchAnnouncementsAsync(CancellationToken cancellationToken = default) =>
        GetAnnouncementsAsync(cancellationToken);

}
