/*
 * Signs the user out of an account and loads account-related content on demand. Sign-out holds the
 * credential mutation semaphore and repeatedly checks that the captured authentication is still
 * current. It then tears down background work and stored credentials, resets account state and
 * rethrows the first failure only after cleanup has finished. Loaded section ids are kept in
 * loadedAccountSections, and the commission refresh checks account identity before it writes
 * details into the snapshot.
 */
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using static baa.dli;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task LeaveAccountAsync(bool guest, CancellationToken ct, PanelSession? expectedSession = null, AuthenticationScope? expected = null)
    {
        // Authentication is captured before waiting on the semaphore, so later checks compare
        // against the state seen when the call began; with no backend and no expected scope, only
        // a given session is checked.
        var authentication = expected ?? (backend == null ? null : CaptureAuthentication(backend));
        void CheckCurrent()
        {
            if (expectedSession != null) CheckSessionAndAuthentication(expectedSession, authentication, ct);
            else if (authentication != null) CheckAuthentication(authentication, ct);
        }
        await credentialMutation.WaitAsync(ct);
        try
        {
            CheckCurrent();
            // The check is passed down so the core can repeat it after its awaits.
            await LeaveAccountCoreAsync(guest, ct, CheckCurrent);
        }
        finally { credentialMutation.Release(); }
    }

    private async Task LeaveAccountCoreAsync(bool guest, CancellationToken ct, Action checkCurrent)
    {
        CancelManagedRefresh();
        CancelUpdateForAuthenticationChange();
        CancelConnectionRecovery(true, true);
        // A failed disconnect is recorded rather than thrown, so sign-out still proceeds.
        Exception? failure = null;
        try { await DisconnectAsync(ct); }
        catch (Exception ex) { failure = ex; }
        // Anything thrown here comes before stored state is touched, leaving the account signed
        // in.
        RequireKnownConfiguration();
        if (mrsCleanupPending) throw MrsCleanupPending();
        checkCurrent();
        rememberCurrentSession = false;
        var current = backend;
        if (current != null)
        {
            // CancellationToken.None keeps cancellation from stopping this step partway; only
            // credential storage failures are caught.
            try { await new RememberedSessionPolicy(directory, backendScope ?? current.GatewayBinding).SaveAsync(false, CancellationToken.None); }
            catch (Exception ex) when (CredentialStorageFailure(ex)) { failure ??= ex; }
        }
        try { if (backend != null) await backend.LogoutAsync(CancellationToken.None); }
        catch (Exception ex) { failure ??= ex; guest = true; }
        try { new ManagedAccessStore(directory).Delete(); }
        catch (Exception ex) when (CredentialStorageFailure(ex)) { failure ??= ex; guest = true; }
        // This is checked again after the awaits, before in-memory account state is cleared.
        checkCurrent();
        accountSession = null;
        CurrentAccountScope = null;
        purchaseAccount = null;
        ClearAccountDisplay(guest);
        UpdateProfiles();
        try { await SavePreferencesAsync(CancellationToken.None); }
        catch (Exception ex) { failure ??= ex; }
        EnsureManagedRefreshScheduled();
        // The ??= assignments keep the first failure, which is wrapped only after all cleanup has
        // run.
        if (failure != null) throw new InvalidOperationException(L.T(BfY()), failure);
    }

    private async Task LoadAccountContentAsync(ClientRequest request, CancellationToken ct)
    {
        var id = request.Id;
        // Only these four ids are accepted, and every id except aSR() needs an authenticated,
        // non-guest snapshot.
        if (id != aSR() && id != aQR() && id != Hc() && id != aSr())
            throw new InvalidOperationException(Bfy());
        if (id != aSR() && (!Snapshot.IsAuthenticated || Snapshot.IsGuest))
            throw new InvalidOperationException(aWO());
        // An already loaded section is skipped unless request.Flag forces a reload.
        if (!request.Flag && loadedAccountSections.Contains(id)) return;
        var authentication = CaptureAuthentication(backend);
        CheckAuthentication(authentication, ct);
        if (id == aSR())
        {
            if (accountSession != null) await RequireSessionAsync(ct);
            await RefreshPlansAsync(ct);
        }
        else if (id == aQR()) await RefreshOrdersAsync(ct);
        else if (id == Hc()) await RefreshTicketsAsync(ct);
        else if (id == aSr())
        {
            var page = Snapshot.InvitationPage;
            var size = Snapshot.InvitationPageSize;
            var session = await RequireSessionAsync(ct);
            await LoadInvitationsAsync(session, size, page, ct);
        }
        // Rechecking here keeps a section from being marked loaded if authentication changed
        // during the load.
        CheckAuthentication(authentication, ct);
        loadedAccountSections.Add(id);
    }

    /// <summary>
    /// With pageSize 10 and Total 25, latest is 24/10+1 = 3; from page 5 this retries page 3, then
    /// page 1, and returns the third result whatever it holds. Total 0 gives latest 1, and Math.Min
    /// caps the page count at int.MaxValue.
    /// </summary>
    private static async Task<RecordPage> LoadAllRecordPagesAsync(Func<int, Task<RecordPage>> load, int startPage, int pageSize)
    {
        var current = startPage;
        for (var retry = 0; ; retry++)
        {
            var firstPage = await load(current);
            if (firstPage.Total < 0) throw new BackendException(BackendErrorKind.Response, L.T(BfZ()));
            var latest = (int)Math.Min(int.MaxValue, firstPage.Total == 0 ? 1 : (firstPage.Total - 1) / pageSize + 1);
            if (current <= latest || retry == 2) return firstPage;
            current = retry == 0 ? latest : 1;
        }
    }

    private async Task<long?> RefreshCommissionSummaryAsync(PanelSession session, CancellationToken ct)
    {
        RequireCommissionAccount();
        var expectedAccount = CurrentAccountScope;
        // The old balance is cleared before the request, so a stale value is not shown while it
        // loads.
        Set(Snapshot with { AvailableCommissionCents = null }, false);
        var account = await backend!.AccountAsync(session, ct);
        var currentAccount = string.Concat(session.AccountBinding, '\u001F', ManagedClient.SubscriptionId(account.Email));
        // The account key and the scope captured before the await must both match, and the session
        // must still be the current accountSession.
        if (expectedAccount != CurrentAccountScope || currentAccount != expectedAccount || !ReferenceEquals(session, accountSession)) throw new BackendException(BackendErrorKind.IdentityMismatch, L.T(Bfz()));
        if (account.Banned) { await LeaveAccountAsync(false, ct); throw new InvalidOperationException(L.T(aaW())); }
        var available = CommissionAmounts.OptionalCents(account.Fields, "commission_balance");
        // Old entries with these labels are removed first so that a refresh does not duplicate
        // them; an absent field leaves them removed.
        var invitations = Snapshot.InvitationDetails.Where(x => x.Label != avl()).ToList();
        var details = Snapshot.AccountDetails.Where(x => x.Label != avl() && x.Label != cb()).ToList();
        if (available is long amount)
        {
            invitations.Add(new DetailItem(avl(), Money(amount)));
            details.Add(new DetailItem(avl(), Money(amount)));
        }
        var limit = CommissionAmounts.OptionalCents(account.Fields, "commission_withdraw_limit");
        if (limit is long minimum) details.Add(new DetailItem(cb(), Money(minimum)));
        Set(Snapshot with
        {
            AvailableCommissionCents = available,
            InvitationDetails = invitations,
            AccountDetails = details
        }, false);
        return available;
    }
}
