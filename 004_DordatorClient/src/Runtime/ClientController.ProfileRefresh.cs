using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Set by another generation's batch when a manual request for one profile was deferred out of
    /// an all-profiles batch; nothing here defers one, so it stays false.
    /// </summary>
    private bool manualProfileIdBatchDeferred;

    /// <summary>
    /// When each profile's refresh last found its subscription unchanged, or an automatic one failed
    /// (ProfileSubscriptionDue).
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> subscriptionCheckedAt = new(StringComparer.Ordinal);

    /// <summary>Cleared by .33 when the panel reports configuration safety; nothing reads it.</summary>
    private bool WorkspaceCredentialRetiredSinceHistory;

    /// <summary>
    /// The id of the managed profile of an account scope: the stored managed profile of that scope
    /// keeps its id (one per scope, as .24 finds it); otherwise a new one.
    /// </summary>
    private string ManagedProfileId(string? accountScope) =>
        profiles.FirstOrDefault(p => p.IsManaged && string.Equals(p.AccountScope, accountScope, StringComparison.Ordinal))?.Id
        ?? Guid.NewGuid().ToString("N");

    /// <summary>
    /// One profile's refresh in .48's batch: its subscription address downloaded again with its own
    /// download options (as ImportProfileUrl fetches it) and checked as an import checks it; the same
    /// content is Unchanged, new content is saved (held as pending while the profile is connected)
    /// and applied through .21 UpdateProfileAsync only when it is pending, as .33 does. A failed
    /// download or check is reported Failed.
    /// </summary>
    private async Task<ProfileRefreshOutcome> RefreshProfileSnapshotAsync(StoredProfile profile, bool automatic,
        CancellationToken ct)
    {
        var checkAuditCommit = CaptureFieldAuditCommitGuard(ct);
        string content;
        try
        {
            var downloaded = await FetchOrdinarySubscriptionAsync(new Uri(profile.SourceUrl), profile.SubscriptionDownload ?? new(), ct);
            ProfilePreparation.CheckSubscriptionSource(ImportSource(downloaded, out content));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A download or check that fails is this profile's result; the batch goes on. A failed
            // automatic refresh is next due an interval on, as an unchanged one is.
            if (automatic) subscriptionCheckedAt[profile.Id] = DateTimeOffset.UtcNow;
            RecordOperationFailure(error);
            Set(Snapshot with { Notice = error.Message }, false);
            return ProfileRefreshOutcome.Failed;
        }
        if (profile.SavedSource().Content == content)
        {
            // Nothing is saved; the refresh is recorded so the profile is next due an interval on.
            subscriptionCheckedAt[profile.Id] = DateTimeOffset.UtcNow;
            return ProfileRefreshOutcome.Unchanged;
        }
        var saved = await SaveProfileAsync(profile, profile with { Content = content, PendingSubscriptionContent = null, UpdatedAt = DateTimeOffset.UtcNow },
            checkAuditCommit, ct);
        // Saved content that nothing runs is the whole refresh; an earlier apply whose outcome is
        // unknown keeps the pending content saved but not pushed again.
        if (saved.PendingSubscriptionContent is null) return ProfileRefreshOutcome.Updated;
        if (configurationApplyUnknown) return ProfileRefreshOutcome.SavedNotApplied;
        return await ApplySavedSubscriptionAsync(saved, p => PrepareRuntimeAsync(p, Snapshot.Settings, ct), ct, false, null);
    }
}
