namespace Dordator.Client.Runtime;

/// <summary>
/// The order a purchase placed, while its payment is pending: the order's verification (trade
/// number) and the CSRF token the order calls were made with.
/// </summary>
internal sealed record PurchaseResult(string Verification, string? Csrf);
