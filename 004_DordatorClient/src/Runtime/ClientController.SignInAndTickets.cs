/*
 * Signs a user in, loads managed client configuration for account nodes, and refreshes ticket,
 * traffic and withdrawal data, writing every result into the shared Snapshot through Set. The
 * sign-in and ticket paths capture the authentication state before their first await and pass it
 * to CheckAuthentication after later awaits, before shared state changes. Sign-in fills
 * accountSession, rememberCurrentSession, backend and CurrentAccountScope, which the node sync and
 * the account scope helper later read. Ticket refreshes reconcile the last optimistic ticket
 * mutation with what the server now returns.
 */
namespace Dordator.Client.Runtime;

using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Buffers.Binary;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows.Forms;
using System.Windows.Threading;
using Dordator.Client.Backend;
using Dordator.Client.UI;
using L = Dordator.Client.Localization.L;
using Microsoft.Win32;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task AttachAccountNodesAsync(ManagedClient client, SiteResolution resolution, CancellationToken ct)
    {
        // A linked source lets the local timeout be told apart from cancellation by the caller.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var storedSession = rememberCurrentSession && accountSession != null;
        // Only a remembered session gets the five-second cap, so a slow configuration fetch can
        // give way to the stored session.
        if (storedSession) cts.CancelAfter(TimeSpan.FromSeconds(5));
        Exception problem;
        try
        {
            var configuration = await client.ClientConfigurationAsync(cts.Token);
            // The configuration may arrive after the caller cancelled, so nothing is applied in
            // that case.
            ct.ThrowIfCancellationRequested();
            ApplyManagedConfiguration(resolution, configuration);
            Set(Snapshot with { Notice = null }, false);
            return;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && cts.IsCancellationRequested)
        {
            // Without a stored session no timer is set, so this branch is reached only after the
            // five-second cap expires; it becomes a transport error.
            problem = new BackendException(BackendErrorKind.Transport, L.T("web.connect.timeout"), null);
        }
        catch (Exception exception) when (storedSession && AllowsAccessFallback(exception))
        {
            // Other failures are caught only with a stored session and when AllowsAccessFallback
            // accepts them; anything else propagates to the caller.
            problem = exception;
        }
        ct.ThrowIfCancellationRequested();
        // If the stored-session fallback declines, the account is marked not ready and the failure
        // is recorded for display.
        if (!await FallBackToStoredSessionAfterCachedAccessAsync(problem, ct))
        {
            Set(Snapshot with
            {
                IsAccountReady = false,
                AccountNodeSyncFailed = true,
                AccountNodeSyncIssue = RecordOperationFailure(problem)
            }, false);
        }
    }

    public async Task RefreshTicketDetailAsync(long id, PanelSession session, CancellationToken ct)
    {
        var element = await backend.TicketDetailAsync(id, session, ct);
        var item = TicketPresentation.Parse(element, true);
        ct.ThrowIfCancellationRequested();
        // A known ticket is replaced in place, keeping list order; an unknown one is put first, so
        // tickets [5, 3] refreshed with id 7 become [7, 5, 3].
        var current = Snapshot.Tickets.Any(candidate => candidate.Id == item.Id)
            ? Snapshot.Tickets.Select(candidate => candidate.Id == item.Id ? item : candidate).ToArray()
            : [item, .. Snapshot.Tickets];
        var mutation = Snapshot.LastTicketMutation;
        if (mutation?.TicketId == item.Id && mutation.NeedsRefresh)
        {
            // The optimistic reply counts as visible when the server already confirmed it, when a
            // close is reflected in the status, or when a reply of the user's own with the same
            // text now appears that was not among the matching replies recorded before the
            // mutation.
            var optimisticMessageVisible = mutation.Outcome == TicketMutationOutcome.Accepted ||
                // TicketPresentation labels a closed ticket (status 1) with this token.
                mutation.Kind == TicketMutationKind.Close && item.Status == Tokens.T1047 ||
                mutation.PendingReply is { } reply &&
                  item.MessageItems.Any(message =>
                      message.IsMe == true &&
                      string.Equals(message.Text, reply, StringComparison.Ordinal) &&
                      mutation.PreviousMatchingReplies?.Contains(message.Id) != true);
            // The mutation is settled once: NeedsRefresh is cleared so later refreshes skip it,
            // and the outcome can only move to Accepted, never back.
            mutation = mutation with
            {
                Outcome = optimisticMessageVisible ? TicketMutationOutcome.Accepted : mutation.Outcome,
                NeedsRefresh = false,
                PendingReply = null,
                PreviousMatchingReplies = null
            };
        }
        Set(Snapshot with { Tickets = current, LastTicketMutation = mutation }, false);
    }

    public async Task RefreshTrafficAsync(int current, int pageSize, PanelSession session, CancellationToken ct)
    {
        // The snapshot stores the page number, total and size from the returned page rather than
        // the requested values.
        var page = await LoadClampedAsync(current, pageSize, page => backend.TrafficAsync(session, page, pageSize, ct));
        // Each record is turned into a row together with its position within the page.
        var rows = page.Records.Select((x, index) => new TrafficRecords { page = page }.ToRow(x, index)).ToArray();
        ct.ThrowIfCancellationRequested();
        Set(Snapshot with { TrafficRecords = rows, TrafficTotal = page.Total, TrafficPage = page.Current, TrafficPageSize = page.PageSize }, false);
    }

    public async Task RefreshTicketsAsync(int current, int pageSize, bool deferSessionRevocation, CancellationToken ct)
    {
        // Captured before any await so the check after loading sees whether authentication changed
        // while requests were in flight.
        var authentication = CaptureAuthentication(backend);
        var session = await RequireSessionAsync(ct, deferSessionRevocation);
        var page = await LoadClampedAsync(current, pageSize,
            index => backend.TicketsAsync(session, index, pageSize, ct));
        var tickets = page.Records.Select(x => TicketPresentation.Parse(x, false)).ToArray();
        CheckAuthentication(authentication, ct);
        Set(Snapshot with { Tickets = tickets, TicketsTotal = page.Total, TicketsPage = page.Current, TicketsPageSize = page.PageSize }, false);
        // The section counts as loaded only after the snapshot write succeeded.
        loadedAccountSections.Add(Sections.Tickets);
    }

    private async Task<WithdrawalOptions> RefreshWithdrawalAsync(PanelSession session, CancellationToken ct)
    {
        // Cleared first so old options are not shown while loading; if the request throws,
        // Withdrawal stays null.
        Set(Snapshot with { Withdrawal = null }, false);
        var options = CommissionAmounts.Withdrawal(await backend.WithdrawalConfigurationAsync(session, ct));
        Set(Snapshot with { Withdrawal = options }, false);
        return options;
    }

    /// <summary>
    /// The account scope a sign-in sets, which the account rereads check: the session's account
    /// binding and the account's subscription id, joined by a unit separator.
    /// </summary>
    internal static string AccountScopeOf(PanelSession session, string email) =>
        session.AccountBinding + '\u001F' + ManagedClient.SubscriptionId(email);

    private async Task<long> SignInAsync(ManagedClient client, ClientRequest request, CancellationToken ct)
    {
        var authentication = CaptureAuthentication(client);
        CheckAuthentication(authentication, ct);
        ManagedClient? publicClient = null;
        SiteResolution? resolution = null;
        JsonElement? configuration = null;
        try
        {
            // With discovery configured, the site is resolved and the configuration is fetched
            // through the gateways and parsed before any credentials are sent.
            if (backendDiscovery is not null)
            {
                using (var resolver = CreateSiteResolver())
                {
                    resolution = await resolver.ResolveAsync(true, ct);
                    CheckAuthentication(authentication, ct);
                    publicClient = PublicManagedClient(resolution.Gateways, client.Identity, true);
                    configuration = await publicClient.ClientConfigurationAsync(ct);
                    ManagedSubscriptionPolicy.Parse(configuration.Value);
                    AnnouncementFeed.ClientAlert(configuration.Value);
                    CheckAuthentication(authentication, ct);
                }
            }

            // Without discovery, login goes through the client that was passed in.
            var loginClient = publicClient ?? client;
            var session = await loginClient.LoginAsync(Required(request.Text, ""), Required(request.Secret, ""), ct);
            CheckAuthentication(authentication, ct);
            var account = await loginClient.AccountAsync(session, ct);
            CheckAuthentication(authentication, ct);
            // A banned account stops sign-in before the current connection is touched.
            if (account.Banned)
                throw new InvalidOperationException(L.T(""));

            // Recovery is cancelled and the current connection dropped before the new session
            // replaces the old one.
            CancelConnectionRecovery(true, true);
            await DisconnectAsync(ct, false, false, false);
            CheckAuthentication(authentication, ct);
            var remember = await PersistSessionChoiceAsync(authentication, session, request.Flag, ct, loginClient);
            CheckAuthentication(authentication, ct);
            // Ownership passes to backend; publicClient is cleared so finally leaves it open, and
            // the old client is disposed.
            if (publicClient is not null)
            {
                backend = publicClient;
                publicClient = null;
                client.Dispose();
            }

            accountSession = session;
            rememberCurrentSession = remember.Remember;
            // The scope stays null while the display is reset and configuration applied, and is
            // set only once the account is known.
            CurrentAccountScope = null;
            ClearAccountDisplay(false);
            if (resolution is not null)
                ApplyManagedConfiguration(resolution, configuration!.Value);
            purchaseAccount = account;
            // For example a binding "b" and subscription id "s" give "b", a unit separator, then
            // "s".
            CurrentAccountScope = AccountScopeOf(session, account.Email);
            ApplyAccountPresentation(account);
            UpdateProfiles();
            Set(Snapshot with
            {
                IsAuthenticated = true,
                Email = account.Email,
                UserName = account.Email,
                RememberLogin = remember.Remember,
                AuthenticationStorageWarning = remember.Warning
            }, false);
            // The intent comes from the authentication captured at the start.
            return authentication.Intent;
        }
        finally
        {
            // Disposes the public client only when sign-in failed before the ownership swap.
            publicClient?.Dispose();
            // Runs on success and failure alike, so a managed refresh is scheduled either way.
            EnsureManagedRefreshScheduled();
        }
    }
}
