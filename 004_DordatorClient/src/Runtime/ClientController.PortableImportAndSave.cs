/*
 * Commits a portable profile import, saves one edited profile, publishes provider cache notices
 * and completes quick start. An import first audits and validates every profile, then writes a
 * recovery record before touching anything durable. It applies the repository, rewrite settings,
 * preferences and folder publication in that order, marks the record committed, and only then
 * swaps the in-memory profiles and snapshot. Before each durable write it re-runs a commit guard
 * (field audit guard, geo and semantic generation counters, validation CheckCommit), so a
 * concurrent change aborts the import and triggers rollback from the record.
 */
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;
using YamlDotNet.Core;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    internal async Task<string[]> PortableImportAndSaveAsync(PortableProfileArchive.Plan plan, byte[]? pendingFolderPublication, CancellationToken ct)
    {
        var warnings = new List<string>();
        // Null entries are dropped and an empty plan is audited as one blank guest profile, but
        // the repository and the in-memory list later receive plan.Profiles as given.
        StoredProfile[] importedProfiles = plan.Profiles.Where(static p => p is not null).ToArray();
        if (importedProfiles.Length == 0)
        {
            importedProfiles = [new StoredProfile(L.T(LanguageKeys.NewProfileName), L.T(LanguageKeys.NewProfileName), BlankProfile.GuestContent(plan.Settings), null!, false, null!, DateTimeOffset.MinValue)];
        }
        using var validations = new SaveConfigurationValidations();
        Action checkFields = CaptureFieldAuditCommitGuard(ct);
        // Counters are captured once here, so any geo or semantic validation intent raised after
        // this point makes checkAuditCommit throw ImportCancelled.
        long geoGeneration = Interlocked.Read(ref geoIntent);
        long semanticGeneration = Interlocked.Read(ref semanticValidationIntent);
        void checkAuditCommit()
        {
            checkFields();
            lock (disposalLock)
            {
                if (geoGeneration != Interlocked.Read(ref geoIntent) || semanticGeneration != Interlocked.Read(ref semanticValidationIntent))
                {
                    throw new InvalidOperationException(L.T(LanguageKeys.ImportCancelled));
                }
            }
        }
        // The result is indexed per profile, so defaultGeoWarnings[index] lines up with
        // importedProfiles[index] in the loop below.
        string[][] defaultGeoWarnings = await AuditCandidateFieldsAsync(importedProfiles, plan.Settings, checkAuditCommit, ct);
        checkAuditCommit();
        // Each validation is kept in the disposable collection so that later CheckCommit calls
        // re-verify all of them, not just the last.
        for (int index = 0; index < importedProfiles.Length; index++)
        {
            SaveConfigurationValidation validation = await ValidateProfileForSaveCoreAsync(
                importedProfiles[index], plan.Settings, ct, null, defaultGeoWarnings[index], false);
            validations.Add(validation);
            warnings.AddRange(validation.Warnings);
            checkAuditCommit();
            validations.CheckCommit();
        }
        byte[]? existing = null;
        // The current archive is read only when a new one will overwrite it, so the recovery
        // record can put it back; otherwise existing stays null.
        if (pendingFolderPublication is not null && File.Exists(FolderPublicationPath))
        {
            existing = await PortableProfileArchive.ReadAsync(FolderPublicationPath, ct);
        }
        // Captures the pre-import state, including a copy of the profile list, with Committed
        // false.
        var recovery = new PortableRecoveryRecord(
            false,
            profiles.ToList(),
            Snapshot.Settings,
            Snapshot.Rewrite,
            Snapshot.ProfileId,
            Snapshot.IsGuest,
            Snapshot.QuickStartCompleted,
            pendingFolderPublication is not null,
            existing,
            Snapshot.NodeDetectionOptions);
        checkAuditCommit();
        validations.CheckCommit();
        // Persisting the record before any durable write means an interrupted import leaves enough
        // to restore the previous state.
        await SavePortableRecoveryAsync(recovery, ct);
        // These flags record which steps finished, so the restore undoes only those.
        bool importedRewriteApplied = false, rewriteSettingsApplied = false, preferencesApplied = false, folderPublicationApplied = false, committed = false;
        try
        {
            await repository.SaveAsync(plan.Profiles, ct, () =>
            {
                checkAuditCommit();
                validations.CheckCommit();
            });
            importedRewriteApplied = true;
            // Rewrite settings are written only when they differ from the pre-import value,
            // leaving rewriteSettingsApplied false so restore skips them.
            if (plan.Rewrite != recovery.Rewrite)
            {
                await rewrite.SaveSettingsAsync(plan.Rewrite, ct);
                rewriteSettingsApplied = true;
            }
            ClientSnapshot snapshot = Snapshot with
            {
                ProfileId = plan.SelectedId,
                Settings = plan.Settings,
                Rewrite = plan.Rewrite,
                NodeDetectionOptions = ValidateNodeDetectionOptions(plan.NodeDetectionOptions)
            };
            // Commit preferences before exposing the imported profile list; a
            // failed preference file therefore leaves the old in-memory
            // selection and profile.
            await SavePreferencesAsync(ct, null, snapshot, null, () =>
            {
                checkAuditCommit();
                validations.CheckCommit();
            });
            preferencesApplied = true;
            if (pendingFolderPublication is not null)
            {
                await PortableProfileArchive.WriteAsync(FolderPublicationPath, pendingFolderPublication, ct);
                folderPublicationApplied = true;
            }
            ct.ThrowIfCancellationRequested();
            checkAuditCommit();
            validations.CheckCommit();
            // The record is marked committed only after every durable step and a last guard check.
            await SavePortableRecoveryAsync(recovery with { Committed = true }, ct);
            committed = true;
            checkAuditCommit();
            validations.CheckCommit();
            // In-memory state changes only after the committed record is saved; the record file is
            // then deleted.
            profiles = plan.Profiles;
            Set(snapshot);
            UpdateProfiles();
            TryDeleteCommittedPortableRecovery();
            // Validation warnings repeated across profiles are reported once, compared ordinally.
            return warnings.Distinct(StringComparer.Ordinal).ToArray();
        }
        catch (Exception ex)
        {
            try
            {
                // CancellationToken.None keeps the rollback from being stopped by the same
                // cancellation that caused the failure.
                await RestorePortableRecordAsync(
                    recovery, CancellationToken.None, importedRewriteApplied, rewriteSettingsApplied,
                    preferencesApplied, committed, folderPublicationApplied);
            }
            catch (Exception)
            {
                // If rollback itself fails, the snapshot is flagged as needing portable recovery
                // and the preview is cleared before the original error is wrapped.
                Set(Snapshot with
                {
                    PortableRecoveryRequired = true,
                    PortablePreview = null,
                    Notice = L.T(LanguageKeys.PortableRecoveryFailed)
                });
                throw new InvalidOperationException(L.T(LanguageKeys.PortableRecoveryFailed), ex);
            }
            // Cancellation is rethrown with its original stack; any other error is wrapped as an
            // import failure.
            if (ex is OperationCanceledException) ExceptionDispatchInfo.Capture(ex).Throw();
            throw new InvalidOperationException(L.T(LanguageKeys.PortableImportFailed), ex);
        }
    }
    public async Task<string[]> SaveProfileAsync(StoredProfile previous, StoredProfile updated, CancellationToken ct)
    {
        long authenticationIntent = Volatile.Read(ref this.authenticationIntent);
        ClientSettings settings = Snapshot.Settings;
        string identity = Snapshot.AutomationAccountIdentity;
        Action checkAuditCommit = CaptureFieldAuditCommitGuard(ct);
        ProfilePreparation.ValidateForSave(updated, settings);
        using SaveConfigurationValidation validation = await ValidateProfileForSaveAsync(updated, settings, ct);
        string[] warnings = validation.Warnings;
        checkAuditCommit();
        validation.CheckCommit();
        List<StoredProfile> saved = profiles.ToList();
        // previous must be in the current list; otherwise IndexOf returns -1 and the indexer
        // throws ArgumentOutOfRangeException before anything is saved.
        int index = saved.IndexOf(previous);
        saved[index] = updated;
        await repository.SaveAsync(saved, ct, () =>
        {
            checkAuditCommit();
            validation.CheckCommit();
        });
        // Editing the selected profile cancels any pending connection recovery before the new list
        // is exposed.
        if (previous.Id == Snapshot.ProfileId) CancelConnectionRecovery(true, true);
        profiles = saved;
        InvalidateLatency(previous.Id, true);
        UpdateProfiles();
        return warnings;
    }
    private async Task PublishProviderCacheAsync(ProviderCacheOperation? cache, CancellationToken ct)
    {
        // Cache is re-checked before and after the commit and under the lock, so a stale operation
        // stops at any of those points.
        if (cache is null) return;
        try
        {
            cache.Check();
            string? diagnostic = await providerMaterialCache.CommitAsync(cache.Materials, cache.Publish, ct);
            cache.Check();
            string[] notices = cache.Materials.Warnings
                .Concat(diagnostic is null ? Array.Empty<string>() : new[] { diagnostic })
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (notices.Length == 0) return;
            lock (rewriteCacheStateLock)
            {
                cache.Check();
                // Existing notice and new notices are joined by newlines; for notice "A" and
                // notices "B","B", the result is "A" then "B" on separate lines.
                string notice = string.Join(Environment.NewLine, new[] { Snapshot.Notice }
                    .Where(static value => !string.IsNullOrEmpty(value))
                    .Concat(notices));
                try
                {
                    // A failure to publish the notice is ignored, as is cancellation below; other
                    // exceptions from the commit propagate.
                    Set(Snapshot with { Notice = notice });
                }
                catch (Exception)
                {
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
    /// <summary>
    /// Any exception from finish, cancellation included, is recorded as an operation failure
    /// instead of being rethrown.
    /// </summary>
    private async Task RunFinishRecordingFailureAsync(Func<Task> finish)
    {
        try
        {
            await finish();
        }
        catch (Exception ex)
        {
            RecordDiagnostic(DiagnosticEventKind.OperationFailure, ex);
        }
    }
    public async Task CompleteQuickStartAsync(CancellationToken ct)
    {
        if (!Snapshot.IsAuthenticated || Snapshot.IsGuest)
        {
            throw new InvalidOperationException(L.T(LanguageKeys.QuickStartRequiresAccount));
        }
        // Already completed is a no-op; the preference save runs before the snapshot update, so a
        // failed save leaves QuickStartCompleted false.
        if (Snapshot.QuickStartCompleted) return;
        await SavePreferencesAsync(ct, true, null, null, null);
        Set(Snapshot with { QuickStartCompleted = true });
    }
}
