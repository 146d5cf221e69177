/*
 * Covers several client controller operations: refreshing the tun service status, getting the
 * backend client, rebinding a saved access proof to a new session, withdrawing commission, reading
 * metadata from downloaded node sources and restoring a portable recovery record. The status
 * refresh runs while holding the shared operation semaphore. The rebind and withdrawal paths
 * capture an authentication scope before awaiting and pass it to CheckAuthentication before using
 * what they loaded. The restore first writes its recovery record as uncommitted, then writes each
 * selected part, then marks the record committed, and only after that replaces the in-memory
 * profiles and snapshot.
 */
using System.Buffers;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Emoji.Wpf;
using HtmlAgilityPack;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.Storage;
using Dordator.Shared;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    async Task IClientController.RefreshTunServiceStatusAsync(CancellationToken cancellationToken)
    {
        using var scope = OperationLifetime(cancellationToken);

        // The wait uses the scope token, so cancelling ends the wait; Release sits inside
        // try/finally, so it only runs once the semaphore has been acquired.
        await operation.WaitAsync(scope.Token);
        try
        {
            await RefreshTunServiceAsync(scope.Token);
        }
        finally
        {
            operation.Release();
        }
    }

    private async Task<ManagedClient> UseBackendAsync(CancellationToken ct)
    {
        if (backend == null)
        {
            // The backend is created lazily; if it is still null afterwards, a localized notice
            // key takes priority over the generic message below.
            await InitializeBackendAsync(ct);
        }
        if (backend == null)
        {
            var noticeKey = Snapshot.LocalNoticeKey;
            if (noticeKey != null)
                throw new LocalizedOperationException(noticeKey);
        }
        return backend
               ?? throw new InvalidOperationException(Snapshot.Notice ?? L.T("client.runtime.backend_unavailable"));
    }

    private async Task RebindManagedAccessProofAsync(
        PanelSession previous,
        PanelSession next,
        CancellationToken ct)
    {
        // Only remembered sessions have a stored proof to rebind.
        if (backend == null || !rememberCurrentSession) return;
        var scope = CaptureAuthentication(backend);
        ManagedAccessProof? proof;
        try
        {
            // A cached proof is used before reading the store; a storage failure ends the rebind
            // without an error.
            proof = managedAccessProof ?? await new ManagedAccessStore(directory).LoadAsync(ct);
        }
        catch (Exception exception) when (CredentialStorageFailure(exception))
        {
            return;
        }
        CheckAuthentication(scope, ct);
        var profile = profiles.FirstOrDefault(candidate => candidate.Id == proof?.ProfileId);
        // The proof must belong to a known profile, match the previous session and saved source,
        // and carry the same account binding as the new session; only its session stamp changes.
        if (proof == null
            || profile == null
            || !proof.Matches(AccessServiceScope, previous, profile.SavedSource())
            || proof.AccountBinding != next.AccountBinding)
            return;
        await new ManagedAccessStore(directory).SaveAsync(
            proof with { SessionStamp = ManagedAccessProof.SessionStampFor(next) },
            () => CheckAuthentication(scope, ct),
            ct);
    }

    public async Task WithdrawCommissionAsync(
        PanelSession session,
        string method,
        string account,
        CancellationToken ct)
    {
        // The previous mutation result is cleared first, so it stays cleared even when a check
        // below throws.
        Set(Snapshot with { LastCommissionMutation = null });
        RequireCommissionAccount();
        var selected = Required(method, "withdrawal method");
        var recipient = Required(account, "withdrawal account").Trim();
        var scope = CaptureAuthentication(backend);
        var options = await LoadWithdrawalOptionsAsync(session, ct);
        CheckAuthentication(scope, ct);
        if (Snapshot.AvailableCommissionCents is not { } availableCents)
            throw new InvalidOperationException(L.T("runtime.commission_balance_unavailable"));
        if (!options.Enabled)
            throw new InvalidOperationException(L.T("runtime.withdrawal_disabled"));
        // The method has to be listed by the server (exact, case-sensitive match) and contain
        // "usdt" in any case; "USDT-TRC20" passes only if the server also lists it.
        if (!options.Methods.Contains(selected, StringComparer.Ordinal)
            || !selected.Contains("usdt", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(L.T("runtime.withdrawal_method_unsupported"));
        // The whole available balance is compared with the minimum; for example, 950 cents against
        // a 1000 cent minimum throws.
        if (availableCents < options.MinimumAmountCents)
            throw new InvalidOperationException(L.T("runtime.withdrawal_minimum_required"));
        await MutateCommissionAsync(
            CommissionMutationKind.Withdrawal,
            () => backend!.SubmitCommissionWithdrawalAsync(
                selected,
                recipient,
                ct),
            session,
            ct);
    }

    private async Task<OfflineNodeInventory.Metadata> CaptureDownloadedSourceMetadataAsync(
        StoredProfile candidate,
        ClientSettings settings,
        CancellationToken ct)
    {
        var providerBytes = await PrepareProviderBytesAsync(
            candidate,
            settings,
            ct,
            null,
            true);
        var metadata = OfflineNodeInventory.FromDownloadedNodeSources(
            candidate,
            settings,
            ProfileRepository.Parse(providerBytes));
        // The method throws only when there are no targets and every provider is resolved or
        // pending, which includes having no providers at all; a provider with any other status
        // lets the empty result through.
        if (metadata.Targets.Length == 0 && metadata.Providers.All(p => p.IsResolved || p.Status == "profile.summary.status.pending"))
            throw new InvalidDataException(L.T("update.downloaded_config_no_nodes"));
        return metadata;
    }

    private async Task RestoreRecordAsync(
        PortableRecoveryRecord record,
        bool resetMarker,
        bool restoreProfiles,
        bool restoreRewrite,
        bool restorePreferences,
        bool restorePublication,
        CancellationToken cancellationToken)
    {
        // Validation/generation side effects must precede the marker below. If the
        // process stops while marked, the participants present at that instant
        // either recover the previous bytes or finish an equal-to-newest set.
        ValidateSettings(record.Settings);
        record.Rewrite.GenerateConfig();
        await LoadNodeSelectionsAsync(false, cancellationToken);
        var nodeDetectionOptions = record.NodeDetectionOptions;
        // Detection options come from the record, then from the preferences file if nothing is
        // loaded yet, then from the snapshot, and are always validated.
        if (nodeDetectionOptions == null && !loaded)
        {
            var persisted = await ReadPreferencesAsync(
                Path.Combine(PreferencesDirectory, SettingsFile), cancellationToken);
            nodeDetectionOptions = persisted?.NodeDetectionOptions;
        }
        nodeDetectionOptions = ValidateNodeDetectionOptions(nodeDetectionOptions ?? Snapshot.NodeDetectionOptions);
        // Marking the record uncommitted before the writes lets an interrupted restore be detected
        // and recovered.
        if (resetMarker)
            await SavePortableRecoveryAsync(record with { Committed = false }, cancellationToken);
        if (restoreProfiles)
            await repository.SaveAsync(record.Profiles, cancellationToken);
        if (restoreRewrite)
            await rewrite.SaveSettingsAsync(record.Rewrite, cancellationToken);
        var restoredSnapshot = Snapshot with
        {
            ProfileId = record.ProfileId,
            IsGuest = record.IsGuest,
            QuickStartCompleted = record.QuickStartCompleted,
            Settings = record.Settings,
            Rewrite = record.Rewrite,
            NodeDetectionOptions = nodeDetectionOptions,
            PortableRecoveryRequired = false,
            PortablePreview = null
        };
        if (restorePreferences)
        {
            await SavePreferencesAsync(
                cancellationToken,
                restoredSnapshot: restoredSnapshot);
        }
        if (restorePublication && record.HasFolderPublication)
        {
            // A null previous publication means there was no publication file, so the current one
            // is removed.
            if (record.PreviousFolderPublication == null)
            {
                File.Delete(FolderPublicationPath);
            }
            else
            {
                await PortableProfileArchive
                    .WriteAsync(FolderPublicationPath, record.PreviousFolderPublication, cancellationToken);
            }
        }
        // The committed mark is written only after every selected write has finished; the
        // in-memory state is replaced after that.
        await SavePortableRecoveryAsync(record with { Committed = true }, cancellationToken);
        profiles = record.Profiles.Select(repository.BindResources).ToList();
        Set(restoredSnapshot);
        UpdateProfiles();
        portableCandidate = null;
        TryDeleteCommittedPortableRecovery();
    }
}
