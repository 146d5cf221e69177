/*
 * Rewrites the Chinese discount and estimate labels of a CouponResult into the UI language by
 * matching fixed prefixes and suffixes. A label that fits no pattern is returned unchanged.
 */
using Dordator.Client.UI;

namespace Dordator.Client.Localization;

internal static class CouponDisplay
{
    internal static string Discount(CouponResult result)
    {
        string source = result.DiscountLabel;
        if (source == "不可用" || source == "无法访问") return L.T(source);
        if (!source.StartsWith("→ ", System.StringComparison.Ordinal)) return source;
        string amount = source[2..];
        // A label like "→ 15%" leaves "15%" after the two-character arrow prefix; the percent sign
        // is then dropped before the number fills the saving template.
        return amount.EndsWith('%') ? L.F("节省 {0}%", amount[..^1]) : L.F("折扣 {0}", amount);
    }

    internal static string Estimate(CouponResult result)
    {
        string source = result.EstimatedTotalLabel;
        // The slice drops the 6-character "预计到账 ¥" prefix and the 3-character "（底线" suffix,
        // keeping only the amount.
        return source is not null && source.StartsWith("预计到账 ¥", System.StringComparison.Ordinal) && source.EndsWith("（底线", System.StringComparison.Ordinal)
            ? L.F("预计到账 ¥{0}（下限", source[6..^3])
            : source;
    }
}
