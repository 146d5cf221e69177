/*
 * Turns backend account, order, payment-method and checkout JSON into the display items and
 * snapshot fields the client UI reads, and resets that state when the account changes. Money
 * values arrive as non-negative integer cents through OptionalMoney, which every amount path here
 * shares. A negative amount, a bad identifier or an unusable checkout response raises a
 * BackendException of kind Response instead of being shown. Each state change builds a new
 * snapshot with a with-expression and passes it to Set, so fields not named keep their previous
 * values. ClearAccountDisplay also issues a fresh automation account identity, which
 * PublishManagedInventory later uses when keying cache entries.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

public sealed partial class ClientController : IClientController, IAsyncDisposable
{
    /// <summary>
    /// A null inventory is ignored and leaves any cached entry untouched. Otherwise
    /// nodeInventoryCache is replaced by a copy with the entry added or overwritten, so code still
    /// holding the old dictionary reference keeps an unchanged view. The copy always uses ordinal
    /// key comparison.
    /// </summary>
    private void PublishManagedInventory(StoredProfile stored, OfflineNodeInventory.Metadata? inventory)
    {
        if (inventory == null)
        {
            return;
        }
        // The key is derived from the stored profile and the current AutomationAccountIdentity;
        // ClearAccountDisplay replaces that identity with a new GUID on each account change.
        nodeInventoryCache = new Dictionary<string, OfflineNodeInventory.Metadata>(nodeInventoryCache, StringComparer.Ordinal)
        {
            [InventoryCacheKey(stored, Snapshot.AutomationAccountIdentity)] = inventory
        };
    }
    private void ApplyAccountPresentation(PanelAccount account)
    {
        JsonElement fields = account.Fields;
        // The invite code is the first string element of invite_codes. A missing field, a
        // non-array value or an array with no strings yields an empty string; for example [7,
        // "AB12", "CD34"] gives "AB12".
        string inviteCode = fields.TryGetProperty("invite_codes", out JsonElement codes) && codes.ValueKind == JsonValueKind.Array ? codes.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).FirstOrDefault() ?? "" : "";
        // operator_site is read only when an operator configuration has been loaded; otherwise
        // InvitationUrl receives null for the site.
        string inviteUrl = InvitationUrl(operatorConfiguration == null ? null : Protocol.OptionalString(operatorConfiguration.Value, "operator_site"), inviteCode);
        List<DetailItem> details = new() {
            new DetailItem("Email", account.Email),
            new DetailItem("Expires", account.ExpiresAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "Permanent")
        };
        AddMoneyDetail(details, fields, "balance", "Balance");
        AddMoneyDetail(details, fields, "commission_balance", "Commission balance");
        // A negative transfer limit is clamped to zero before formatting, so this row never shows
        // a negative size.
        details.Add(new DetailItem("Transferable this period", FormatBytes(Math.Max(0L, account.TransferLimit))));
        // 0 shows None and a positive 32-bit value shows #n, for example 12 becomes #12. A missing
        // field, a string, a negative number or one outside int range shows Unknown.
        details.Add(new DetailItem("Plan ID", fields.TryGetProperty("plan_id", out JsonElement plan) && plan.ValueKind == JsonValueKind.Number && plan.TryGetInt32(out int planId) && planId >= 0 ? planId == 0 ? "None" : $"#{planId}" : "Unknown"));
        details.Add(new DetailItem("Account status", account.Banned ? "Suspended" : "Active"));
        List<DetailItem> invitation = new();
        // The row is added whenever the field exists, whatever its JSON kind, using
        // JsonElement.ToString; a JSON string shows its unquoted text.
        if (fields.TryGetProperty("invite_user_id", out JsonElement inviter)) invitation.Add(new DetailItem("Referring user", inviter.ToString()));
        AddMoneyDetail(invitation, fields, "frozen_amount", "Frozen");
        // Commission balance is listed in both the account and the invitation lists.
        AddMoneyDetail(invitation, fields, "transfer_amount", "Withdrawn"); AddMoneyDetail(invitation, fields, "commission_balance", "Commission balance");
        // The rate is used as sent and suffixed with a percent sign, so 15 displays as 15%.
        if (fields.TryGetProperty("commission_rate", out JsonElement rate)) invitation.Add(new DetailItem("Commission rate", rate.ToString() + "%"));
        // All account rows are published in one snapshot update. AllowNewPeriod is true only for a
        // literal JSON true; the string "true" or the number 1 leaves it false.
        // AvailableCommissionCents is read separately from commission_balance as a numeric amount.
        Set(Snapshot with { IsAuthenticated = true, IsGuest = false, UserName = account.Email, Email = account.Email, AccountDetails = details, InvitationDetails = invitation, InviteCode = inviteCode, InviteUrl = inviteUrl, AllowNewPeriod = fields.TryGetProperty("allow_new_period", out JsonElement allowed) && allowed.ValueKind == JsonValueKind.True, AvailableCommissionCents = CommissionAmounts.OptionalCents(fields, "commission_balance") });
    }
    /// <summary>
    /// Chooses one message in priority order: a recorded inventory error, translated through L.T,
    /// comes first, then any unresolved provider. Only when no provider is unresolved does it
    /// report the target count, for example "Account nodes were updated: 8 nodes."
    /// </summary>
    private string AccountNodesUpdatedNotice()
    {
        string? error = Snapshot.NodeInventoryError;
        if (error != null)
        {
            return L.T(error);
        }
        if (Snapshot.NodeInventoryProviders.Any(p => !p.IsResolved))
        {
            return L.T("Account nodes were updated; some node providers are not resolved yet.");
        }
        return L.F("Account nodes were updated: {0} nodes.", Snapshot.NodeInventoryTargets.Count);
    }
    /// <summary>
    /// Resets everything account-specific before another account or a guest session is shown. The
    /// support window is closed, and cached subscriptions, managed access, proof, loaded sections,
    /// warnings and the purchase account are dropped so none of them carries over to the next
    /// account. guest selects the Guest or Not signed in label; IsAuthenticated is false in both
    /// cases.
    /// </summary>
    private void ClearAccountDisplay(bool guest)
    {
        SupportWindow.CloseForAccountChange();
        workspaceSubscription = null;
        managedAccessSubscription = null;
        managedAccess = null;
        managedAccessProof = null;
        loadedAccountSections.Clear();
        configurationWarnings = Array.Empty<string>();
        purchaseAccount = null;
        // Paging returns to page 1, with order and ticket page sizes of 20, and the order filter
        // returns to all. Every list becomes an empty array rather than null. A fresh random
        // AutomationAccountIdentity is issued on every clear.
        Set(Snapshot with
        {
            AutomationAccountIdentity = Guid.NewGuid().ToString(Strings.AccountIdentityFormat),
            IsGuest = guest,
            IsAuthenticated = false,
            IsAccountReady = false,
            AccountNodeSyncFailed = false,
            AccountNodeSyncIssue = null,
            AccountNodeSyncDetail = null,
            AccountNodeUpdateOutcome = null,
            RememberLogin = false,
            AuthenticationStorageWarning = null,
            UserName = guest ? "Guest" : "Not signed in",
            Email = "",
            ProfileId = "",
            ProfileName = "No profile",
            IsManaged = false,
            Update = null,
            UpdateDownloaded = false,
            ManagedConfigurationWarning = null,
            Nodes = Array.Empty<NodeItem>(),
            NodeGrouping = null,
            SelectedNode = "Not selected",
            Connections = Array.Empty<ConnectionItem>(),
            UploadRate = "Unknown",
            DownloadRate = "Unknown",
            UploadTotal = "Unknown",
            DownloadTotal = "Unknown",
            TransferTotal = "Unknown",
            SubscriptionName = "No subscription",
            SubscriptionUsage = "No usage data",
            SubscriptionSummary = null,
            InviteCode = "",
            InviteUrl = "",
            Orders = Array.Empty<OrderItem>(),
            Tickets = Array.Empty<TicketItem>(),
            AccountDetails = Array.Empty<DetailItem>(),
            InvitationDetails = Array.Empty<DetailItem>(),
            Announcements = Array.Empty<AnnouncementItem>(),
            Plans = Array.Empty<PlanItem>(),
            Notice = null,
            TrafficRecords = Array.Empty<RecordRow>(),
            InvitationRecords = Array.Empty<RecordRow>(),
            TrafficTotal = 0L,
            InvitationTotal = 0L,
            TrafficPage = 1,
            InvitationPage = 1,
            TicketsTotal = 0L,
            TicketsPage = 1,
            TicketsPageSize = 20,
            LastUploadedTicketImage = null,
            AllowNewPeriod = false,
            OrderDetail = null,
            PaymentMethods = Array.Empty<PaymentMethodItem>(),
            Checkout = null,
            Coupon = null,
            CreatedOrderId = null,
            DepositContext = null,
            LastDepositMutation = null,
            CurrentPlanId = null,
            PendingOrder = null,
            OrdersPage = 1,
            OrdersPageSize = 20,
            OrdersTotal = 0L,
            OrdersFilter = "all",
            OrdersPageLoaded = false,
            LastTicketMutation = null,
            AvailableCommissionCents = null,
            Withdrawal = null,
            LastCommissionMutation = null,
            EditingProfileId = "",
            ConfigurationRevision = "",
            EditableNodes = Array.Empty<EditableNodeItem>(),
            ProfileChains = Array.Empty<ProfileChainItem>(),
            ChainEntryNames = Array.Empty<string>(),
            ChainExitChoices = Array.Empty<ChainExitChoice>()
        });
    }
    /// <summary>
    /// trade_no and status must be present. The other fields are optional and add rows only when
    /// present.
    /// </summary>
    private OrderDetailItem OrderDetail(JsonElement order)
    {
        string tradeNo = Protocol.RequiredString(order, "trade_no");
        long state = Protocol.RequiredInt64(order, "status");
        decimal? total = OptionalMoney(order, "total_amount");
        string planName = Protocol.OptionalString(order, "plan_name") ?? "Order";
        List<DetailItem> details = new();
        string? period = Protocol.OptionalString(order, "period");
        if (period != null)
        {
            // The deposit code gets a fixed label. Other codes use the matching BillingPeriods
            // label and fall back to the raw code when the lookup yields a null label.
            details.Add(new DetailItem("Period", period == "deposit" ? "Balance deposit" : BillingPeriods.FirstOrDefault(p => p.Code == period).Label ?? period));
        }
        foreach ((string key, string label) in new (string, string)[] { ("created_at", "Created"), ("paid_at", "Paid"), ("updated_at", "Updated") })
        {
            // Each timestamp row needs the field present, non-null and greater than zero, so a
            // stored 0 is skipped.
            if (order.TryGetProperty(key, out JsonElement time) && time.ValueKind != JsonValueKind.Null && Protocol.RequiredInt64(order, key) > 0)
            {
                details.Add(new DetailItem(label, RecordTime(order, key, true)));
            }
        }
        string? paymentName = Protocol.OptionalString(order, "payment_name");
        // Without payment_name, the name is looked up by payment_id among the loaded
        // Snapshot.PaymentMethods, whose ids are invariant-culture strings. If none matches, the
        // row is omitted.
        if (paymentName == null && order.TryGetProperty("payment_id", out JsonElement payment) && payment.ValueKind != JsonValueKind.Null)
        {
            paymentName = Snapshot.PaymentMethods.FirstOrDefault(method => method.Id == Protocol.RequiredInt64(order, "payment_id").ToString(CultureInfo.InvariantCulture))?.Name;
        }
        if (paymentName != null)
        {
            details.Add(new DetailItem("Payment method", paymentName));
        }
        decimal? payable = PayableAmount(order);
        // The breakdown is shown only when the total and every OrderAmountKeys amount are present.
        // amounts[0] to amounts[4] are treated as balance, surplus and refund deductions, handling
        // fee and paid amount.
        if (total is decimal totalAmount && OrderAmountKeys.All(key => OptionalMoney(order, key).HasValue))
        {
            decimal[] amounts = OrderAmountKeys.Select(key => OptionalMoney(order, key).GetValueOrDefault()).ToArray();
            // The deductions are added back to the total and the fee is removed. Example in cents:
            // total 1000, balance 200, surplus 0, refund 0 and fee 50 give 1000 + 200 + 0 + 0 - 50
            // = 1150.
            decimal original = totalAmount + amounts[0] + amounts[1] + amounts[2] - amounts[3];
            // A negative result is left out instead of being shown as a price.
            if (original >= 0)
            {
                details.Add(new DetailItem("Original price", Money(original)));
            }
            // Balance and surplus deductions are always listed, even at zero, while refund and fee
            // rows appear only when positive.
            details.Add(new DetailItem("Balance deduction", "-" + Money(amounts[0])));
            details.Add(new DetailItem("Surplus deduction", "-" + Money(amounts[1])));
            if (amounts[2] > 0)
            {
                details.Add(new DetailItem("Refund deduction", "-" + Money(amounts[2])));
            }
            if (amounts[3] > 0)
            {
                details.Add(new DetailItem("Handling fee", "+" + Money(amounts[3])));
            }
            details.Add(new DetailItem("Paid amount", Money(amounts[4])));
        }
        else
        {
            details.Add(new DetailItem("Amount breakdown", "Unavailable"));
        }
        // Any code outside 0 to 5 is shown as Unknown status instead of failing.
        string status = state switch
        {
            0 => "Pending payment",
            1 => "Processing",
            2 => "Cancelled",
            3 => "Completed",
            4 => "Credited",
            5 => "Refunded",
            _ => "Unknown status"
        };
        // The amount text comes from PayableAmount. The fourth argument is true only for a pending
        // order with a known total. The fifth compares a nullable total with zero, so a missing
        // total also yields true. ServerStatus keeps the raw status only when it fits in an int;
        // larger values become null.
        OrderDetailItem item = new(tradeNo, planName, status, payable is decimal amount ? Money(amount) : "Unknown amount", state == 0 && total.HasValue, total != 0m, details)
        {
            ServerStatus = state is >= int.MinValue and <= int.MaxValue ? (int)state : null
        };
        return item;
    }
    /// <summary>
    /// Example: a fixed fee of 100 cents and a rate of 1.5 give "Fee " plus Money(100), then " +
    /// 1.5%". When neither fee is above zero, the fee text is empty.
    /// </summary>
    private PaymentMethodItem PaymentMethod(JsonElement value)
    {
        long id = Protocol.RequiredInt64(value, "id");
        // An id of zero or below throws a response error instead of producing an item.
        if (id <= 0)
        {
            throw new BackendException(BackendErrorKind.Response, L.T("The payment method has an invalid identifier."), null, null);
        }
        decimal? fixedFee = OptionalMoney(value, "handling_fee_fixed");
        decimal? percentFee = null;
        if (value.TryGetProperty("handling_fee_percent", out JsonElement percent) && percent.ValueKind != JsonValueKind.Null)
        {
            // The rate may arrive as a JSON string or a number. Parsing allows only digits and a
            // decimal point in invariant culture, so a sign, exponent, grouping separator or
            // surrounding space fails and throws, as does a negative value.
            if (!decimal.TryParse(percent.ValueKind == JsonValueKind.String ? percent.GetString() : percent.GetRawText(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal parsed) || parsed < 0)
            {
                throw new BackendException(BackendErrorKind.Response, L.T("The payment method has an invalid handling fee."), null, null);
            }
            percentFee = parsed;
        }
        List<string> fees = new();
        if (fixedFee is decimal fixedAmount && fixedAmount > 0)
        {
            fees.Add("Fee " + Money(fixedAmount));
        }
        if (percentFee is decimal feeRate && feeRate > 0)
        {
            // The rate is printed with at most two decimals and no trailing zeros, so 2.50 prints
            // as 2.5.
            fees.Add(feeRate.ToString("0.##", CultureInfo.InvariantCulture) + "%");
        }
        return new PaymentMethodItem(id.ToString(CultureInfo.InvariantCulture), Protocol.RequiredString(value, "name"), string.Join(" + ", fees));
    }
    /// <summary>
    /// When the breakdown is incomplete, the total is returned alone. Otherwise the result is the
    /// total plus handling_amount, for example 1000 and 50 give 1050. A null total stays null
    /// through the lifted addition.
    /// </summary>
    private static decimal? PayableAmount(JsonElement order)
    {
        decimal? total = OptionalMoney(order, "total_amount");
        if (!OrderAmountKeys.All(key => OptionalMoney(order, key).HasValue))
        {
            return total;
        }
        decimal fee = OptionalMoney(order, "handling_amount").GetValueOrDefault();
        return total + fee;
    }
    /// <summary>
    /// A missing field or JSON null gives null, and a negative value throws. Any other value is
    /// returned as a decimal count of cents without scaling, so 1999 stays 1999.
    /// </summary>
    private static decimal? OptionalMoney(JsonElement value, string key)
    {
        if (!value.TryGetProperty(key, out JsonElement amount) || amount.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        long cents = Protocol.RequiredInt64(value, key);
        if (cents < 0)
        {
            throw new BackendException(BackendErrorKind.Response, L.T("The server returned a negative amount."), null, null);
        }
        return cents;
    }
    /// <summary>
    /// Turns a checkout response into one payment destination for order id. A response whose
    /// trade_no names a different order is refused.
    /// </summary>
    private static CheckoutItem CheckoutResult(string id, JsonElement response)
    {
        if (Protocol.RequiredString(response, "trade_no") != id)
        {
            throw new BackendException(BackendErrorKind.Response, L.T("The checkout response belongs to another order."), null, null);
        }
        long type = Protocol.RequiredInt64(response, "type");
        // type 0 with data true means the payment was accepted and there is nothing more to show.
        // A non-empty string is QR content for type 0. For other types it becomes a link when
        // SupportDestination.Https returns a Uri, and otherwise it is still treated as QR content.
        if (response.TryGetProperty("data", out JsonElement data))
        {
            if (type == 0 && data.ValueKind == JsonValueKind.True)
            {
                return new CheckoutItem(id, CheckoutKind.Accepted, null);
            }
            if (data.ValueKind == JsonValueKind.String)
            {
                string? content = data.GetString();
                if (content is { Length: > 0 })
                {
                    if (type == 0)
                    {
                        return new CheckoutItem(id, CheckoutKind.QrContent, content);
                    }
                    Uri? link = SupportDestination.Https(content);
                    if (link != null)
                    {
                        return new CheckoutItem(id, CheckoutKind.PaymentLink, link.AbsoluteUri);
                    }
                    return new CheckoutItem(id, CheckoutKind.QrContent, content);
                }
            }
        }
        // Any other data shape, an empty string or a missing data field falls through to
        // payment_url. It is used only if SupportDestination.Https returns a Uri; otherwise the
        // response has no usable destination and the method throws.
        Uri? paymentUrl = SupportDestination.Https(Protocol.OptionalString(response, "payment_url"));
        if (paymentUrl != null)
        {
            return new CheckoutItem(id, CheckoutKind.PaymentLink, paymentUrl.AbsoluteUri);
        }
        throw new BackendException(BackendErrorKind.Response, L.T("The checkout response has no payment destination."), null, null);
    }
}
