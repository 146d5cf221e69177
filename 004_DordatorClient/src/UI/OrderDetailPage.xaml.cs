/*
 * Immutable order detail; the optional ServerStatus is set by initializer and stays null
 * otherwise.
 */
namespace Dordator.Client.UI;

public sealed record OrderDetailItem(
    string Id,
    string Title,
    string Status,
    string AmountLabel,
    bool CanPay,
    bool RequiresPaymentMethod,
    IReadOnlyList<DetailItem> Details)
{
    public int? ServerStatus { get; init; }
}
