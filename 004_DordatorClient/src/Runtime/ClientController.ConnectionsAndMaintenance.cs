/*
 * Polls the service for live connections and traffic totals, turns each connection object into a
 * row, and starts automatic geo-resource and provider-interval refreshes only while the state
 * recorded when they were scheduled still holds. The polling path captures a generation, profile
 * and account before awaiting and checks them again after each await, so a late reply is not
 * applied to a changed connection. Both maintenance methods try the shared `operation` semaphore
 * without waiting and return if it is taken. They start background work without awaiting it. The
 * managed account path reads subscription content and saves it, checking authentication again
 * between steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime
{
	public sealed partial class ClientController : IClientController, IAsyncDisposable
	{
		private async Task RefreshConnectionsAsync(CancellationToken ct)
		{
			if (configurationApplyUnknown) return;
			// Captured before any await so that EnsureStillCurrent can compare it, with the
			// profile and account, after each await.
			long generation = Interlocked.Read(ref connectionGeneration);
			var profileId = Snapshot.ProfileId;
			var identity = Snapshot.AutomationAccountIdentity;
			await RefreshNodesAsync(ct);
			// Node refresh may change the phase, so the phase is read again after it.
			if (Snapshot.Phase != ConnectionPhase.Connected) return;
			EnsureStillCurrent(generation, profileId, identity, ct);
			ServiceReply reply = await service.SendAsync(new ServiceRequest(ServiceAction.Connections, default, "5d1c0e7a9b3f4a62", default, default, default, default, default, default, default, default, default, default, default, default, default), ct);
			EnsureStillCurrent(generation, profileId, identity, ct);
			// A reply that is not a JSON object throws; an absent total counts as zero.
			JsonObject data = JsonNode.Parse(reply.Data) as JsonObject ?? throw new InvalidDataException(L.T("6ad8a8927a0182ee11c42e82128790b2_a34f48ba559c438b"));
			long upload = data["0b2d7f59e6396b203a761050b0c531b5_5cd6902d8eb6a0b7"]?.GetValue<long>() ?? 0L;
			long download = data["e0ef0cacea5395a9e13e991fd58f0b33_93607dd44fc954d3"]?.GetValue<long>() ?? 0L;
			DateTimeOffset now = DateTimeOffset.UtcNow;
			// Rate is (current − previous) / max(elapsed, 0.1 s), clamped at zero if a counter
			// drops. Example: upload 5,000,000, previous 3,000,000, 2 s elapsed gives 1,000,000
			// bytes/s to FormatBytes. On the first sample the previous time is default, so fixed
			// text is shown instead.
			double elapsed = (now - lastConnectionSample).TotalSeconds;
			string uploadRate = lastConnectionSample == default ? "f4892da7419ab26d8ec1a412f9a14c30_551db39da3bea19b" : FormatBytes((long)Math.Max(0d, (upload - lastUpload) / Math.Max(elapsed, .1))) + "9cfb11190302e335e7826c296cbffdd2_7b8e0d81685a420b";
			string downloadRate = lastConnectionSample == default ? "f4892da7419ab26d8ec1a412f9a14c30_551db39da3bea19b" : FormatBytes((long)Math.Max(0d, (download - lastDownload) / Math.Max(elapsed, .1))) + "9cfb11190302e335e7826c296cbffdd2_7b8e0d81685a420b";
			// The previous sample is replaced only after both rates are computed from it.
			lastConnectionSample = now;
			lastUpload = upload;
			lastDownload = download;
			// The journal gets the raw array, which may be null.
			requestRoutes.Journal.ObserveConnections(data["a6b95778f3d4e9b8"] as JsonArray);
			// A missing array gives no rows; entries that are not objects are skipped.
			ConnectionItem[] connections = ((data["a6b95778f3d4e9b8"] as JsonArray) ?? new JsonArray()).OfType<JsonObject>().Select(ConnectionItemFrom).ToArray();
			Set(Snapshot with { Connections = connections, UploadRate = uploadRate, DownloadRate = downloadRate, UploadTotal = FormatBytes(upload), DownloadTotal = FormatBytes(download), TransferTotal = FormatBytes(upload + download), Notice = WithoutCoreStatisticsNotice(Snapshot.Notice) });
		}

		/// <summary>One connection row of the service's Connections reply.</summary>
		internal static ConnectionItem ConnectionItemFrom(JsonObject c)
		{
			// When the nested object is missing, every field read from it falls back to an empty
			// string.
			var md = c["0fc0ebbb2d9e417072b57ea42daefca7"] as JsonObject;
			var destination = md?["29ae5b667964c2910e23b92e4138988f"]?.ToString() ?? "";
			// An empty first destination falls back to the "interner1" value.
			if (destination.Length is 0) destination = md?["interner1"]?.ToString() ?? "";
			var source = FirstText(md?["0546dc563a4142d8079bbbbd84f74e1c"], md?["lTtye7"]);
			var remoteEndpoint = c["md95s5e6"]?.ToString() ?? "";
			var remoteAddress = FirstText(md?["interner1"], md?["md95s5e6_58c59a"]);
			var localAddress = c["2f3a69690ae04dfbfb96bb166b98d20e"]?.ToString() ?? "";
			if (c["02a99c8e91f86591c165445619bbae39"] is not JsonArray protocols) protocols = new JsonArray();
			// Missing byte counts become 0; the formatted texts and the raw SentBytes and
			// ReceivedBytes come from the same keys.
			return new ConnectionItem(remoteEndpoint, destination, remoteAddress, localAddress, string.Join("ca52f312cb7a12ab", protocols.Select(static x => x?.ToString())), FormatBytes(c["02a99c8e91f86591c165445619bbae39"]?.GetValue<long>() ?? 0), FormatBytes(c["bc2c9f1c9b5e9357c151eef6f89b6bbf"]?.GetValue<long>() ?? 0)) { SentBytes = c["02a99c8e91f86591c165445619bbae39"]?.GetValue<long>() ?? 0, ReceivedBytes = c["bc2c9f1c9b5e9357c151eef6f89b6bbf"]?.GetValue<long>() ?? 0, Network = md?["61b65fc35384b94a4baf5153f7f8607b"]?.ToString() ?? "", Source = source, RulePayload = c["4651b17e49c2ae19"]?.ToString() ?? "" };
		}

		private async Task MaintainGeoResourcesAsync(DateTimeOffset now, CancellationToken ct)
		{
			// A zero timeout returns at once if another operation holds the semaphore, so this
			// tick is skipped rather than queued.
			if (!await operation.WaitAsync(0, ct)) return;
			try
			{
				GeoSchedule geoSchedule = this.geoSchedule;
				// Nothing runs until a schedule exists and its next attempt time has passed.
				if (geoSchedule is null || geoSchedule.NextAttempt > now || !CanStartAutomaticGeo()) return;
				Task automaticGeoRun = this.automaticGeoRun;
				// A previous automatic run that has not finished blocks a new one.
				if (automaticGeoRun is not null && !automaticGeoRun.IsCompleted) return;
				GeoResourceSnapshot? geoResources = Snapshot.GeoResources;
				// Runs only when metadata is valid and every selection is DefaultRemote, and when
				// the settings, account, scope, backend, session, sign-in state, authentication
				// intent and generation recorded in the schedule equal the current ones.
				if (geoResources is null || geoResources.MetadataInvalid || geoResources.Selections.Any((GeoResourceSelection s) => s.Origin != GeoResourceOrigin.DefaultRemote) || !ProviderIntervalAccountAvailable(geoSchedule.Profile) || geoSchedule.Settings != Snapshot.Settings || !string.Equals(geoSchedule.Account, Snapshot.AutomationAccountIdentity, StringComparison.Ordinal) || !string.Equals(geoSchedule.AccountScope, CurrentAccountScope, StringComparison.Ordinal) || !ReferenceEquals(geoSchedule.Backend, backend) || !ReferenceEquals(geoSchedule.Session, accountSession) || (geoSchedule.Authenticated, geoSchedule.Guest, geoSchedule.Email) != (Snapshot.IsAuthenticated, Snapshot.IsGuest, Snapshot.Email) || geoSchedule.Authentication != Volatile.Read(ref authenticationIntent) || geoSchedule.Generation != Interlocked.Read(ref connectionGeneration)) return;
				var profile = CurrentProfile;
				// Name and UpdatedAt are copied from the scheduled profile before comparing, so
				// only other profile changes stop the run.
				if ((profile with { Name = geoSchedule.Profile.Name, UpdatedAt = geoSchedule.Profile.UpdatedAt }) != geoSchedule.Profile) return;
				// The request carries the profile and geo revisions seen now along with the
				// expected account.
				var request = new ClientRequest(ClientAction.UpdateGeoResources) { Id = profile.Id, ExpectedAccountIdentity = geoSchedule.Account, Settings = geoSchedule.Settings, ExpectedProfileRevision = ConfigurationEditing.Revision(profile), ExpectedGeoRevision = geoResources.Revision };
				// RunContinuationsAsynchronously keeps code awaiting this completion from running
				// inline when it is set.
				var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
				lock (disposalLock)
				{
					// Checked under disposalLock so that disposal, or any geo operation already
					// registered, prevents a start. The schedule update, registration and launch
					// happen together under the same lock.
					if (disposing || geoOperations.Count > 0) return;
					this.geoSchedule = geoSchedule with { Profile = profile };
					geoOperations.Add(completion.Task);
					// Not awaited here; storing the task lets the next tick see that it is still
					// running.
					this.automaticGeoRun = RunGeoResourcesAsync(request, Interlocked.Read(ref geoIntent), geoSchedule, ct, completion);
				}
			}
			finally
			{
				// Released on every path, including the early returns inside the try.
				operation.Release();
			}
		}

		private async Task MaintainProviderIntervalsAsync(DateTimeOffset now, CancellationToken ct)
		{
			if (!await operation.WaitAsync(0, ct)) return;
			try
			{
				// Any busy, recovering, testing or stopping state, or a missing active
				// configuration or runtime revision, skips this tick.
				if (!loaded || disposing || stopping.IsCancellationRequested || configurationApplyUnknown || !ownsConnection || Snapshot.Phase != ConnectionPhase.Connected || Snapshot.NeedsStopRetry || Snapshot.RecoveryWaiting || Snapshot.GeoResourcesBusy || Snapshot.FolderSyncBusy || Snapshot.PortableRecoveryRequired || proxyRecoveryMutation || testing || offlineLatency != null || Snapshot.RefreshingProfileIds.Count != 0 || Snapshot.IsRefreshingNodeSources || activeConfiguration == null || string.IsNullOrEmpty(runtimeRevision)) return;
				StoredProfile profile;
				HashSet<ProviderSourceId> due;
				long intent;
				lock (nodeSourceRefreshLock)
				{
					// Under nodeSourceRefreshLock, a waiting manual refresh, a running refresh, or
					// any change in the recorded provider-interval context stops the automatic
					// refresh.
					if (manualNodeSourceRefreshWaiters != 0 || nodeSourceRefreshRun is { IsCompleted: false } || providerIntervalProfile is not { } candidate || !ProviderIntervalAccountAvailable(candidate) || CurrentAccountScope != providerIntervalAccountScope || !ReferenceEquals(backend, providerIntervalBackend) || !ReferenceEquals(accountSession, providerIntervalSession) || (Snapshot.IsAuthenticated, Snapshot.IsGuest, Snapshot.Email) != providerIntervalAccountState || SettingsChangePolicy.ConnectionSettings(Snapshot.Settings) != providerIntervalSettings || Snapshot.AutomationAccountIdentity != providerIntervalAccountIdentity || Volatile.Read(ref authenticationIntent) != providerIntervalAuthentication || Interlocked.Read(ref connectionGeneration) != providerIntervalGeneration) return;
					var currentProfile = CurrentProfile;
					if (!profiles.Contains(currentProfile) || (currentProfile with { Name = candidate.Name, UpdatedAt = candidate.UpdatedAt }) != candidate) return;
					// The stored candidate takes the current profile, so the next comparison is
					// made against it.
					providerIntervalProfile = currentProfile;
					// Due ids are interval providers past NextAttempt and not in flight, plus file
					// providers past their due time; the set removes duplicates.
					due = [.. providerIntervals.Where(pair => pair.Value.NextAttempt <= now && !pair.Value.InFlight).Select(pair => pair.Key)];
					due.UnionWith(fileProviderDue.Where(pair => pair.Value <= now).Select(pair => pair.Key));
					if (due.Count == 0) return;
					profile = currentProfile;
					intent = nodeSourceRefreshIntent;
				}
				// The count of due ids in the ProviderSets section is passed along. The
				// continuation runs only on a fault and reads Exception so the failure is
				// observed.
				_ = BeginNodeSourceRefresh(profile, due.Count(id => id.Section == ProviderSections.ProviderSets), intent, ct, due, now).ContinueWith(static done => { _ = done.Exception; }, CancellationToken.None, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
			}
			finally
			{
				operation.Release();
			}
		}

		private async Task RefreshManagedAccountNodesAsync(CancellationToken ct)
		{
			ManagedClient client = await RequireBackendAsync(ct);
			// Account state is refreshed before authentication is captured for the later checks.
			await RefreshAccountCoreAsync(ct, null, false, false, true);
			AuthenticationScope authentication = CaptureAuthentication(client);
			Action commitGuard = CaptureFieldAuditCommitGuard(ct);
			PanelSession session = await RequireSessionAsync(ct, false);
			var subscription = workspaceSubscription ?? throw new InvalidOperationException(L.T("92260fc06dc4aa27f296c4643b7338e9_f4fcce557dced49d"));
			CheckAuthentication(authentication, ct);
			commitGuard();
			// The account scope must equal the session binding, a separator and the subscription
			// id; otherwise the read is refused as an identity mismatch.
			if (CurrentAccountScope != session.AccountBinding + "cba4c294f8b61bf7841560b4f6bce818_9a7d8f7157061cbc" + subscription.Id) throw new BackendException(BackendErrorKind.IdentityMismatch, L.T("7222581b6c4703d7332c1cc790d68e17_7eb0109ce8de7951"));
			string? text = ManagedWorkspaceBlockReason();
			if (text is not null) throw new InvalidOperationException(text);
			string content;
			try
			{
				content = await WorkspaceReadAsync<string>(true, () => client.ReadSubscriptionContentAsync(session, subscription, ct), authentication, ct, session);
			}
			catch (Exception ex) when (ex is not OperationCanceledException && AuthenticationIsCurrent(authentication))
			{
				// The failure detail is set only when authentication is unchanged and the error is
				// not a cancellation; the exception still propagates.
				Set(Snapshot with { AccountNodeSyncDetail = "b2fccc90faa90ad22d771ce0d37178b7_f1a1cdc69d108fc1" });
				throw;
			}
			CheckAuthentication(authentication, ct);
			commitGuard();
			// commitGuard is called before this save and passed into it.
			var profileOutcome = await RefreshManagedAfterSaveAsync(false, true, commitGuard, content, subscription, ct, true);
			CheckAuthentication(authentication, ct);
			// Success clears every account-node failure field and records the profile update
			// outcome.
			Set(Snapshot with { IsAccountReady = true, AccountNodeSyncFailed = false, AccountNodeSyncIssue = null, AccountNodeSyncDetail = null, AccountNodeUpdateOutcome = profileOutcome });
		}
	}
}
