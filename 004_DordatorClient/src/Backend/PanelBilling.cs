// Stand-in for the panel's billing and payment service, which this build does not reach: every
// order it takes stays unpaid, it offers no payment method and opens no payment page.
using System.Security.Cryptography;
using System.Text.Json;

namespace Dordator.Client.Backend;

/// <summary>An order placed for a plan: the number that checks it and the CSRF token it was placed under.</summary>
internal sealed record PlanOrder(string Verification, string? Csrf);

/// <summary>How an order is paid: 1 shows a QR code, 2 opens a payment page, 3 renders returned HTML; 0 offers nothing.</summary>
internal sealed record CheckoutMethod(int PaymentType, string? QrUrl, string? PayUrl, string? NotifyUrl, string? Csrf);

/// <summary>A fetched payment page: a redirect, or HTML to render with its confirmation address.</summary>
internal sealed record PaymentPage(string? RedirectUrl, string? Html, string? ConfirmationUrl);

internal sealed class PanelBilling
{
    internal PlanOrder PlaceOrder(string? csrf) =>
        new(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), csrf);

    /// <summary>The order's state: status 0, unpaid.</summary>
    internal JsonElement Check(string verification) =>
        JsonSerializer.SerializeToElement(new Dictionary<string, object> { ["trade_no"] = verification, ["status"] = 0 });

    internal CheckoutMethod Checkout(string? csrf) => new(0, null, null, null, csrf);

    internal PaymentPage Page() => new(null, null, null);

    internal IReadOnlyList<JsonElement> Methods() => [];
}
