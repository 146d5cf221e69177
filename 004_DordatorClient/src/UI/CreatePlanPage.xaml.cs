namespace Dordator.Client.UI;

/// <summary>
/// 续费/升级页确认支付后传递给 QrPayDialog / UrlPayDialog 显示的支付页
/// 参数。
///
/// - <paramref name="OrderId"/> 用于在支付页异常关闭/取消时 best-effort 通知后端
///   cancel。
/// - <paramref name="Kind"/> 决定弹支付宝 / 聚合码二维码窗口还是 url 跳转窗口。
/// - <paramref name="Content"/> 对应 <see cref="Kind"/> 携带的二维码 / 支付链接原文。
/// </summary>
public sealed record CheckoutItem(string OrderId, CheckoutKind Kind, string Content)
{
    /// <summary>
    /// 随单的金额或优惠提示。续费页用它在操作前重新拉订单，避免用户看着旧卡片金额进入支付；
    /// 购买页会在本地计算，因此保持 false。
    /// </summary>
    public bool AmountNeedsRefresh { get; init; }

    /// <summary>
    /// Logs only the kind, keeping the QR code or payment link out of log output.
    /// </summary>
    public override string ToString() => $"CheckoutItem {Kind}";
}
