/*
 * Immutable coupon check result for one plan and period, carrying ready-made label strings.
 */
using System.Windows;

namespace Dordator.Client.UI;

public sealed record CouponResult(
    string PlanId,
    string Period,
    string Code,
    string Name,
    bool Applicable,
    string DiscountLabel,
    string EstimatedTotalLabel)
{
    /// <summary>
    /// Returns only the type name, so field values such as the code stay out of string output.
    /// </summary>
    public override string ToString() => nameof(CouponResult);
}
