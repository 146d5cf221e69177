/*
 * Shows an order's details in a dialog and, after a successful checkout, turns that same dialog
 * into a payment view with QR content, a payment web page button and background status polling.
 * OpenAsync loads the detail, and payment methods when needed, through MainViewModel.RunAsync and
 * builds the dialog with CreateDetailDialog. Its submit handler re-reads the detail, checks out,
 * and passes the result to ConfigurePayment. Each flow captures an AccountScope first and calls
 * SameAccount again after every await, so results from another sign-in or another order are
 * dropped. PropertyChanged handlers keep the dialog in step with model.State, and Closed handlers
 * unhook them and cancel timers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

public static class OrderWindow
{
    /// <summary>
    /// Nothing is shown unless the owner is still usable, the user is signed in and the model is
    /// idle; the detail shown is always the one re-read for orderId.
    /// </summary>
    public static async Task OpenAsync(Window owner, MainViewModel model, string orderId, Func<bool>? canPresent = null, Action<Uri>? openPaymentPage = null)
    {
        // A null canPresent counts as permission, because a null Invoke result never equals false.
        if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated || model.IsBusy || canPresent?.Invoke() == false) return;
        // The identity is captured before the first await so every later check can tell a sign-out
        // or account switch that happened meanwhile.
        var account = new AccountScope(model.State.Email, model.State.AutomationAccountIdentity);
        // Kept by reference so a failed load can be told apart from one that still replaced the
        // detail object.
        var requestedDetail = model.State.OrderDetail;
        var loaded = await model.RunAsync(new ClientRequest(ClientAction.LoadOrderDetail) { Id = orderId, ExpectedAccountIdentity = account.Epoch });
        if (!owner.IsVisible || !owner.IsEnabled || !SameAccount(model, account) || canPresent?.Invoke() == false) return;
        // Accept an older in-flight response only when it returns the still-active page.
        if (!loaded && (ReferenceEquals(requestedDetail, model.State.OrderDetail) || model.State.OrderDetail is not { ServerStatus: 3 } current || current.Id != orderId)) return;
        // Reached after a failure only when a new detail object with ServerStatus 3 and this
        // orderId was stored.
        var detail = model.State.OrderDetail;
        if (detail is null || detail.Id != orderId)
        {
            model.ShowError(L.T("订单详情不是当前订单。"));
            return;
        }
        // The result is not checked here; CreateDetailDialog disables submit when the method list
        // is empty.
        if (detail.CanPay && detail.RequiresPaymentMethod)
            await model.RunAsync(new ClientRequest(ClientAction.LoadPaymentMethods) { Id = orderId, ExpectedAccountIdentity = account.Epoch });
        // The owner, account and canPresent checks are repeated because the payment-method load
        // awaited.
        if (!owner.IsVisible || !owner.IsEnabled || !SameAccount(model, account) || canPresent?.Invoke() == false) return;
        var form = CreateDetailDialog(owner, model, detail);
        // Only a failed load that adopted a status-3 detail gets here with loaded false.
        if (!loaded) form.SetError(L.T("支付将在稍后确认。"));
        // The handler stays attached for the dialog's whole life and is removed in the finally
        // block below.
        var boundary = ProtectAccount(form, model, account);
        // The refresh button reloads the detail and then the methods, and rebuilds the choices and
        // the submit state from the new detail.
        form.AddButton("刷新详情", async dialog =>
        {
            if (!SameAccount(model, account) || !await RefreshDetail(model, dialog, orderId, account)) return;
            // This writes the shared captured variable, so the submit handler sees the refreshed
            // detail as well.
            detail = model.State.OrderDetail;
            if (detail.CanPay && detail.RequiresPaymentMethod
                && !await model.RunAsync(new ClientRequest(ClientAction.LoadPaymentMethods) { Id = orderId, ExpectedAccountIdentity = account.Epoch }))
            {
                // A method-load failure is reported only while the dialog is visible and still
                // belongs to the captured account.
                if (SameAccount(model, account) && dialog.IsVisible)
                    dialog.SetError(model.Error ?? L.T("付款方式刷新失败。"));
                return;
            }
            if (!SameAccount(model, account)) return;
            dialog.SetChoices("付款方式", Choices(detail, model.State.PaymentMethods));
            dialog.SetSubmitLabel(detail.CanPay ? "获取支付" : "关闭");
            // Same enabling rule as in CreateDetailDialog: submit is off only for a payable order
            // that needs a method when none is loaded.
            dialog.SetSubmitEnabled(!detail.CanPay || !detail.RequiresPaymentMethod || model.State.PaymentMethods.Count > 0);
            dialog.SetStatus(L.T("订单详情已刷新。") + L.T(detail.Status));
        }, "支付方式");
        // Only the not-payable path returns true. Every other outcome returns false, including a
        // successful checkout, after which ConfigurePayment installs its own handler.
        form.OnSubmit = async dialog =>
        {
            if (!owner.IsVisible || !owner.IsEnabled || !dialog.IsVisible)
                return false;
            // If state already holds this order as not payable, that detail is adopted so the
            // button closes without another request.
            if (SameAccount(model, account) && model.State.OrderDetail is { CanPay: false } closed && closed.Id == orderId)
                detail = closed;
            // For a payable order, checkout never runs against the detail from dialog creation.
            if (!detail.CanPay) return true;
            // Re-read the page at commit time.
            if (!SameAccount(model, account) || !await RefreshDetail(model, dialog, orderId, account))
                return false;
            // A true result from RefreshDetail guarantees the stored detail has this orderId.
            detail = model.State.OrderDetail;
            if (!detail.CanPay)
            {
                // The page has useful details but no action left. Present it as closeable
                // instead of leaving a disabled button that suggests retry is possible.
                dialog.SetSubmitLabel("关闭");
                dialog.SetStatus(L.T("订单当前为") + L.T(detail.Status));
                return false;
            }
            // The method is matched by the id of the selected choice. When no method is required
            // it stays null, and the request's Text is null.
            var method = detail.RequiresPaymentMethod ? model.State.PaymentMethods.FirstOrDefault(x => x.Id == dialog.Value("付款方式")) : null;
            if (detail.RequiresPaymentMethod && method is null) { dialog.SetError(L.T("请选择付款方式。")); return false; }
            // Kept so a failed run that left the earlier checkout in place is not shown as a new
            // result.
            var previousCheckout = model.State.Checkout;
            var ok = await model.RunAsync(new ClientRequest(ClientAction.CheckoutOrder)
            { Id = orderId, Text = method?.Id, ExpectedAccountIdentity = account.Epoch });
            if (!owner.IsVisible || !owner.IsEnabled || !dialog.IsVisible || !SameAccount(model, account)) return false;
            var result = model.State.Checkout;
            // A failed run is still accepted when it stored a new checkout object for this order;
            // a missing result or one for another order is always rejected.
            if (result is null || result.OrderId != orderId || (!ok && ReferenceEquals(previousCheckout, result)))
            {
                // Submit stays disabled after a rejected result.
                dialog.SetSubmitEnabled(false);
                dialog.SetError((model.Error ?? L.T("支付方式不是当前订单。")) + L.T("请点击获取支付。"));
                return false;
            }
            // A link result must pass SupportDestination.Https before the payment view is built.
            if (result.Kind == CheckoutKind.PaymentLink && SupportDestination.Https(result.Content) is null)
            {
                dialog.SetSubmitEnabled(false);
                dialog.SetError(L.T("支付跳转地址无效。"));
                return false;
            }
            // ConfigurePayment replaces OnSubmit, so returning false keeps this dialog open as the
            // payment view.
            ConfigurePayment(dialog, owner, model, result, account, openPaymentPage);
            return false;
        };
        // canPresent is asked once more just before showing; if it refuses, the form is closed
        // unshown, and the finally runs either way.
        try { if (canPresent?.Invoke() ?? true) form.ShowDialog(); else form.Close(); }
        finally { model.PropertyChanged -= boundary; }
    }

    /// <summary>
    /// The payment-method picker, fee row and submit checks are added only when the order can be
    /// paid; otherwise the dialog shows details and a close button.
    /// </summary>
    internal static FormDialog CreateDetailDialog(Window owner, MainViewModel model, OrderDetailItem detail)
    {
        var form = new FormDialog(owner, "订单详情", "", detail.CanPay ? "获取支付" : "关闭")
            .AddValue("详情", "", Details(detail));
        form.Width = 650;
        form.SetCloseLabel("关闭");
        if (detail.CanPay)
        {
            _ = form.AddChoice("付款方式", "选择付款方式", Choices(detail, model.State.PaymentMethods));
            _ = form.AddValue("付款方式明细", "", "");
            // ShowFee looks up the fee label of the method with the given id. An unknown id gives
            // an empty label, which empties and hides the row.
            void ShowFee(string id)
            {
                // Show the selected method's actual charge before payment.
                var fee = model.State.PaymentMethods.FirstOrDefault(x => x.Id == id)?.FeeLabel ?? "";
                form.SetValue("付款方式明细", fee.Length == 0 ? "" : "杈呭姪璐圭敤 " + fee);
                form.SetFieldVisible("付款方式明细", fee.Length > 0);
            }
            form.ObserveChoice("付款方式", ShowFee);
            // Applies the fee row for the choice that is selected when the dialog is built.
            ShowFee(form.Value("付款方式"));
            // When no method is required, Choices supplies a single entry with an empty id, so an
            // empty method list does not block submit.
            form.SetSubmitEnabled(!detail.RequiresPaymentMethod || model.State.PaymentMethods.Count > 0);
            if (detail.RequiresPaymentMethod && model.State.PaymentMethods.Count == 0) form.SetError(L.T("当前没有可用支付方式。"));
        }
        return form;
    }

    /// <summary>
    /// Turns the detail dialog into its final payment state. Local flags and closures shared by
    /// UpdateState, the footer buttons, CompleteReturn and RecheckLater decide what is visible and
    /// when the order is re-read.
    /// </summary>
    private static void ConfigurePayment(FormDialog form, Window owner, MainViewModel model, CheckoutItem result, AccountScope account, Action<Uri>? openPaymentPage)
    {
        if (!owner.IsVisible || !owner.IsEnabled) return;
        // By default the address is opened through the shell.
        openPaymentPage ??= address => Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        // The detail response may complete after checkout. Show that network result
        // when it belongs to this order.
        if (model.State.OrderDetail is { } boundDetail && boundDetail.Id == result.OrderId)
            form.SetValue("详情", Details(boundDetail));
        // The QR view and amount text are created once here; UpdateState later fills or clears
        // them.
        AddPaymentContent(form, model, result, out var qr, out var paymentAmount);
        // This terminal state has no actions that use form input. Keep the values out of
        // the scoped live automation tree so stale account choices and totals cannot leak.
        form.SetFieldVisible("付款方式", false);
        form.SetFieldVisible("付款方式明细", false);
        // This element, keyed 支付方式 when the refresh button was added, is shown again by
        // UpdateState only when the order is no longer payable.
        form.SetFieldVisible("支付方式", false);
        form.SetSubmitLabel("关闭");
        form.SetSubmitEnabled(true);
        // Submit now only returns true, with no further request.
        form.OnSubmit = _ => Task.FromResult(true);

        // Two-column footer: the left panel holds the detail-toggle and return buttons, and the
        // right slot holds the website button.
        var paymentActions = new Grid();
        paymentActions.ColumnDefinitions.Add(new());
        paymentActions.ColumnDefinitions.Add(new());
        var panel = new WrapPanel();
        var websiteSlot = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(websiteSlot, 1);
        paymentActions.Children.Add(panel);
        paymentActions.Children.Add(websiteSlot);
        form.SetActionFooter(paymentActions);
        // lifetime is cancelled on close, on an account or order change, and when the owner hides.
        // polling is linked to it and also ends by itself after 60 seconds.
        var lifetime = new CancellationTokenSource();
        var polling = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        polling.CancelAfter(TimeSpan.FromSeconds(60));
        // websitePending is set when the page is opened, and websiteLeft when the dialog later
        // loses focus. CompleteReturn re-reads state only when both are set, and websiteRefreshing
        // blocks overlapping runs.
        var websitePending = false;
        var websiteLeft = false;
        var websiteRefreshing = false;
        var boundary = ProtectAccount(form, model, account);
        // amountsVerified gates Paid(). It starts false if checkout asked for an amount refresh or
        // the model holds an error, goes false during each refresh and is set from that refresh's
        // outcome.
        var amountsVerified = !result.AmountNeedsRefresh && !model.HasError;
        var showingPayment = result.Kind == CheckoutKind.QrContent;
        // Tracks the last rendered detail object so the details text is rewritten only when a new
        // object arrives.
        OrderDetailItem? displayedDetail = model.State.OrderDetail;
        // Current() also requires the dialog itself to be visible. Paid() additionally requires
        // verified amounts and a payable detail for this order.
        bool Current() => form.IsVisible && owner.IsVisible && owner.IsEnabled
            && SameAccount(model, account) && model.State.OrderDetail?.Id == result.OrderId;
        bool Paid() => owner.IsVisible && owner.IsEnabled && amountsVerified
            && SameAccount(model, account) && model.State.OrderDetail?.Id == result.OrderId
            && model.State.OrderDetail.CanPay;
        // Recomputes every visible part from the state at the time of the call, so it can run
        // after any change in any order.
        void UpdateState()
        {
            var current = (SameAccount(model, account) && model.State.OrderDetail?.Id == result.OrderId)
                ? model.State.OrderDetail : null;
            if (current is not null && !ReferenceEquals(displayedDetail, current))
            {
                displayedDetail = current;
                form.SetValue("详情", Details(current));
            }
            // The footer actions show only while this order's current detail is payable.
            var detailPaymentNeeded = current?.CanPay == true;
            paymentActions.Visibility = detailPaymentNeeded ? Visibility.Visible : Visibility.Collapsed;
            form.SetFieldVisible("支付方式", current is not null && !detailPaymentNeeded);
            // Use the detail at this exact moment, never state left by an earlier request.
            if (Paid() && result.Kind == CheckoutKind.QrContent && result.Content is [_, ..] content) qr.SetContent(content);
            else qr.Clear();
            // Example: a QR checkout with showingPayment true and Paid() true gives heading 扫码支付,
            // hidden details and a visible amount. After 查看详情 flips showingPayment, details show
            // and the QR and amount collapse.
            var showQr = showingPayment && result.Kind == CheckoutKind.QrContent && Paid();
            form.SetHeading(showQr ? "扫码支付" : "订单详情");
            form.SetFieldVisible("详情", !showQr);
            paymentAmount.Text = Paid() ? model.State.OrderDetail!.AmountLabel : "";
            paymentAmount.Visibility = showQr ? Visibility.Visible : Visibility.Collapsed;
            // In QR mode the image is made visible only when content was set.
            if (!showQr) qr.Visibility = Visibility.Collapsed;
            else if (qr.Source is not null) qr.Visibility = Visibility.Visible;
            // The third argument is the current SameAccount result.
            form.SetButton("支付详情", showQr ? "查看详情" : "刷新", SameAccount(model, account));
        }
        // Runs on every model property change, not only on detail changes.
        PropertyChangedEventHandler qrBoundary = (_, _) =>
        {
            UpdateState();
            // The detail must still belong to this dialog's checkout.
            if (!SameAccount(model, account) || model.State.OrderDetail?.Id != result.OrderId)
            {
                websitePending = false;
                // Cancelling lifetime also cancels the linked polling source and stops any pending
                // website return.
                lifetime.Cancel();
                return;
            }
            // Focus may already be back when the state changes, so the return check is retried
            // here once the model is idle.
            if (form.IsActive && !model.IsBusy) _ = CompleteReturn();
        };
        model.PropertyChanged += qrBoundary;
        // Losing focus counts as leaving only after the payment page was opened.
        form.Deactivated += (_, _) => { if (websitePending) websiteLeft = true; };
        form.Activated += (_, _) => _ = CompleteReturn();
        void OwnerVisibility(object? _, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the owner ends polling and any return refresh through lifetime.
            if (!owner.IsVisible) lifetime.Cancel();
        }
        owner.IsVisibleChanged += OwnerVisibility;
        if (result.Kind == CheckoutKind.QrContent)
            form.AddFooterButton(panel, "查看详情", dialog => { showingPayment = !showingPayment; UpdateState(); return Task.CompletedTask; }, "支付详情");
        UpdateState();
        // The website button is added for any result whose content passes
        // SupportDestination.Https, QR results included.
        if (result.Content is [_, ..] link && SupportDestination.Https(link) is { } paymentAddress)
        {
            form.AddFooterButton(websiteSlot, "打开支付网页", dialog =>
            {
                if (Paid())
                {
                    websitePending = true;
                    websiteLeft = false;
                    // If the opener throws, both flags are reset so coming back does not trigger a
                    // refresh.
                    try { openPaymentPage(paymentAddress); }
                    catch
                    {
                        websitePending = false;
                        websiteLeft = false;
                        dialog.SetError(L.T("无法打开支付网页。"));
                    }
                }
                else dialog.SetError(L.T("订单状态已变化，请刷新。"));
                return Task.CompletedTask;
            }, null);
        }
        // Runs once per round trip to the payment page: it re-reads business state when the dialog
        // is active again, hiding amounts until the read finishes.
        async Task CompleteReturn()
        {
            if (websiteRefreshing || !websitePending || !websiteLeft || !form.IsActive || !Current() || model.IsBusy || lifetime.IsCancellationRequested) return;
            websitePending = false;
            websiteLeft = false;
            websiteRefreshing = true;
            // The refresh gets its own 30-second limit on top of lifetime.
            using var refresh = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            refresh.CancelAfter(TimeSpan.FromSeconds(30));
            try
            {
                amountsVerified = false;
                UpdateState();
                var refreshed = await model.RunAsync(new ClientRequest(ClientAction.RefreshBusinessState)
                { ExpectedAccountIdentity = account.Epoch, Flag = true }, refresh.Token);
                // A timed-out or stale refresh leaves amounts hidden, because amountsVerified
                // stays false.
                if (refresh.IsCancellationRequested || !Current()) return;
                form.SetValue("详情", Details(model.State.OrderDetail!));
                // Amounts show again only when the refresh itself reported success.
                amountsVerified = refreshed;
                UpdateState();
                if (refreshed) form.SetStatus(L.T("订单状态已更新。") + L.T(model.State.OrderDetail!.Status));
                else form.SetError(model.State.OrderDetail!.ServerStatus == 3 ? L.T("支付将在稍后确认。") : L.T("支付结果仍未确认。请点击刷新状态。"));
            }
            finally { websiteRefreshing = false; }
        }
        // Manual refresh: amounts are hidden first and shown again only after RefreshDetail
        // confirms this order.
        form.AddFooterButton(panel, "返回继续支付", async dialog =>
        {
            amountsVerified = false;
            UpdateState();
            if (SameAccount(model, account) && await RefreshDetail(model, dialog, result.OrderId, account))
            {
                amountsVerified = true;
                UpdateState();
                dialog.SetStatus(L.T("订单状态已更新。") + L.T(model.State.OrderDetail!.Status));
            }
        }, null);
        // Cleanup for everything hooked or started in this method, including the account boundary
        // installed above.
        form.Closed += (_, _) =>
        {
            lifetime.Cancel();
            polling.Cancel();
            owner.IsVisibleChanged -= OwnerVisibility;
            model.PropertyChanged -= boundary;
            model.PropertyChanged -= qrBoundary;
            qr.Clear();
            polling.Dispose();
            lifetime.Dispose();
        };
        // Started without awaiting; failures end only through cancellation of polling.
        _ = RecheckLater();
        async Task RecheckLater()
        {
            try
            {
                // 30 rounds of 2 seconds equal the 60-second limit on polling, so the timeout can
                // cut short the last delay.
                for (var i = 0; i < 30; i++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), polling.Token);
                    // Polling stops once the dialog closes, the account or order changes, or
                    // ServerStatus is anything other than 0 or 1.
                    if (!form.IsVisible || !SameAccount(model, account) || model.State.OrderDetail?.Id != result.OrderId || model.State.OrderDetail.ServerStatus is not (0 or 1)) return;
                    // A busy model skips the round instead of queueing a second request.
                    if (model.IsBusy) continue;
                    if (await RefreshDetail(model, form, result.OrderId, account, polling.Token))
                    {
                        amountsVerified = true;
                        UpdateState();
                        form.SetStatus(L.T("订单状态已更新。") + L.T(model.State.OrderDetail.Status));
                    }
                }
            }
            catch (OperationCanceledException) when (polling.IsCancellationRequested) { }
        }
        // A link result opens the payment page right away, but only while Paid() holds at setup.
        if (result.Kind == CheckoutKind.PaymentLink && SupportDestination.Https(result.Content) is { } pageAddress && Paid())
        {
            websitePending = true;
            websiteLeft = false;
            try { openPaymentPage(pageAddress); }
            catch
            {
                websitePending = false;
                form.SetError(L.T("无法打开支付网页。"));
            }
        }
    }

    /// <summary>
    /// Public form that drops the QR view reference.
    /// </summary>
    internal static FormDialog CreatePaymentDialog(Window owner, MainViewModel model, CheckoutItem result) => CreatePaymentDialog(owner, model, result, out _);

    private static FormDialog CreatePaymentDialog(Window owner, MainViewModel model, CheckoutItem result, out QrCodeView qr)
    {
        // The heading depends only on the checkout kind; the details text falls back to a loading
        // message when state holds another order.
        var form = new FormDialog(owner, result.Kind == CheckoutKind.QrContent ? "扫码支付" : "订单详情", "", "关闭")
            .AddValue("详情", "", model.State.OrderDetail is { } detail && detail.Id == result.OrderId ? Details(detail) : "正在读取订单...");
        form.Width = 650;
        form.SetCloseLabel("关闭");
        AddPaymentContent(form, model, result, out qr, out _);
        return form;
    }

    /// <summary>
    /// Adds the amount text and QR view to the form. Both are filled only for a QR checkout whose
    /// amounts are settled, for a signed-in user, while this order's stored detail is payable.
    /// </summary>
    private static void AddPaymentContent(FormDialog form, MainViewModel model, CheckoutItem result, out QrCodeView qr, out TextBlock paymentAmount)
    {
        var showAmount = result.Kind == CheckoutKind.QrContent
            && !result.AmountNeedsRefresh && !model.HasError && model.State.IsAuthenticated
            && model.State.OrderDetail is { CanPay: true } amountDetail && amountDetail.Id == result.OrderId;
        paymentAmount = new() { Text = showAmount ? model.State.OrderDetail!.AmountLabel : "", FontSize = 28, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 12, 0, 4), Visibility = showAmount ? Visibility.Visible : Visibility.Collapsed };
        paymentAmount.SetResourceReference(TextBlock.ForegroundProperty, "AccessibleForeground");
        form.AddContent(paymentAmount);
        if (showAmount)
        {
            form.SetFieldVisible("详情", false);
            form.SetHeading("扫码支付");
        }
        qr = new("支付二维码", 260) { HorizontalAlignment = HorizontalAlignment.Center };
        form.AddContent(qr);
        // QR content also requires non-empty checkout content.
        if (result.Kind == CheckoutKind.QrContent && !result.AmountNeedsRefresh && !model.HasError
            && model.State.IsAuthenticated
            && model.State.OrderDetail is { CanPay: true } qrDetail
            && qrDetail.Id == result.OrderId
            && result.Content is [_, ..] content)
            qr.SetContent(content);
        // Copies are needed because out parameters cannot be used inside a lambda.
        var image = qr;
        var paymentLabel = paymentAmount;
        // This scope is taken from state at the time of the call, separately from the callers' own
        // captures.
        var account = new AccountScope(model.State.Email, model.State.AutomationAccountIdentity);
        // Any change that leaves this order not current or not payable blanks the QR and the
        // amount.
        PropertyChangedEventHandler clearInvalidQr = (_, _) =>
        {
            if (!SameAccount(model, account) || model.State.OrderDetail?.Id != result.OrderId || !model.State.OrderDetail.CanPay)
            {
                image.Clear();
                paymentLabel.Text = "";
            }
        };
        model.PropertyChanged += clearInvalidQr;
        form.Closed += (_, _) => { model.PropertyChanged -= clearInvalidQr; image.Clear(); };
        // An unsettled amount or model error gives an error line, worded by whether this order has
        // ServerStatus 3. A settled status-3 order shows the model's non-empty notice instead.
        if (result.AmountNeedsRefresh || model.HasError)
            form.SetError(model.State.OrderDetail is { ServerStatus: 3 } refreshed && refreshed.Id == result.OrderId
                ? L.T("支付将在稍后确认。") : L.T("支付结果仍未确认。请点击刷新状态。"));
        else if (model.State.OrderDetail is { ServerStatus: 3 } paid && paid.Id == result.OrderId &&
                 model.State.Notice is [_, ..] notice) form.SetStatus(notice);
    }

    /// <summary>
    /// Re-reads one order's detail. Returns true only when the load succeeded and the stored detail
    /// still has this id while the form, its owner and the account are current. On success the
    /// details text is rewritten.
    /// </summary>
    private static async Task<bool> RefreshDetail(MainViewModel model, FormDialog form, string id, AccountScope account, CancellationToken ct = default)
    {
        if (!SameAccount(model, account) || ct.IsCancellationRequested) return false;
        // Kept by reference to see whether a failed load still stored a new detail.
        var requested = model.State.OrderDetail;
        if (!await model.RunAsync(new ClientRequest(ClientAction.LoadOrderDetail) { Id = id, ExpectedAccountIdentity = account.Epoch }, ct))
        {
            // Failures are reported on the form only if nothing was cancelled and the form and
            // owner are still usable.
            if (!ct.IsCancellationRequested && SameAccount(model, account) && form.IsVisible &&
                form.Owner is { IsVisible: true, IsEnabled: true })
            {
                // Adopt only a still-current paid read and preserve the failure reason.
                if (!ReferenceEquals(requested, model.State.OrderDetail) && model.State.OrderDetail is { ServerStatus: 3 } paid && paid.Id == id)
                {
                    // The adopted detail turns the button into an enabled close, yet the method
                    // still returns false so callers do not treat it as a verified read.
                    form.SetValue("详情", Details(paid));
                    form.SetSubmitLabel("关闭");
                    form.SetSubmitEnabled(true);
                    form.SetError(L.T("支付将在稍后确认。"));
                    return false;
                }
                // The model's error text is preferred over the generic message.
                form.SetError(model.Error ?? L.T("支付检查失败。请点击刷新状态。"));
            }
            return false;
        }
        // Even a successful load is rejected if the stored detail changed to another order or the
        // form went away meanwhile.
        if (form.Owner is not { IsVisible: true, IsEnabled: true } || !form.IsVisible ||
            !SameAccount(model, account) || model.State.OrderDetail is not { } detail || detail.Id != id) return false;
        form.SetValue("详情", Details(detail));
        return true;
    }


    /// <summary>
    /// Each method's id becomes the choice key and its name the label; orders that need no method
    /// get one entry with an empty key.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Choices(OrderDetailItem detail, IReadOnlyList<PaymentMethodItem> methods) =>
        detail.RequiresPaymentMethod ? methods.Select(x => new KeyValuePair<string, string>(x.Id, x.Name)) : [new("", L.T("无需选择付款方式"))];

    /// <summary>
    /// Example: an order with two detail rows renders the id, title, status and amount lines, a
    /// blank line, then one label and value line per row.
    /// </summary>
    private static string Details(OrderDetailItem detail) => $"""
订单 {detail.Id}
{detail.Title}
状态：{detail.Status}
金额：{detail.AmountLabel}

""" + string.Join("\n", detail.Details.Select(x => $"{x.Label}：{x.Value}"));

    // Stable identity for cancellation and stale ownership checks.
    private readonly record struct AccountScope(string Email, string Epoch);

    /// <summary>True only while both the captured email and server account epoch are current.</summary>
    private static bool SameAccount(MainViewModel model, AccountScope account) =>
        model.State.IsAuthenticated && model.State.Email == account.Email && model.State.AutomationAccountIdentity == account.Epoch;

    /// <summary>Cancel only when the captured identity changes; ordinary notices/status must not.</summary>
    private static PropertyChangedEventHandler ProtectAccount(FormDialog form, MainViewModel model, AccountScope account)
    {
        // Does nothing while the captured account is current. Otherwise it blanks the details, the
        // fee and the choices, disables submit and shows the account-change message.
        PropertyChangedEventHandler boundary = (_, _) =>
        {
            if (SameAccount(model, account)) return;
            form.SetValue("详情", "");
            form.SetValue("付款方式明细", "");
            form.SetChoices("付款方式", []);
            form.SetSubmitEnabled(false);
            form.SetError(L.T("账号已更换。本窗口已关闭。"));
        };
        model.PropertyChanged += boundary;
        return boundary;
    }
}
