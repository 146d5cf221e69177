/*
 * Loads account pages into the shared Snapshot: commissions, deposit preparation, order detail,
 * invitations, orders, automation logs and geo resources. Each loader fetches from the backend,
 * the service or the geo store, then writes a new Snapshot copy through Set, so later steps read
 * what earlier steps stored. The order-detail, invitations and orders loaders capture the
 * authentication state before their request and pass it to CheckAuthentication before storing
 * results. The paged loaders go through LoadClampedAsync and add their section to
 * loadedAccountSections only after the page is stored.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Shared;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    private async Task LoadCommissionsAsync(PanelSession session, CancellationToken ct)
    {
        // The balance and the withdrawal options are loaded separately, so one failing does not
        // stop the other. SessionExpired and IdentityMismatch errors propagate at once. Other
        // backend errors are collected and thrown together afterwards as one
        // InvalidOperationException, with messages joined by newlines.
        RequireCommissionAccount();
        var failures = new List<string>();
        try
        {
            _ = await LoadCommissionBalanceAsync(session, ct);
        }
        catch (BackendException ex) when (ex.Kind is not (BackendErrorKind.SessionExpired or BackendErrorKind.IdentityMismatch))
        {
            failures.Add(ex.Message);
        }

        try
        {
            _ = await LoadWithdrawalOptionsAsync(session, ct);
        }
        catch (BackendException ex) when (ex.Kind is not (BackendErrorKind.SessionExpired or BackendErrorKind.IdentityMismatch))
        {
            failures.Add(ex.Message);
        }

        // An accepted transfer is settled once a balance is known. An accepted withdrawal first
        // needs a ticket refresh; if that refresh fails, NeedsRefresh stays set and the error
        // joins the collected failures.
        var mutation = Snapshot.LastCommissionMutation;
        if (mutation is not null && mutation.Outcome == CommissionMutationOutcome.Accepted)
        {
            if (mutation.Kind == CommissionMutationKind.Transfer &&
                Snapshot.AvailableCommissionCents.HasValue)
            {
                Set(Snapshot with { LastCommissionMutation = mutation with { NeedsRefresh = false } });
            }
            else if (mutation.Kind == CommissionMutationKind.Withdrawal)
            {
                try
                {
                    await RefreshTicketsAsync(ct, deferSessionRevocation: false);
                    Set(Snapshot with { LastCommissionMutation = mutation with { NeedsRefresh = false } });
                }
                catch (BackendException ex) when (ex.Kind is not (BackendErrorKind.SessionExpired or BackendErrorKind.IdentityMismatch))
                {
                    failures.Add(ex.Message);
                }
            }
        }
        if (failures.Count > 0)
            throw new InvalidOperationException(string.Join(Environment.NewLine, failures));
    }

    private async Task PrepareDepositAsync(PanelSession session, ClientRequest request, CancellationToken ct)
    {
        var account = RequireDepositAccount(session);
        // The request id must match the account's second item, or preparation is rejected.
        if (request.Id != account.Item2)
            throw new InvalidOperationException(L.T(""));
        // Old context and created order are cleared before the blocking-order read and account
        // check, so a failure in either leaves no stale deposit context.
        Set(Snapshot with { DepositContext = null, CreatedOrderId = null });
        Set(Snapshot with { LastDepositMutation = null });
        await ReadDepositBlockingOrderAsync(account, session, ct);
        CheckDepositAccount(account, session, ct);
        // A fresh Guid string identifies the new context, paired with the account's second item.
        Set(Snapshot with { DepositContext = new DepositContextItem(Guid.NewGuid().ToString(""), account.Item2) });
    }

    private async Task LoadOrderDetailAsync(string id, PanelSession session, CancellationToken ct, bool refreshBusiness)
    {
        var expected = CaptureAuthentication(backend);
        // Switching to another order clears detail, checkout and payment methods, so the previous
        // order's data is not shown while this one loads.
        if (Snapshot.OrderDetail?.Id != id)
            Set(Snapshot with { OrderDetail = null, Checkout = null, PaymentMethods = [] });
        var detail = OrderDetail(await backend.OrderDetailAsync(id, session, ct));
        CheckAuthentication(expected, ct);
        if (detail.Id != id)
            throw new BackendException(BackendErrorKind.Response, L.T("宿主返回的订单详情与已验证请求不一致。"));
        // An existing checkout is kept only if it belongs to this order and the order can still be
        // paid; its amount is then marked current.
        var checkout = detail.CanPay && Snapshot.Checkout?.OrderId == id
            ? Snapshot.Checkout with { AmountNeedsRefresh = false }
            : null;
        Set(Snapshot with { OrderDetail = detail, Checkout = checkout, Notice = null });
        // A business-state refresh follows only when asked for and the server status is 3.
        if (refreshBusiness && detail.ServerStatus == 3)
            await RefreshBusinessStateAsync(new ClientRequest(ClientAction.RefreshBusinessState), session, ct);
    }

    private async Task LoadInvitationsAsync(PanelSession session, int pageSize, int current, CancellationToken ct)
    {
        var expected = CaptureAuthentication(backend);
        var page = await LoadClampedAsync(
            current,
            pageSize,
            page => backend.InvitationsAsync(page, pageSize, session, ct));
        // Rows are built as the invitation record listing (ClientController.Closures.cs) builds them.
        var records = page.Records.Select(row => new InviteRecords { owner = this }.ToRow(row)).ToArray();
        CheckAuthentication(expected, ct);
        // Page number and size come from the page LoadClampedAsync returns, not from the
        // arguments.
        Set(Snapshot with
        {
            InvitationRecords = records,
            InvitationTotal = page.Total,
            InvitationPage = page.Current,
            InvitationPageSize = page.PageSize
        });
        loadedAccountSections.Add(Sections.Invitations);
    }

    private async Task LoadOrdersAsync(
        string? filter,
        int size,
        int current,
        CancellationToken ct,
        bool deferSessionRevocation)
    {
        var expected = CaptureAuthentication(backend);
        // A null filter becomes "all", and that string is what OrdersFilter stores.
        filter ??= "all";
        var query = CommerceRules.OrderFilter(filter);
        // A filter change empties the list and resets to page 1 before loading, so rows from the
        // old filter are not shown under the new one.
        if (Snapshot.OrdersFilter != filter)
        {
            Set(Snapshot with
            {
                Orders = [],
                OrdersPage = 1,
                OrdersPageLoaded = false,
                OrdersTotal = 0,
                OrdersFilter = filter
            });
        }
        var session = await RequireSessionAsync(ct, deferSessionRevocation);
        var page = await LoadClampedAsync(
            current,
            size,
            page => backend.OrdersAsync(page, size, query, session, ct));
        CheckAuthentication(expected, ct);
        // The stored page size is the requested size, while the page number and total come from
        // the reply.
        Set(Snapshot with
        {
            Orders = page.Records.Select(OrderSummary).ToArray(),
            OrdersPageLoaded = true,
            OrdersPage = page.Current,
            OrdersPageSize = size,
            OrdersTotal = page.Total,
            OrdersFilter = filter
        });
        loadedAccountSections.Add(Sections.Orders);
    }

    private async Task LoadAutomationRuntimeAsync(CancellationToken ct)
    {
        // The diagnostics flush is awaited, cancellable through ct, before the route journal lines
        // are read.
        await diagnostics.FlushAsync().WaitAsync(ct);
        Set(Snapshot with { RequestRouteLines = requestRoutes.Journal.Lines(L.T) });

        // The identity captured here is compared after the reply; if the automation account
        // changed meanwhile, nothing is stored for the old one.
        var expectedIdentity = Snapshot.AutomationAccountIdentity;
        try
        {
            var response = await service.SendAsync(
                new ServiceRequest(ServiceAction.GetLog, CoreLogSessionId: expectedIdentity),
                ct);
            // Missing Data is read as an empty array.
            var entries = JsonSerializer.Deserialize<CoreLogEntry[]>(response.Data ?? "[]")
                ?? Array.Empty<CoreLogEntry>();
            // Rejects the whole log reply if it has more than 2000 entries, more than 131072 bytes
            // counted as UTF-8 level plus message plus 8 per entry, or any incomplete entry.
            if (entries.Length > CoreLogBuffer.MaximumEntries || entries.Sum(static item =>
                8L + Encoding.UTF8.GetByteCount(item.Level ?? "") +
                Encoding.UTF8.GetByteCount(item.Message ?? "")) > 131072 ||
                entries.Any(item => item is null || item.Level is null || item.Message is null))
            {
                // This throw is caught below like any other failure, so an oversized reply only
                // marks the logs unavailable.
                throw new InvalidDataException("Core log response exceeds its bounded contract.");
            }
            if (expectedIdentity == Snapshot.AutomationAccountIdentity)
            {
                // Each message passes through CoreLogPrivacy.Redact before storing.
                Set(Snapshot with
                {
                    CoreLogs = entries.Select(static item => item with
                    {
                        Message = CoreLogPrivacy.Redact(item.Message ?? "")
                    }).ToArray(),
                    CoreLogsAvailable = true
                });
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested through ct propagates. Any other exception marks the
            // logs unavailable, and only while the identity is unchanged.
            throw;
        }
        catch (Exception)
        {
            if (expectedIdentity == Snapshot.AutomationAccountIdentity)
                Set(Snapshot with { CoreLogsAvailable = false });
        }
    }

    private async Task LoadGeoResourcesAsync(CancellationToken ct)
    {
        // Without a geo store, an empty snapshot with a blank revision is used.
        var next = HasGeoStore()
            ? await GeoStore.ReadAsync(ct)
            : new GeoResourceSnapshot("", [], false, []);
        var previous = Snapshot.GeoResources;
        // A revision change invalidates geo results before the new resources are stored. The first
        // load, with no previous snapshot, never invalidates.
        if (previous is not null && previous.Revision != next.Revision)
            InvalidateGeoResults(true);
        Set(Snapshot with { GeoResources = next });
    }
}
