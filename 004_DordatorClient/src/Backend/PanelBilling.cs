// Stand-in for the panel's billing and payment service, which this build does not reach: every
// order it takes stays unpaid, it offers no payment method, opens no payment page, and no account
// is eligible for the payment entry. Only a test's own call may mark an order paid.
using System.Security.Cryptography;
using System.Text.Json;

namespace Dordator.Client.Backend;

/// <summary>An order placed for a plan: the number that checks it and the CSRF token it was placed under.</summary>
internal sealed record PlanOrder(string Verification, string? Csrf);

/// <summary>How an order is paid: 1 shows a QR code, 2 opens a payment page, 3 renders returned HTML; 0 offers nothing.</summary>
internal sealed record CheckoutMethod(int PaymentType, string? QrUrl, string? PayUrl, string? NotifyUrl, string? Csrf);

/// <summary>A fetched payment page: a redirect, or HTML to render with its confirmation address.</summary>
internal sealed record PaymentPage(string? RedirectUrl, string? Html, string? ConfirmationUrl);

/// <summary>The payment settings of the purchase page; the CSRF token is used by the later order calls.</summary>
internal sealed record PaymentSettings(string? Csrf);

internal sealed class PanelBilling
{
    readonly HashSet<string> paid = new(StringComparer.Ordinal);

    internal PlanOrder PlaceOrder(string? csrf) =>
        new(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)), csrf);

    /// <summary>The order's state: status 0 (unpaid) unless a test marked it paid.</summary>
    internal JsonElement Check(string verification)
    {
        int status;
        lock (paid) status = paid.Contains(verification) ? 1 : 0;
        return JsonSerializer.SerializeToElement(new Dictionary<string, object> { ["trade_no"] = verification, ["status"] = status });
    }

    internal CheckoutMethod Checkout(string? csrf) => new(0, null, null, null, csrf);

    internal PaymentPage Page() => new(null, null, null);

    internal IReadOnlyList<JsonElement> Methods() => [];

    internal bool EntryEligible() => false;

    /// <summary>For tests only: marks one order paid.</summary>
    internal void MarkPaidForTest(string verification) { lock (paid) paid.Add(verification); }
}
