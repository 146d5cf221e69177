/*
 * Refreshes the subscriptions of stored profiles in one batch, either one profile or all eligible
 * ones, on a manual request or an automatic tick. A batch holds automaticSubscriptionGate for its
 * whole run but takes the operation semaphore only for short snapshot updates, so the slow
 * per-profile refreshes run without holding operation. Each selected profile gets a linked
 * cancellation source registered in profileRefreshCancellations and is listed in
 * RefreshingProfileIds until its result is recorded. The batch token links the caller's token with
 * stopping, so shutdown also ends the batch.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Windows;
using Dordator.Client.UI;
using System.Buffers;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// all selects every eligible profile, otherwise only profileId; automatic makes both semaphore
    /// waits non-blocking, so a tick that finds either one busy returns instead of queuing.
    /// </summary>
    private async Task RefreshProfileSubscriptionsAsync(
        bool all,
        string? profileId = null,
        bool automatic = false,
        CancellationToken caller = default)
    {
        var token = stopping.Token;
        using var batch = CancellationTokenSource.CreateLinkedTokenSource(caller, token);
        var batchCancellation = batch.Token;
        var selections = new List<(StoredProfile Profile, CancellationTokenSource Cancellation)>();
        // Set only after the gate wait succeeds, so the finally block releases the gate and resets
        // shared batch state only when this call owns them.
        var acquiredAutomaticGate = false;
        // Account and auth state captured at selection time and compared after each profile to
        // detect a change meanwhile.
        var accountScope = (string?)null;
        var authenticated = false;
        var guest = false;
        try
        {
            if (automatic)
            {
                if (!await automaticSubscriptionGate.WaitAsync(0, batchCancellation)) return;
            }
            else
                await automaticSubscriptionGate.WaitAsync(batchCancellation);
            acquiredAutomaticGate = true;
            // Stored under profileRefreshSync, the same lock that guards the per-profile sources,
            // and reset to null in the finally block.
            lock (profileRefreshSync) profileRefreshBatchCancellation = batch;
            if (!automatic)
            {
                // A manual request first waits for a running node-source refresh; a failure of
                // that run is rethrown with a translated message, while this batch's own
                // cancellation falls through to the outer catch.
                var darwinTrust = nodeSourceRefreshRun;
                if (darwinTrust is not null && !darwinTrust.IsCompleted)
                {
                    try { await darwinTrust.WaitAsync(batchCancellation); }
                    catch (Exception ex) when (!batchCancellation.IsCancellationRequested)
                    {
                        throw new InvalidOperationException(Tr("subscription_trust_wait_failed"), ex);
                    }
                }
            }
            if (automatic)
            {
                if (!await operation.WaitAsync(0, batchCancellation)) return;
            }
            else await operation.WaitAsync(batchCancellation);
            try
            {
                if (!all && profileId == Snapshot.ProfileId && !automatic)
                    await WaitForLatencyBeforeManualRefreshAsync(batchCancellation);
                // Automatic ticks skip an unknown configuration state silently; a manual request
                // goes to RequireKnownConfiguration instead.
                if (configurationApplyUnknown)
                {
                    if (automatic) return;
                    RequireKnownConfiguration();
                }
                // A manual request reports pending cleanup as an error, while the same state in
                // the guard below makes an automatic tick return silently.
                if (!automatic && cleanupPending && !ownsConnection)
                    throw new InvalidOperationException(Tr("legacy_cleanup_required"));
                // Any busy or transitional state ends the call without refreshing; nothing has
                // been selected yet, so the finally block only resets batch state and releases the
                // gate.
                if (!loaded || disposing || proxyRecoveryMutation || Snapshot.PortableRecoveryRequired ||
                    Snapshot.FolderSyncBusy || (automatic && testing) ||
                    cleanupPending && !ownsConnection ||
                    Snapshot.IsRefreshingNodeSources ||
                    Snapshot.Phase is ConnectionPhase.Connecting or ConnectionPhase.Disconnecting)
                    return;
                accountScope = CurrentAccountScope; authenticated = Snapshot.IsAuthenticated; guest = Snapshot.IsGuest;
                var managedSeconds = ManagedRefreshInterval();
                var now = DateTimeOffset.UtcNow;
                // One-profile mode skips a profile that already has a result, is refreshing or was
                // cancelled while queued. All mode skips a deferred manual profileId and profiles
                // whose result is DeletedByUser, ManagedOwnership, or RequiresRepairImport on a
                // server-key subscription. Manual runs exclude the four storage-reserved IDs;
                // automatic runs take due profiles plus ones cancelled while queued, unless the
                // last result was ManagedOwnership.
                var recovered = profiles
                    .Where(profile => (all || profile.Id == profileId) &&
                                     (automatic || profile.Id != ProfileStorage.StagingProfileId) &&
                                     (automatic || profile.Id != ProfileStorage.StartingProfileId) &&
                                     (automatic || profile.Id != ProfileStorage.CurrentProfileId) &&
                                     (automatic || profile.Id != ProfileStorage.CurrentNodeProfileId) &&
                                     SubscriptionRefreshPolicy.CanRefresh(profile) &&
                                     (all || !Snapshot.ProfileRefreshResults.Any(result => result.ProfileId == profile.Id)) &&
                                     (all || !Snapshot.RefreshingProfileIds.Contains(profile.Id)) &&
                                     (all || !cancelledQueuedProfiles.Contains(profile.Id)) &&
                                     (!all || !manualProfileIdBatchDeferred || profile.Id != profileId) &&
                                     (!all || !Snapshot.ProfileRefreshResults.Any(result =>
                                    String.Equals(result.ProfileId, profile.Id, StringComparison.Ordinal) &&
                                    (result.Outcome is ProfileRefreshOutcome.DeletedByUser or ProfileRefreshOutcome.ManagedOwnership ||
                                     result.Outcome is ProfileRefreshOutcome.RequiresRepairImport &&
                                     profile.Subscription?.KeyGenerationKind == SubscriptionKeyGenerationKind.ServerKey))) &&
                                     (automatic ?
                                     Snapshot.ProfileRefreshResults.LastOrDefault(result => result.ProfileId == profile.Id)?.Outcome != ProfileRefreshOutcome.ManagedOwnership &&
                                     (ProfileSubscriptionDue(profile, managedSeconds, now) ||
                                      cancelledQueuedProfiles.Contains(profile.Id)) :
                                      !cancelledQueuedProfiles.Contains(profile.Id)))
                    .ToArray();
                if (recovered.Length == 0) return;
                lock (profileRefreshSync)
                {
                    foreach (var profile in recovered)
                    {
                        // Each profile gets its own source linked to the batch, so cancelling one
                        // profile leaves the rest running; a profile cancelled while queued is
                        // selected already cancelled and ends as Cancelled with no refresh call.
                        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(batchCancellation);
                        if (cancelledQueuedProfiles.Contains(profile.Id)) cancellation.Cancel();
                        selections.Add((profile, cancellation));
                        profileRefreshCancellations.Add(profile.Id, cancellation);
                    }
                }
                var selected = recovered.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
                // Old results for the selected profiles are removed, so none of them shows a stale
                // result while it is refreshing.
                Set(Snapshot with
                {
                    RefreshingProfileIds = Snapshot.RefreshingProfileIds.Concat(selected).Distinct().ToArray(),
                    // Automatic ticks leave the queued projection untouched; manual requests move their selected IDs out of it.
                    QueuedProfileRefreshIds = automatic ? Snapshot.QueuedProfileRefreshIds :
                        Snapshot.QueuedProfileRefreshIds.Where(id => !selected.Contains(id)).ToArray(),
                    ProfileRefreshResults = Snapshot.ProfileRefreshResults.Where(r => !selected.Contains(r.ProfileId)).ToArray(),
                    ManagedSubscriptionRefreshSeconds = managedSeconds,
                });
            }
            finally { operation.Release(); }
            // Profiles are refreshed one after another, outside operation; in a batch of three
            // where the second profile's own token is cancelled, the second records Cancelled and
            // the third still runs.
            foreach (var ticket in selections)
            {
                var outcome = ProfileRefreshOutcome.Cancelled;
                // A profile's own cancel ends that profile as Cancelled and the batch goes on; the
                // batch's cancel leaves the loop.
                if (!ticket.Cancellation.IsCancellationRequested)
                    try { outcome = await RefreshProfileSnapshotAsync(ticket.Profile, automatic, ticket.Cancellation.Token); }
                    catch (OperationCanceledException) when (ticket.Cancellation.IsCancellationRequested && !batchCancellation.IsCancellationRequested) { }
                // Waiting with no token ensures the outcome is recorded even when the batch was
                // cancelled during the refresh.
                await operation.WaitAsync(CancellationToken.None);
                try
                {
                    // When the account scope or auth state changed meanwhile, the stale results are dropped.
                    var current = !disposing && CurrentAccountScope == accountScope &&
                        Snapshot.IsAuthenticated == authenticated && Snapshot.IsGuest == guest;
                    Set(Snapshot with
                    {
                        RefreshingProfileIds = Snapshot.RefreshingProfileIds.Where(id =>
                            !String.Equals(id, ticket.Profile.Id, StringComparison.Ordinal)).ToArray(),
                        ProfileRefreshResults = current ?
                            Snapshot.ProfileRefreshResults.Where(r => r.ProfileId != ticket.Profile.Id)
                                .Append(new ProfileRefreshResult(ticket.Profile.Id, outcome))
                                .ToArray() : Array.Empty<ProfileRefreshResult>(),
                    });
                    // On a stale scope all recorded results are wiped, not just this profile's,
                    // and CancelProfileRefresh is called with null.
                    if (!current) CancelProfileRefresh(null);
                }
                finally { operation.Release(); }
            }
        }
        catch (OperationCanceledException) when (batchCancellation.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on success, early return, cancellation or error: every registered source is
            // removed and disposed under the same lock used to add it.
            lock (profileRefreshSync)
            {
                foreach (var ticket in selections)
                {
                    profileRefreshCancellations.Remove(ticket.Profile.Id);
                    ticket.Cancellation.Dispose();
                }
                // Only the gate owner clears the batch source and the cancelled-queue set, so a
                // call that never got the gate leaves another batch's state alone.
                if (acquiredAutomaticGate)
                {
                    profileRefreshBatchCancellation = null;
                    cancelledQueuedProfiles.Clear();
                }
            }
            // Profiles not reached because the batch was cancelled or threw are still in
            // RefreshingProfileIds; this removes all selected IDs, again waiting without a token.
            if (selections.Count > 0)
            {
                await operation.WaitAsync(CancellationToken.None);
                try
                {
                    var completedIds = selections.Select(ticket => ticket.Profile.Id)
                        .ToHashSet(StringComparer.Ordinal);
                    Set(Snapshot with
                    {
                        RefreshingProfileIds = Snapshot.RefreshingProfileIds.Where(id =>
                            !completedIds.Contains(id)).ToArray(),
                    });
                }
                finally { operation.Release(); }
            }
            // Released last, after the snapshot cleanup, so the next batch starts from settled
            // state.
            if (acquiredAutomaticGate) automaticSubscriptionGate.Release();
        }
    }
}
