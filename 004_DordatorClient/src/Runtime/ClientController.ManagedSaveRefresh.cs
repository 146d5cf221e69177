/*
 * Refreshes the account-managed profile after new subscription content arrives, and reports
 * whether it was applied, saved but not applied, or left unchanged. A candidate profile is built
 * from the content, keeping the stored profile's chains. Node-source metadata may then be
 * downloaded for it. The method then takes one of two paths: apply first, through
 * ApplySavedSubscriptionAsync, or save the profile, publish its inventory and snapshot notice, and
 * apply any pending content afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using Dordator.Client.Storage;
using Dordator.Client.Localization;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// checkAuditCommit runs on entry and again after a failed metadata capture, before deciding
    /// whether to rethrow.
    /// </summary>
    private async Task<ProfileRefreshOutcome> RefreshManagedAfterSaveAsync(bool selectForWorkspace, bool releaseForSources, Action checkAuditCommit, string content, PanelSubscription subscription, CancellationToken ct, bool reportNodeCount)
    {
        checkAuditCommit();
        var profileId = ManagedProfileId(CurrentAccountScope);
        var existing = profiles.FirstOrDefault(p => p.Id == profileId);
        // Chains come from the stored managed profile, or are empty when there is none.
        var candidate = new StoredProfile(profileId, subscription.Name, content, null, true, CurrentAccountScope, DateTimeOffset.UtcNow) { Chains = existing?.Chains ?? [] };
        // The managed profile becomes the selection when the caller asks for it, when nothing is
        // selected, or when it is already selected.
        var persistedSelection = selectForWorkspace || string.IsNullOrEmpty(Snapshot.ProfileId) || Snapshot.ProfileId == profileId;
        var needsMetadata = ManagedCandidateNeedsNodeSources(candidate, Snapshot.Settings);
        OfflineNodeInventory.Metadata? refreshedNodeMetadata = null;
        // Metadata is downloaded only when the candidate needs node sources, and either this
        // client does not own the connection or the stored profile is not the current selection.
        if (needsMetadata && (!ownsConnection || existing?.Id != Snapshot.ProfileId))
        {
            var scope = CaptureAuthentication(backend);
            try
            {
                refreshedNodeMetadata = await WorkspaceReadAsync(releaseForSources, () => CaptureDownloadedSourceMetadataAsync(candidate, Snapshot.Settings, ct), scope, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException && AuthenticationIsCurrent(scope))
            {
                checkAuditCommit();
                // The filter passes on cancellations and on errors where the captured
                // authentication is no longer current. An InvalidDataException is dropped, leaving
                // the metadata null, only when there is no stored profile with usable nodes. Other
                // errors are rethrown.
                if (ex is not InvalidDataException || existing is not null && HasUsableManagedNodes(existing)) throw;
            }
        }
        // The workspace block is checked after the metadata step, so a blocked workspace fails
        // before anything is saved or applied.
        var blockReason = ManagedWorkspaceBlockReason();
        if (blockReason is not null) throw new InvalidOperationException(blockReason);
        if (ShouldApplyManagedBeforeSaving(existing, candidate))
        {
            // The profile list is written to the repository before the candidate is applied.
            await repository.SaveAsync(profiles, ct, checkAuditCommit);
            var outcome = await ApplySavedSubscriptionAsync(candidate, async profile =>
            {
                var applyScope = CaptureAuthentication(backend);
                var applied = await WorkspaceReadAsync(releaseForSources,
                    () => PrepareRuntimeAsync(profile, Snapshot.Settings, ct), applyScope, ct).ConfigureAwait(false);
                if (persistedSelection && backend?.ProtocolCapabilities.HasFlag(ProtocolProofCapabilities.ConfigurationSafetyStatus) == true)
                    WorkspaceCredentialRetiredSinceHistory = false;
                return applied;
            }, ct, false, existing);
            // Only when the apply path ends as SavedNotApplied does accountSubscription run here.
            if (outcome == ProfileRefreshOutcome.SavedNotApplied)
                await accountSubscription(true, ct);
            return outcome;
        }
        // The save path publishes the inventory with the metadata gathered above, which may be
        // null.
        var saved = await SaveProfileAsync(existing, candidate, checkAuditCommit, ct);
        PublishManagedInventory(saved, refreshedNodeMetadata);
        Set(Snapshot with
        {
            ProfileId = persistedSelection ? profileId : Snapshot.ProfileId,
            SubscriptionName = subscription.Name,
            Notice = WithFieldWarnings(L.T(StringKey.ConfigurationSaved), SavedSubscriptionWarnings(candidate, Snapshot.Settings))
        }, false);
        UpdateProfiles();
        await SavePreferencesAsync(ct);
        await accountSubscription(true, ct);
        if (saved.PendingSubscriptionContent is not null)
        {
            // When the configuration apply state is unknown, pending content is not applied, and
            // the result is SavedNotApplied with a matching notice.
            if (configurationApplyUnknown)
            {
                Set(Snapshot with { Notice = L.T(StringKey.ConfigurationApplyUnknown) }, false);
                return ProfileRefreshOutcome.SavedNotApplied;
            }
            return await ApplySavedSubscriptionAsync(saved, async profile =>
            {
                var applyScope = CaptureAuthentication(backend);
                var applied = await WorkspaceReadAsync(releaseForSources,
                    () => PrepareRuntimeAsync(profile, Snapshot.Settings, ct), applyScope, ct).ConfigureAwait(false);
                if (persistedSelection && backend?.ProtocolCapabilities.HasFlag(ProtocolProofCapabilities.ConfigurationSafetyStatus) == true)
                    WorkspaceCredentialRetiredSinceHistory = false;
                return applied;
            }, ct, false, null);
        }
        // The node-count notice replaces the saved notice only for the selected profile, and only
        // when the caller asked for it.
        if (persistedSelection && reportNodeCount)
            Set(Snapshot with { Notice = AccountNodesUpdatedNotice() }, false);
        // With nothing pending, the outcome compares the stored source with the new content: equal
        // means Unchanged, anything else SavedNotApplied.
        return existing?.SavedSource().Content == candidate.Content
            ? ProfileRefreshOutcome.Unchanged
            : ProfileRefreshOutcome.SavedNotApplied;
    }
}
