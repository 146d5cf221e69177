using System.IO;
using System.Text;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController
{
    /// <summary>
    /// Reads a profile file chosen for import (a fully qualified path, within the profile size
    /// limit, strict UTF-8) and parses it: a manual import reads share links leniently (see
    /// ProfilePreparation.ParseManualImport), any other import strictly. The draft goes to
    /// <paramref name="found"/>; the text read is returned.
    /// </summary>
    private async Task<string> InternalImportConfigurationAsync(string file, bool manual, Action<ManualImportDraft> found,
        CancellationToken ct)
    {
        var text = new UTF8Encoding(false, true).GetString(await PortableProfileArchive.ReadAsync(file, ct));
        ct.ThrowIfCancellationRequested();
        if (manual)
            found(ProfilePreparation.ParseManualImport(text));
        else
        {
            var configuration = ProfilePreparation.ParseImport(text);
            found(new ManualImportDraft(configuration, new ManualShareSummary(
                (configuration[ProfilePreparation.ProxiesField] as System.Text.Json.Nodes.JsonArray)?.Count ?? 0, 0, [], false)));
        }
        return text;
    }

    /// <summary>
    /// The refusal of a request the service (001, ServiceHost) has no operation for: the client
    /// code that would send it can't work, so it stops here and says which operation is missing.
    /// </summary>
    private static NotSupportedException ServiceOperationMissing(string operation) =>
        new($"The Dordator service has no '{operation}' operation.");

    /// <summary>The same refusal where the code awaits the service's reply.</summary>
    private static Task<ServiceReply> RefuseServiceOperationAsync(string operation) =>
        Task.FromException<ServiceReply>(ServiceOperationMissing(operation));

    /// <summary>
    /// The account a deposit is for: the session's account binding and the account identity the
    /// client shows. A guest or a signed-out client has none. Deposits go through the billing
    /// stand-in (Backend/PanelBilling.cs), whose orders stay unpaid.
    /// </summary>
    private (string Binding, string Identity) RequireDepositAccount(PanelSession session)
    {
        if (!Snapshot.IsAuthenticated || Snapshot.IsGuest || string.IsNullOrEmpty(Snapshot.AutomationAccountIdentity))
            throw new InvalidOperationException(L.T("Sign in to an account to make a deposit."));
        return (session.AccountBinding, Snapshot.AutomationAccountIdentity);
    }

    /// <summary>Throws once the session or the shown account is no longer the one the deposit was prepared for.</summary>
    private void CheckDepositAccount((string Binding, string Identity) account, PanelSession session, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!ReferenceEquals(accountSession, session)
            || account != (session.AccountBinding, Snapshot.AutomationAccountIdentity))
            throw new BackendException(BackendErrorKind.IdentityMismatch, L.T("ApiError.AccountSessionMismatch"));
    }

    /// <summary>
    /// Reads the account's pending order (see UpdatePendingOrderAsync) for the deposit window, which
    /// offers to pay or cancel an unpaid one; until then it blocks a new deposit (CreateDepositAsync).
    /// </summary>
    private async Task ReadDepositBlockingOrderAsync((string Binding, string Identity) account, PanelSession session, CancellationToken ct)
    {
        await UpdatePendingOrderAsync(session, account, ct);
    }

    /// <summary>After an order completes: the purchase account (plan, balance) and the order list again.</summary>
    private async Task RefreshBusinessStateAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        await RefreshPurchaseAccountAsync(session, ct);
        await RefreshOrdersAsync(ct);
    }

    /// <summary>
    /// Whether nothing a geo schedule was built from has drifted since: settings, account, account
    /// scope, backend, session, sign-in state, authentication intent and connection generation
    /// (the checks the automatic geo run makes before it starts).
    /// </summary>
    private bool IsGeoScheduleCurrent(GeoSchedule schedule) =>
        schedule.Settings == Snapshot.Settings
        && string.Equals(schedule.Account, Snapshot.AutomationAccountIdentity, StringComparison.Ordinal)
        && string.Equals(schedule.AccountScope, CurrentAccountScope, StringComparison.Ordinal)
        && ReferenceEquals(schedule.Backend, backend) && ReferenceEquals(schedule.Session, accountSession)
        && (schedule.Authenticated, schedule.Guest, schedule.Email) == (Snapshot.IsAuthenticated, Snapshot.IsGuest, Snapshot.Email)
        && schedule.Authentication == Volatile.Read(ref authenticationIntent)
        && schedule.Generation == Interlocked.Read(ref connectionGeneration);

    /// <summary>
    /// A saved subscription applied to the running core: .21's UpdateProfileAsync, which does this
    /// job, with its parameters in the order its callers use (restorePlan is its providerRefresh).
    /// </summary>
    private Task<ProfileRefreshOutcome> ApplySavedSubscriptionAsync(StoredProfile profile,
        Func<StoredProfile, Task<string>> prepare, CancellationToken ct, bool restorePlan = false,
        StoredProfile? previous = null) =>
        UpdateProfileAsync(profile, previous, ct, restorePlan, prepare);

    /// <summary>
    /// Hands the provider interval schedule from one revision of a profile to another: a schedule
    /// kept for <paramref name="from"/> is kept for <paramref name="to"/> (intervals and next
    /// attempts unchanged); a schedule for any other profile is left alone.
    /// </summary>
    private void RestoreRuntimeIntervals(StoredProfile? from, StoredProfile to)
    {
        lock (nodeSourceRefreshLock)
            if (from is not null && providerIntervalProfile == from)
                providerIntervalProfile = to;
    }

    /// <summary>
    /// Puts back what a portable import changed, from its recovery record: .43's RestoreRecordAsync,
    /// which does this job, under the parameter names and order its callers use. In order: the
    /// profile list, the rewrite settings, the preferences, the launch journal (the recovery record
    /// itself, marked not done again first when the import had already committed it) and the
    /// folder publication that sync partners see.
    /// </summary>
    private Task RestorePortableRecordAsync(PortableRecoveryRecord record, CancellationToken ct,
        bool restoreData, bool restoreSettings, bool restoreState, bool restoreLaunchJournal, bool mutateLive) =>
        RestoreRecordAsync(record, resetMarker: restoreLaunchJournal, restoreProfiles: restoreData,
            restoreRewrite: restoreSettings, restorePreferences: restoreState, restorePublication: mutateLive, ct);

    /// <summary>
    /// The publisher's release configuration read without a session (a public panel client on the
    /// resolved gateways): .Events' LoadBackendErrorsAsync, which does this job, in the parameter
    /// order its callers use.
    /// </summary>
    private Task<System.Text.Json.JsonElement> ReadPublisherReleaseAsync(ClientIdentity identity, CancellationToken ct,
        bool loadErrorMessages) => LoadBackendErrorsAsync(identity, loadErrorMessages, ct);

    /// <summary>The release configuration the update manager checks against, for this client's identity.</summary>
    private Task<System.Text.Json.JsonElement> RefreshPublisherReleaseAsync(CancellationToken ct) =>
        ReadPublisherReleaseAsync((backendDiscovery ?? throw new InvalidOperationException(L.T("Busy.Client"))).Identity, ct, false);

    /// <summary>Moves <paramref name="amount"/> cents of commission to the account balance through the panel.</summary>
    private Task<System.Text.Json.JsonElement> SendCommissionTransferAsync(PanelSession session, long amount, CancellationToken ct) =>
        (backend ?? throw new InvalidOperationException(L.T("Busy.Client"))).TransferCommissionAsync(session, amount, ct);

    /// <summary>
    /// The core's proxy providers with their nodes' latency history (the core's /providers/proxies
    /// API through the service; the probe core's when <paramref name="probeId"/> is given). Null
    /// when the configuration declares no providers, or when the service does not answer it: the
    /// history is then simply not imported.
    /// </summary>
    private async Task<System.Text.Json.Nodes.JsonObject?> ReadLatencyProvidersAsync(string configuration, string? probeId,
        CancellationToken ct)
    {
        if (System.Text.Json.Nodes.JsonNode.Parse(configuration)?[ProviderSections.ProviderSets]
            is not System.Text.Json.Nodes.JsonObject { Count: > 0 })
            return null;
        var reply = await service.SendAsync(new ServiceRequest(probeId is null ? ServiceAction.CoreGet : ServiceAction.ProbeGet,
            Path: "/providers/proxies", ProbeId: probeId), ct);
        if (!reply.Success || reply.Data is null) return null;
        return System.Text.Json.Nodes.JsonNode.Parse(reply.Data)?["providers"] as System.Text.Json.Nodes.JsonObject;
    }
}
