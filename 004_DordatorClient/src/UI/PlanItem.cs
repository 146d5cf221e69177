/*
 * Describes one purchasable plan or product. The positional text fields are for display, while the
 * init-only numbers and flags carry raw values; null there means unknown, not zero.
 */
namespace Dordator.Client.UI;

/// <summary>可购买的套餐/商品条目:名称、描述、价格文案、周期及各项限额。</summary>
public sealed record PlanItem(string Id, string Name, string Description, string PriceLabel, string Period, bool Available = true)
{
    /// <summary>
    /// Unless assigned, this holds the same placeholder text that chain rows use for Status, not a
    /// real period code.
    /// </summary>
    public string PeriodCode { get; init; } = "测速中..";

    public long? PriceCents { get; init; }

    public long? TransferLimitBytes { get; init; }

    public long? DeviceLimit { get; init; }

    public long? CapacityLimit { get; init; }

    public long? ResetTrafficMethod { get; init; }

    public bool? IsVisible { get; init; }

    public bool? AllowsRenewal { get; init; }

    public bool IsCurrent { get; init; }

    /// <summary>
    /// Defaults to "plan" when the creator sets no category.
    /// </summary>
    public string Category { get; init; } = "plan";

    public PurchaseIntent PurchaseIntent { get; init; }

    public string? UnavailableReason { get; init; }
}
