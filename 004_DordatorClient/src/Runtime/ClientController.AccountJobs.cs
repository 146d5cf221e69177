using System.Text.Json;
using Dordator.Client.Backend;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client.Runtime;

// The account jobs the window offers (ExecuteCoreAsync routes them here): one panel request each
// (Backend/ManagedClient.Panel.cs), then the reload of what the sender reads back. Payment
// methods and checkout go to the billing stand-in (Backend/PanelBilling.cs), which offers none.
public sealed partial class ClientController
{
    /// <summary>
    /// The card's registration (e-mail in Text, password in Secret, e-mail code in SecondaryText,
    /// invitation in Id): the code is checked, the panel creates the account, and it is then
    /// signed in as Login signs in.
    /// </summary>
    private async Task RegisterAccountAsync(ManagedClient client, ClientRequest request, CancellationToken ct)
    {
        string email = Required(request.Text ?? "", "Email");
        string password = Required(request.Secret ?? "", "Password");
        await ValidateRegistrationAsync(client, email, request.SecondaryText ?? "", request.Id, ct);
        await client.RegisterAsync(email, password, request.SecondaryText, request.Id, ct);
        await SignInAsync(client, request, ct);
    }

    /// <summary>The card's reset form: a new password for the e-mail, under the code SendEmailCode sent with the reset flag.</summary>
    private Task ResetPasswordAsync(ManagedClient client, ClientRequest request, CancellationToken ct) =>
        client.ResetPasswordAsync(Required(request.Text ?? "", "Email"), Required(request.Secret ?? "", "Password"),
            Required(request.SecondaryText ?? "", "Email code"), ct);

    /// <summary>The current password in Secret, the new one in SecondaryText.</summary>
    private Task ChangePasswordAsync(ClientRequest request, PanelSession session, CancellationToken ct) =>
        backend!.ChangePasswordAsync(Required(request.Secret ?? "", "Current password"),
            Required(request.SecondaryText ?? "", "New password"), session, ct);

    /// <summary>
    /// A new invitation code; the invitation address is built from the account's first code, and
    /// the commission state (its code list) is reloaded.
    /// </summary>
    private async Task CreateInviteAsync(PanelSession session, CancellationToken ct)
    {
        if (!Snapshot.InvitationsEnabled) throw new InvalidOperationException(L.T("Invitations are not offered."));
        var authentication = CaptureAuthentication(backend!);
        await backend!.CreateInviteAsync(session, ct);
        // Read here: the commission load reads nothing for an account without a managed subscription.
        string? code = (await backend.FetchInvitationCodesAsync(ct)).Records
            .Select(x => Protocol.OptionalString(x, "code")).FirstOrDefault(x => !string.IsNullOrEmpty(x));
        await LoadCommissionStateAsync(session, ct);
        CheckAuthentication(authentication, ct);
        // The address as the account presentation builds it (ApplyAccountPresentation).
        Set(Snapshot with
        {
            InviteCode = code ?? Snapshot.InviteCode,
            InviteUrl = InvitationUrl(operatorConfiguration is { } o ? Protocol.OptionalString(o, "operator_site") : null, code ?? Snapshot.InviteCode)
        }, false);
    }

    /// <summary>The daily check-in: the panel's message goes to the sender, then the account is refreshed.</summary>
    private async Task CheckInAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        var scope = CaptureAuthentication(backend!);
        JsonElement reply = await backend!.CheckInAsync(session, ct);
        await AcceptAccountSubmissionAsync(request, scope, reply, "Checked in.", ct, RefreshAccountAsync);
    }

    /// <summary>
    /// A new period of the account's plan, offered only while the account allows one
    /// (AllowNewPeriod, the panel's allow_new_period); the notice tells the panel's answer.
    /// </summary>
    private async Task RenewPeriodAsync(ClientRequest request, CancellationToken ct)
    {
        if (!Snapshot.AllowNewPeriod) throw new InvalidOperationException(L.T("This account cannot start a new period now."));
        var session = await RequireSessionAsync(ct);
        var scope = CaptureAuthentication(backend!);
        JsonElement reply = await backend!.NewPeriodAsync(session, ct);
        await AcceptAccountSubmissionAsync(request, scope, reply, "A new period has started.", ct,
            token => RefreshAccountPresentationAsync(session, token));
    }

    /// <summary>A ticket from the create-ticket dialog (subject in Text, message in SecondaryText); the ticket list is reloaded.</summary>
    private async Task CreateTicketAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        await backend!.CreateTicketAsync(Required(request.Text ?? "", "Subject"), Required(request.SecondaryText ?? "", "Message"),
            request.TicketPriority, session, ct);
        await RefreshTicketsAsync(ct);
    }

    /// <summary>Uploads a ticket screenshot; its address is what the sender appends to its text.</summary>
    private async Task UploadTicketImageAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        if (request.ImageData is not { Length: > 0 } image) throw new InvalidOperationException(L.T("Choose an image to upload."));
        var authentication = CaptureAuthentication(backend!);
        string address = await backend!.UploadTicketImageAsync(image, request.MimeType ?? "image/jpeg", session, ct);
        CheckAuthentication(authentication, ct);
        Set(Snapshot with { LastUploadedTicketImage = address }, false);
    }

    /// <summary>Redeems the gift card code in Secret; the account is read again.</summary>
    private async Task RedeemGiftCardAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        await backend!.RedeemGiftCardAsync(Required(request.Secret ?? "", "Gift card code"), session, ct);
        await RefreshAccountPresentationAsync(session, ct);
    }

    /// <summary>Cancels the order in Id, then reloads its detail and the order list.</summary>
    private async Task CancelOrderAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        string id = Required(request.Id ?? "", "Order");
        await backend!.CancelOrderAsync(id, session, ct);
        await LoadOrderDetailAsync(id, session, ct, false);
        await RefreshOrdersAsync(ct);
    }

    /// <summary>The payment methods for the order window, as the billing service offers them.</summary>
    private async Task LoadPaymentMethodsAsync(PanelSession session, CancellationToken ct)
    {
        var authentication = CaptureAuthentication(backend!);
        var methods = (await backend!.GetPaymentMethodsAsync(ct)).Select(PaymentMethod).ToArray();
        CheckAuthentication(authentication, ct);
        Set(Snapshot with { PaymentMethods = methods }, false);
    }

    /// <summary>
    /// Checks the order in Id out with the method in Text. A QR code or an https payment page
    /// becomes the checkout; a billing service that offers nothing (the stand-in) leaves the order
    /// unpaid, with no checkout and a notice that says so.
    /// </summary>
    private async Task CheckoutOrderAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        string id = Required(request.Id ?? "", "Order");
        var authentication = CaptureAuthentication(backend!);
        CheckoutMethod method = await backend!.CheckoutAsync(id, request.Text is { Length: > 0 } text ? Number(text) : 0,
            backend.CurrentCsrfToken ?? SessionCsrf(session), null, ct);
        CheckAuthentication(authentication, ct);
        CheckoutItem? checkout = method.PaymentType switch
        {
            1 when !string.IsNullOrWhiteSpace(method.QrUrl) => new CheckoutItem(id, CheckoutKind.QrContent, method.QrUrl),
            2 when SupportDestination.Https(method.PayUrl) is { } page => new CheckoutItem(id, CheckoutKind.PaymentLink, page.AbsoluteUri),
            _ => null,
        };
        Set(Snapshot with { Checkout = checkout, Notice = checkout is null ? L.T("No payment method is offered; the order stays unpaid.") : null }, false);
    }

    /// <summary>
    /// The deposit window's order (the context LoadDepositContext prepared in Id, the amount in
    /// Text): placed through the billing service, whose answer for it is what the window reads
    /// back (LastDepositMutation) before it opens the order.
    /// </summary>
    private async Task CreateDepositAsync(ClientRequest request, PanelSession session, CancellationToken ct)
    {
        var account = RequireDepositAccount(session);
        if (Snapshot.DepositContext is not { } context || request.Id != context.Id || context.AccountIdentity != account.Identity)
            throw new InvalidOperationException(L.T("The deposit was prepared for another account."));
        if (Snapshot.PendingOrder is { CanCancel: true })
            throw new InvalidOperationException(L.T("An unpaid order must be paid or cancelled before a deposit."));
        long cents = DepositWindow.InputCents(request.Text ?? "");
        PlanOrder order = await backend!.SavePlanOrderAsync(0, "deposit", null, null, null, ct);
        JsonElement state = await backend.CheckOrderAsync(order.Verification, order.Csrf, null, ct);
        CheckDepositAccount(account, session, ct);
        string message = Protocol.OptionalInt64(state, "status") == 0 ? "The deposit order awaits payment." : "The deposit order was placed.";
        Set(Snapshot with
        {
            DepositContext = null,
            CreatedOrderId = order.Verification,
            LastDepositMutation = new DepositMutationResult(context.Id, cents, DepositMutationOutcome.Accepted, order.Verification, false, L.T(message))
        }, false);
    }

    /// <summary>The account read again and shown (balance, expiry, AllowNewPeriod).</summary>
    private async Task RefreshAccountPresentationAsync(PanelSession session, CancellationToken ct)
    {
        await RefreshPurchaseAccountAsync(session, ct);
        if (purchaseAccount is { } account) ApplyAccountPresentation(account);
    }
}
