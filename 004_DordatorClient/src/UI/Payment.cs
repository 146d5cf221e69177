/*
 * Turns payment links into QR bitmaps, shows them in WPF, steers the user through a pending order
 * before a new purchase or deposit, and formats plan card labels. QrCodeView calls
 * PaymentQrCode.Render and turns its single failure type into an inline error.
 * PendingPurchaseOrder snapshots the signed-in account, then watches model changes through a
 * PropertyChanged handler that stays attached only while its modal dialog is open. Before each
 * network step it checks again that the account is unchanged and the dialog is still open, and it
 * checks once more after the dialog closes.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
using QRCoder;

namespace Dordator.Client.UI;

/// <summary>Generates the PNG on demand.</summary>
internal static class PaymentQrCode
{
    /// <summary>
    /// Rejects blank input or input containing control or format characters. It then encodes the
    /// text as UTF-8, checks the size, builds an ECC level M QR code, renders it as a PNG at 4
    /// pixels per module and decodes that into a frozen BitmapImage. Every failure except
    /// OutOfMemoryException becomes an InvalidOperationException with a localized message, so
    /// callers only need to catch that one type.
    /// </summary>
    public static BitmapSource Render(string content)
    {
        var unavailable = L.T("支付二维码暂时不可用。");
        if (string.IsNullOrWhiteSpace(content) || content.EnumerateRunes().Any(r =>
                Rune.GetUnicodeCategory(r) is System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format))
            throw new InvalidOperationException(unavailable);
        byte[] contentBytes;
        // No byte order mark, and an unpaired surrogate throws EncoderFallbackException instead of
        // being silently replaced.
        try { contentBytes = new UTF8Encoding(false, true).GetBytes(content); }
        catch (EncoderFallbackException) { throw new InvalidOperationException(unavailable); }
        // 2331 bytes is the Version 40/M binary-mode capacity; fail before encoding rather than rendering a truncated payment link.
        if (contentBytes.Length > 2331)
            throw new InvalidOperationException(L.T("支付链接过长，无法生成本地二维码。"));
        try
        {
            using var data = QRCodeGenerator.GenerateQrCode(contentBytes, QRCodeGenerator.ECCLevel.M);
            using var code = new PngByteQRCode(data);
            using var stream = new MemoryStream(code.GetGraphic(4, true));
            var image = new BitmapImage(); image.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the MemoryStream can be disposed when
            // the using block ends. Freeze makes the bitmap immutable.
            image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit(); image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new InvalidOperationException(unavailable); }
    }
}

/// <summary>Owns exactly one loaded QR image; replacing content releases the previous bitmap only through this host.</summary>
internal sealed class QrCodeView : StackPanel
{
    private readonly Image image;
    private readonly double preferredSize;
    /// <summary>
    /// Last content passed to SetContent. Clear resets it to null, so the same string renders again
    /// after a clear.
    /// </summary>
    private string? current;
    internal BitmapSource? Source => image.Source as BitmapSource;
    private readonly TextBlock error = new() { TextWrapping = TextWrapping.Wrap, Foreground = ClientTheme.Brush("DangerBrush", Brushes.Firebrick) };
    public QrCodeView(string label, double size = 260)
    {
        preferredSize = size;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Margin = new Thickness(0, 12, 0, 8);
        image = new() { Width = size, Height = size, Stretch = Stretch.Uniform, UseLayoutRounding = true };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(image, label);
        Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(8), Child = image });
        Children.Add(error);
        // The panel starts collapsed until content is set.
        Clear();
    }
    public void SetContent(string content)
    {
        // Repeating the same content does nothing, even if the last render failed, so the error
        // text stays visible.
        if (current == content) return;
        current = content;
        Visibility = Visibility.Visible;
        error.Text = "";
        try
        {
            var rendered = PaymentQrCode.Render(content);
            image.Source = rendered;
            // Resample upward only, capped at 432 device-independent pixels.
            image.Width = image.Height = Math.Max(preferredSize, Math.Min(432d, rendered.PixelWidth / 2d));
            image.Visibility = Visibility.Visible;
        }
        catch (InvalidOperationException ex)
        {
            // Only the image is hidden. The panel stays visible so the error message can be seen.
            image.Source = null; image.Visibility = Visibility.Collapsed; error.Text = ex.Message;
        }
    }
    public void Clear()
    {
        current = null; image.Source = null; error.Text = ""; Visibility = Visibility.Collapsed;
    }
}

/// <summary>Pending-order modal recovery must end in a known state: dismissed, canceled and reloaded, or explicitly still pending.</summary>
internal static class PendingPurchaseOrder
{
    /// <summary>
    /// After cancelling, this reloads the purchase context for planId.
    /// </summary>
    internal static Task<bool> ResolveAsync(Window owner, MainViewModel model, OrderItem pending, string planId, Func<bool> canContinue) =>
        ResolveAsync(owner, model, pending, canContinue,
            identity => new ClientRequest(ClientAction.LoadPurchaseContext) { Id = planId, ExpectedAccountIdentity = identity },
            "尚有待支付订单。请先在订单窗口内支付或取消，再重新获取购买参数。",
            "撤销并重新下单",
            "无法确认订单已取消");

    /// <summary>
    /// After cancelling, this reloads the deposit context with the account identity as its id.
    /// openOrder can replace OrderWindow for showing the order.
    /// </summary>
    internal static Task<bool> ResolveDepositAsync(Window owner, MainViewModel model, OrderItem pending, Func<bool> canContinue, Func<string, Task>? openOrder = null) =>
        ResolveAsync(owner, model, pending, canContinue,
            identity => new ClientRequest(ClientAction.LoadDepositContext) { Id = identity, ExpectedAccountIdentity = identity },
            "尚有待支付套餐订单。请先支付或取消它，再创建余额充值订单。",
            "撤销各并重新充值",
            "无法确认套餐订单已取消",
            openOrder);

    private static async Task<bool> ResolveAsync(Window owner, MainViewModel model, OrderItem pending, Func<bool> canContinue,
        Func<string, ClientRequest> reloadContext, string description, string continueLabel, string reloadError, Func<string, Task>? openOrder = null)
    {
        // Returns false without showing a dialog if the owner is hidden or disabled.
        if (!owner.IsVisible || !owner.IsEnabled) return false;
        // Email and automation identity are captured here. Every later check compares the live
        // state against this snapshot.
        var account = model.State.Email;
        var identity = model.State.AutomationAccountIdentity;
        bool AccountContextUnchanged() => model.State.IsAuthenticated && model.State.Email == account
            && model.State.AutomationAccountIdentity == identity;
        if (!AccountContextUnchanged() || !canContinue()) return false;
        var form = new FormDialog(owner, "上一笔订单仍待支付", pending.CanCancel ? description : "请先查看该订单，然后再决定下一步购买或充值。",
            pending.CanCancel ? continueLabel : "查看订单").AddValue("订单", "等级",
            $"{pending.Title} · {pending.Amount}\n{pending.Status} · {pending.Id}");
        bool viewOrder = false;
        bool resolved = false;
        bool invalidated = false;
        // Once set, invalidated is never cleared. The first model change that leaves the account
        // different blanks the order value, disables submit and that field, and shows an error.
        PropertyChangedEventHandler guard = (_, _) =>
        {
            if (!invalidated && AccountContextUnchanged()) return;
            invalidated = true; form.SetValue("订单", ""); form.SetSubmitEnabled(false);
            form.SetFieldEnabled("账户已变更", false); form.SetError(L.T("账户已变更，请重新获取套餐选项。"));
        };
        model.PropertyChanged += guard;
        // Also requires the form to still be visible, so any await that resumes after the dialog
        // has closed stops there.
        bool ContextCurrent() => !invalidated && AccountContextUnchanged() && owner.IsVisible && form.IsVisible;
        if (pending.CanCancel)
        {
            form.AddButton("查看订单", _ => { viewOrder = true; form.Close(); return Task.CompletedTask; }, "账户已变更");
            // Order of steps: read the order, require status 0, cancel, read again and require
            // status 2, reload the context, and require that no order is still pending. Any failed
            // step returns false with the dialog still open.
            form.OnSubmit = async _ =>
            {
                // A numeric id is not authority to cancel. Reconfirm immediately before the network request.
                if (!ContextCurrent()) return false;
                if (!await model.RunAsync(new(ClientAction.LoadOrderDetail) { Id = pending.Id, ExpectedAccountIdentity = identity }) || !ContextCurrent())
                {
                    if (ContextCurrent()) form.SetError(model.Error ?? L.T("无法读取订单状态，请稍后重试。"));
                    return false;
                }
                if (model.State.OrderDetail is not { ServerStatus: 0 } ||
                    model.State.OrderDetail.Id != pending.Id) { form.SetError(L.T("订单状态已变更，请先查看最新状态")); return false; }
                form.SetSubmitEnabled(false);
                // Success is judged by the detail reload that follows, not by what this call
                // returns.
                await model.RunAsync(new(ClientAction.CancelOrder) { Id = pending.Id, ExpectedAccountIdentity = identity });
                if (!ContextCurrent()) return false;
                if (!await model.RunAsync(new(ClientAction.LoadOrderDetail) { Id = pending.Id, ExpectedAccountIdentity = identity }) || !ContextCurrent())
                {
                    if (ContextCurrent()) form.SetError(L.T("无法刷新订单状态，请稍后重试。"));
                    return false;
                }
                if (model.State.OrderDetail is not { ServerStatus: 2 } ||
                    model.State.OrderDetail.Id != pending.Id) { form.SetError(L.T("无法确认订单已取消，请稍后重试。")); return false; }
                if (!await model.RunAsync(reloadContext(identity)) || !ContextCurrent())
                {
                    if (ContextCurrent()) form.SetError(model.Error ?? L.T(reloadError));
                    return false;
                }
                // Another pending order can appear after one is cancelled, so this step does not
                // report success.
                if (model.State.PendingOrder is not null) { form.SetError(L.T("已撤销一笔订单，但仍有另一笔待支付订单。")); return false; }
                // The only path that makes the method return true.
                resolved = true;
                return true;
            };
        }
        else form.OnSubmit = _ => { viewOrder = true; return Task.FromResult(true); };
        try
        {
            form.ShowDialog();
        }
        finally
        {
            // Detaches the guard even if ShowDialog throws.
            model.PropertyChanged -= guard;
        }
        // A successful cancellation still returns false if the account changed or canContinue now
        // refuses.
        if (invalidated || !AccountContextUnchanged() || !canContinue()) return false;
        // The order opens only after the modal has closed. In that case resolved is still false,
        // so the caller does not continue the purchase.
        if (viewOrder)
        {
            if (openOrder is not null) await openOrder(pending.Id);
            else await OrderWindow.OpenAsync(owner, model, pending.Id, canContinue);
        }
        return resolved;
    }
}

internal sealed record PlanCard(PlanItem Plan, string Name, string Description, string PeriodLabel, string PriceLabel, string ActionLabel, bool Available, string UnavailableReason)
{
    /// <summary>
    /// Divides by 2^30 as a decimal, so 107374182400 bytes gives 100. A plan with no transfer limit
    /// gets an empty label.
    /// </summary>
    public string QuotaLabel => Plan.TransferLimitBytes is { } bytes ? L.F("{0} GB/周期", bytes / 1073741824m) : "";
    public IReadOnlyList<string> DescriptionLines => PlanDescriptionContent.Lines(Plan.Description);
    /// <summary>
    /// Init-only, and empty unless a creator sets it.
    /// </summary>
    public string ChoiceLabel { get; init; } = "";
}
