/*
 * Names the JSON fields from which plan prices and order amounts are read, so each field name is
 * written in one place only.
 */
namespace Dordator.Client.Runtime;

/// <summary>Field names of the panel's plan prices (the period codes) and of an order's amounts.</summary>
internal static class CatalogKeys
{
    /// <summary>
    /// Each period code is itself the name of the price field, so the code and the field it selects
    /// are the same string.
    /// </summary>
    internal const string MonthlyCode = "month_price";
    internal const string QuarterlyCode = "quarter_price";
    internal const string HalfYearCode = "half_year_price";
    internal const string YearlyCode = "year_price";
    internal const string TwoYearCode = "two_year_price";
    internal const string ThreeYearCode = "three_year_price";
    internal const string OneTimeCode = "onetime_price";
    internal const string ResetOnceCode = "reset_price";
    /// <summary>
    /// From here on the fields are amounts of an order, not prices of a plan.
    /// </summary>
    internal const string DiscountAmount = "discount_amount";
    internal const string CommissionBalance = "commission_balance";
    internal const string BalanceAmount = "balance_amount";
    internal const string SurplusAmount = "surplus_amount";
    internal const string RefundAmount = "refund_amount";
}
