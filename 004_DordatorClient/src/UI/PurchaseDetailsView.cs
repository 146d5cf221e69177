/*
 * Builds a WPF panel where the signed-in user picks a billing period among the variants of one
 * plan, optionally verifies a coupon, and submits an order through the MainViewModel. The
 * constructor assembles four blocks: a header with a back button and step indicator, a plan card
 * with period radio buttons, a coupon card and an order summary card. Render and UpdateActions
 * then keep their text, styling and enabled states in step with the `selected` and `verified`
 * fields. VerifyCouponAsync and SubmitAsync send requests through model.RunAsync, using the busy
 * and submitted flags and the inputRevision counter to block overlapping actions and drop results
 * for stale input. The view remembers the account at construction and disposes itself when the
 * model reports a different or signed-out account, when it is unloaded, or when Dispose is called;
 * afterwards its internal entry points return without acting.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

internal sealed class PurchaseDetailsView : UserControl, IDisposable
{
    private readonly Window owner;
    private readonly MainViewModel model;
    /// <summary>
    /// Snapshots of the account taken at construction; SameAccount compares live state against them
    /// so a sign-out or account switch ends this view.
    /// </summary>
    private readonly string account;
    private readonly string identity;
    /// <summary>
    /// Extra gate folded into CanAct; when no callback is given it never blocks.
    /// </summary>
    private readonly Func<bool> canUse;
    /// <summary>
    /// Receives the dialog owner and the summary text and returns true to go ahead with the order.
    /// </summary>
    private readonly Func<Window, string, bool> confirm;
    private readonly Action goBack;
    /// <summary>
    /// Awaited with the created or pending order id once an order exists; SubmitAsync returns true
    /// only after it completes.
    /// </summary>
    private readonly Func<string, Task> showOrder;
    private readonly StackPanel body = new();
    private readonly StackPanel planBody = new();
    /// <summary>
    /// The negative right margin offsets the 10-unit right margin each period radio carries, so the
    /// last column lines up with the card edge.
    /// </summary>
    private readonly UniformGrid periods = new() { Columns = 1, Margin = new Thickness(0, 0, -10, 0) };
    private readonly TextBox coupon = new() { MinWidth = 150, Margin = new Thickness(0, 0, 10, 8) };
    private readonly Button verify = L.WithText(new Button { Content = baa.dli.VY(), Margin = new Thickness(0, 0, 10, 8) }, ContentControl.ContentProperty, baa.dli.VY());
    private readonly Button remove = L.WithText(new Button { Content = baa.dli.Pd(), Margin = new Thickness(0, 0, 0, 8) }, ContentControl.ContentProperty, baa.dli.Pd());
    private readonly Button submit = L.WithText(new Button { Content = baa.dli.Vy(), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) }, ContentControl.ContentProperty, baa.dli.Vy());
    private readonly TextBlock couponFeedback = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock orderFeedback = new() { TextWrapping = TextWrapping.Wrap, Foreground = ClientTheme.Brush(baa.dli.aB(), Brushes.Firebrick), Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock planName = new();
    private readonly TextBlock periodName = new();
    private readonly TextBlock original = new();
    private readonly TextBlock discount = new();
    private readonly TextBlock payable = new();
    private readonly TextBlock eligibility = new();
    /// <summary>
    /// One entry per period option, holding the visuals Render restyles whenever the selection
    /// changes.
    /// </summary>
    private readonly List<(PlanItem Plan, RadioButton Radio, Border Border, Ellipse Check, Path Mark)> choices = [];
    /// <summary>
    /// Labels holding plan-specific text, blanked by Dispose together with the summary fields.
    /// </summary>
    private readonly List<TextBlock> privateLabels = [];
    private PlanItem selected;
    /// <summary>
    /// Last coupon result accepted for the current period and coupon text; cleared on every coupon
    /// edit, period change and disposal, so a non-null value always describes the current input.
    /// </summary>
    private CouponResult verified;
    /// <summary>
    /// True while a verify, pending-order resolution or create request is running; UpdateActions
    /// disables input while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set once the user confirms an order and reset only when the create request failed before the
    /// order was posted, so a possibly created order cannot be submitted twice.
    /// </summary>
    private bool submitted;
    private bool disposed;
    /// <summary>
    /// True while Render sets IsChecked on the radios, so the Checked handler can ignore those
    /// programmatic changes.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Bumped by every coupon edit, period change and Dispose; async methods compare it after
    /// awaiting to discard results that belong to older input.
    /// </summary>
    private int inputRevision;

    internal PurchaseDetailsView(Window owner, MainViewModel model, PlanItem plan, Action goBack, Func<string, Task> showOrder, Func<bool> canUse = null, Func<Window, string, bool> confirm = null)
    {
        this.owner = owner;
        this.model = model;
        this.goBack = goBack;
        this.showOrder = showOrder;
        this.canUse = canUse ?? (() => true);
        account = model.State.Email;
        identity = model.State.AutomationAccountIdentity;
        // Period variants are the plans in state sharing Id and Category with the given plan; if
        // state has none, the given plan alone is used so options is never empty.
        var options = model.State.Plans.Where(x => x.Id == plan.Id && x.Category == plan.Category).ToArray();
        if (options.Length == 0) options = [plan];
        // Prefers the variant whose PurchaseWindow.Key equals the given plan's, else the first
        // variant.
        selected = options.FirstOrDefault(x => PurchaseWindow.Key(x) == PurchaseWindow.Key(plan)) ?? options[0];
        // The default dialog reads `selected` when it runs, so its title and action follow the
        // period chosen at confirmation time, and Cancel is the default result.
        this.confirm = confirm ?? ((window, text) => AppDialog.Show(window, text, PurchaseWindow.ConfirmationTitle(selected), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, PurchaseWindow.ConfirmationAction(selected)) == MessageBoxResult.OK);
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(this, baa.dli.VZ());

        var header = new Grid { Margin = new Thickness(0, 0, 0, 16) }; header.ColumnDefinitions.Add(new() { Width = GridLength.Auto }); header.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var back = L.WithText(new Button { Content = baa.dli.Vz(), Margin = new Thickness(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center }, ContentControl.ContentProperty, baa.dli.Vz());
        AutomationProperties.SetAutomationId(back, baa.dli.vA());
        // Guarded so a click reaching a disposed view does not navigate.
        back.Click += (_, _) => { if (!disposed) goBack(); };
        var steps = Steps(); steps.HorizontalAlignment = HorizontalAlignment.Right; steps.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(steps, 1);
        header.Children.Add(back); header.Children.Add(steps); body.Children.Add(header);

        var summary = Text(selected.Name, 18, FontWeights.SemiBold); privateLabels.Add(summary);
        planBody.Children.Add(CardHeading(baa.dli.va(), summary, selected.Category == baa.dli.az() ? baa.dli.vb() : baa.dli.vB()));
        // The traffic note appears only when the plan reports a TransferLimitBytes value.
        if (selected.TransferLimitBytes is { } limit) { var traffic = L.WithText(Note(baa.dli.x()), TextBlock.TextProperty, baa.dli.tv(), (decimal)limit / 1073741824); privateLabels.Add(traffic); planBody.Children.Add(traffic); }
        var first = true;
        foreach (var item in PlanDescriptionContent.Lines(selected.Description))
        {
            // A thin separator goes between description lines but not before the first one.
            if (!first) { var rule = new Border { Height = 1, Opacity = .45 }; rule.SetResourceReference(Border.BackgroundProperty, SystemColors.ControlDarkBrushKey); planBody.Children.Add(rule); }
            first = false;
            var row = new Grid { Margin = new Thickness(0, 8, 0, 8) }; row.ColumnDefinitions.Add(new() { Width = new(15) }); row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var dot = new Ellipse { Width = 5, Height = 5, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0), IsHitTestVisible = false }; dot.SetResourceReference(Shape.FillProperty, baa.dli.ab()); row.Children.Add(dot);
            var value = new Emoji.Wpf.TextBlock { Text = item, FontSize = 13, TextWrapping = TextWrapping.Wrap }; privateLabels.Add(value); Grid.SetColumn(value, 1); row.Children.Add(value); planBody.Children.Add(row);
        }
        var periodHeading = TextLabel(selected.Category == baa.dli.az() ? baa.dli.vc() : baa.dli.vC(), 14, FontWeights.SemiBold); periodHeading.Margin = new Thickness(0, 12, 0, 10); planBody.Children.Add(periodHeading);
        // A fresh Guid makes the group name unique per instance, so this view's radios never share
        // a group with another copy of the view.
        var group = baa.dli.vD() + Guid.NewGuid().ToString(baa.dli.vd());
        // Each column gets at least 155 units of width: an actual width of 480 gives 480/155 = 3
        // columns, and anything under 155 still gives 1 through Math.Max.
        periods.SizeChanged += (_, _) => periods.Columns = Math.Max(1, (int)(periods.ActualWidth / 155));
        foreach (var option in options)
        {
            var stack = new StackPanel(); var top = new DockPanel();
            var indicator = new Grid { Width = 18, Height = 18, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
            var dot = new Ellipse { Width = 16, Height = 16, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var mark = new Path { Data = Geometry.Parse(baa.dli.vE()), Stroke = Brushes.White, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Visibility = Visibility.Collapsed };
            indicator.Children.Add(dot); indicator.Children.Add(mark); DockPanel.SetDock(indicator, Dock.Right); top.Children.Add(indicator);
            top.Children.Add(L.WithText(Text(baa.dli.x(), 13, FontWeights.Medium), TextBlock.TextProperty, option.Period)); stack.Children.Add(top);
            var price = Text(option.PriceLabel, 16, FontWeights.SemiBold); price.Margin = new Thickness(0, 8, 0, 0); stack.Children.Add(price);
            var border = new Border { Child = stack, Padding = new Thickness(13), CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) };
            // The bare ContentPresenter template hides the standard radio glyph, so the Border,
            // ellipse and check path act as the visuals; IsEnabled set here is later overwritten
            // by UpdateActions.
            var radio = new RadioButton {
                GroupName = group,
                Tag = PurchaseWindow.Key(option),
                Content = border,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 10, 10),
                IsEnabled = option.Available,
                Template = new ControlTemplate(typeof(RadioButton)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) }
            };
            AutomationProperties.SetName(radio, L.T(option.Period) + baa.dli.bM() + option.PriceLabel);
            AutomationProperties.SetAutomationId(radio, baa.dli.ve() + PurchaseWindow.Key(option));
            // Only user-driven checks reach SelectPeriod; Render's own IsChecked updates are
            // skipped through the rendering flag.
            radio.Checked += (_, _) => { if (!rendering) SelectPeriod(PurchaseWindow.Key(option)); };
            choices.Add((option, radio, border, dot, mark));
            periods.Children.Add(radio);
        }
        planBody.Children.Add(periods); body.Children.Add(Card(planBody, baa.dli.vF()));

        var couponStack = new StackPanel();
        couponStack.Children.Add(CardHeading(baa.dli.vf(), TextLabel(baa.dli.vG(), 16, FontWeights.SemiBold), baa.dli.vg()));
        L.Bind(coupon, AutomationProperties.NameProperty, baa.dli.vH());
        AutomationProperties.SetAutomationId(coupon, baa.dli.vh());
        var couponRow = new Grid(); couponRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); couponRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var couponButtons = new StackPanel { Orientation = Orientation.Horizontal }; couponButtons.Children.Add(verify); couponButtons.Children.Add(remove); Grid.SetColumn(couponButtons, 1);
        couponRow.Children.Add(coupon); couponRow.Children.Add(couponButtons); couponStack.Children.Add(couponRow); couponStack.Children.Add(couponFeedback); body.Children.Add(Card(couponStack, baa.dli.vI()));
        // Any edit, including ones from SetCoupon or the remove button, invalidates the
        // verification and bumps the revision so an in-flight verify result is thrown away.
        // Dispose sets `disposed` before clearing, so its Clear is ignored here.
        coupon.TextChanged += (_, _) => { if (!disposed) { inputRevision++; verified = null; couponFeedback.Text = coupon.Text.Trim().Length == 0 ? baa.dli.x() : L.T(baa.dli.aUz()); couponFeedback.Foreground = (Brush)FindResource(baa.dli.aC()); Render(); } };
        verify.Click += async (_, _) => await VerifyCouponAsync();
        // Setting the text first runs the TextChanged handler; the feedback assigned afterwards
        // replaces the message that handler wrote.
        remove.Click += (_, _) => { if (CanAct && !busy && !submitted) { coupon.Text = baa.dli.x(); couponFeedback.Text = L.T(baa.dli.auA()); Render(); } };

        var order = new StackPanel();
        order.Children.Add(CardHeading(baa.dli.vi(), TextLabel(selected.PurchaseIntent == PurchaseIntent.Change ? baa.dli.vj() : baa.dli.vJ(), 16, FontWeights.SemiBold)));
        var current = model.State.Plans.FirstOrDefault(x => x.IsCurrent);
        if (current is not null) { var currentName = Text(current.Name, 13); privateLabels.Add(currentName); order.Children.Add(Field(baa.dli.UB(), currentName)); }
        order.Children.Add(Field(selected.PurchaseIntent == PurchaseIntent.Change ? baa.dli.Ub() : selected.Category == baa.dli.az() ? baa.dli.vk() : baa.dli.vK(), planName));
        order.Children.Add(Field(baa.dli.vL(), periodName)); order.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) });
        order.Children.Add(Field(baa.dli.vl(), original)); order.Children.Add(Field(baa.dli.vM(), discount));
        order.Children.Add(Field(baa.dli.vm(), TextLabel(baa.dli.vN(), 13, null)));
        payable.FontSize = 22; payable.FontWeight = FontWeights.SemiBold; payable.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.ab()); order.Children.Add(Field(baa.dli.vn(), payable));
        eligibility.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.aC()); eligibility.Margin = new Thickness(0, 8, 0, 0); order.Children.Add(eligibility);
        order.Children.Add(L.WithText(Note(baa.dli.x()), TextBlock.TextProperty, baa.dli.vO()));
        submit.SetResourceReference(FrameworkElement.StyleProperty, baa.dli.ah());
        AutomationProperties.SetAutomationId(submit, baa.dli.vo());
        submit.Click += async (_, _) => await SubmitAsync();
        order.Children.Add(submit); order.Children.Add(orderFeedback); body.Children.Add(Card(order, baa.dli.vP()));
        // Unloaded disposes the view, so once removed from the visual tree it stays inert even if
        // added back.
        Content = body; model.PropertyChanged += ModelChanged; Unloaded += (_, _) => Dispose(); Render();
    }

    private bool SameAccount => !disposed && model.State.IsAuthenticated && model.State.Email == account && model.State.AutomationAccountIdentity == identity;
    /// <summary>
    /// Re-checked after every await, so a hidden or disabled owner or view, a false canUse callback
    /// or an account change stops the flow at that point.
    /// </summary>
    private bool CanAct => SameAccount && owner.IsVisible && owner.IsEnabled && IsVisible && IsEnabled && canUse();
    /// <summary>
    /// Maps a key to one of: coupon text, selected plan name, selected period key, coupon feedback
    /// joined with the estimate, or eligibility text; unknown keys and a disposed view yield
    /// baa.dli.x().
    /// </summary>
    internal string Value(string key) => disposed ? baa.dli.x() : key == baa.dli.vp() ? coupon.Text : key == baa.dli.vQ() ? selected.Name : key == baa.dli.vq() ? PurchaseWindow.Key(selected) : key == baa.dli.vR() ? couponFeedback.Text + baa.dli.bB() + Estimate() : key == baa.dli.vr() ? eligibility.Text : baa.dli.x();
    /// <summary>
    /// Goes through TextChanged, so it invalidates verification exactly like typing.
    /// </summary>
    internal void SetCoupon(string value) { if (!disposed) coupon.Text = value; }
    internal void SelectPeriod(string key)
    {
        // FirstOrDefault on the tuple list yields a default tuple whose Plan is null for an
        // unknown key, which fails the pattern and returns; reselecting the current period also
        // returns.
        if (disposed || choices.FirstOrDefault(x => PurchaseWindow.Key(x.Plan) == key).Plan is not { } next || PurchaseWindow.Key(selected) == key) return;
        // Verification is tied to the period key, so changing the period drops it; the re-verify
        // hint appears only when coupon text is present.
        selected = next; inputRevision++; verified = null; couponFeedback.Text = coupon.Text.Trim().Length > 0 ? L.T(baa.dli.vS()) : baa.dli.x(); couponFeedback.Foreground = (Brush)FindResource(baa.dli.aC()); Render();
    }
    internal async Task VerifyCouponAsync()
    {
        // Blank text after trimming shows an error message without sending any request.
        if (!CanAct || busy || submitted || model.IsBusy) return; var couponText = coupon.Text.Trim(); if (couponText.Length == 0) { CouponMessage(L.T(baa.dli.aud()), true); return; }
        // Plan and revision are captured before awaiting so the response can be checked against
        // the input it was sent for.
        busy = true; verified = null; Render(); var plan = selected; var revision = inputRevision;
        try
        {
            var ok = await model.RunAsync(new(ClientAction.VerifyCoupon) { Id = plan.Id, Text = couponText, SecondaryText = PurchaseWindow.Key(plan), ExpectedAccountIdentity = identity });
            // The response is dropped silently if the coupon text, period or revision changed, or
            // the view can no longer act; the revision check alone would miss a
            // cleared-and-retyped identical code only in order, so the text and key are compared
            // too.
            if (!CanAct || revision != inputRevision || coupon.Text.Trim() != couponText || PurchaseWindow.Key(plan) != PurchaseWindow.Key(selected)) return;
            if (!ok) { CouponMessage(model.Error ?? L.T(baa.dli.auE()), true); return; }
            var result = model.State.Coupon;
            // The state coupon is accepted only when PurchaseWindow.Matches confirms it against
            // the current selection and text.
            if (result is null || !PurchaseWindow.Matches(result, selected, couponText)) { CouponMessage(L.T(baa.dli.aue()), true); return; }
            verified = result; ShowVerifiedCouponFeedback(result);
        }
        catch (Exception error) { if (CanAct) CouponMessage(error.Message, true); }
        finally { busy = false; if (!disposed) Render(); }
    }
    internal async Task<bool> SubmitAsync()
    {
        if (!CanAct || busy || submitted || model.IsBusy) return false;
        if (!selected.Available) { orderFeedback.Text = selected.UnavailableReason is { } unavailableReason ? L.T(unavailableReason) : L.T(baa.dli.aua()); return false; }
        // An existing pending order must be resolved through PendingPurchaseOrder.ResolveAsync
        // before a new one is created; a false result ends the submit.
        if (model.State.PendingOrder is { } pendingOrder)
        {
            busy = true; Render();
            try
            {
                if (!await PendingPurchaseOrder.ResolveAsync(Window.GetWindow(this) ?? owner, model, pendingOrder, selected.Id, () => CanAct)) return false;
                if (!CanAct) return false;
                // Resolution may refresh the plan list, so the selection is looked up again by Id,
                // Category and Key; if the period is gone the submit stops with a message.
                var recovered = model.State.Plans.FirstOrDefault(x => x.Id == selected.Id && x.Category == selected.Category && PurchaseWindow.Key(x) == PurchaseWindow.Key(selected));
                if (recovered is null) { orderFeedback.Text = L.T(baa.dli.auB()); return false; }
                selected = recovered;
            }
            finally { busy = false; if (!disposed) Render(); }
        }
        var couponText = coupon.Text.Trim();
        // A non-blank code must have an applicable verified result matching the current period and
        // text; a blank code submits with no coupon.
        if (couponText.Length > 0 && (verified is not { Applicable: true } || !PurchaseWindow.Matches(verified, selected, couponText)))
        {
            CouponMessage(L.T(baa.dli.aub()), true);
            return false;
        }
        // The revision is taken before the confirmation dialog, so a coupon change made while it
        // is open cancels the submit.
        busy = true; Render(); var revision = inputRevision;
        try
        {
            var confirmation = ConfirmationSummary();
            if (!confirm(Window.GetWindow(this) ?? owner, confirmation) || !CanAct || revision != inputRevision || model.IsBusy) return false;
            // Set before the request so a second click or call is rejected even while RunAsync is
            // still running.
            submitted = true;
            var request = new ClientRequest(ClientAction.CreateOrder) { Id = selected.Id, Text = PurchaseWindow.Key(selected), SecondaryText = string.IsNullOrEmpty(couponText) ? null : couponText, ExpectedAccountIdentity = identity };
            var ok = await model.RunAsync(request);
            if (!CanAct) return false;
            // Only a failure where the order post was never attempted allows another try; after an
            // attempted post `submitted` stays true because an order may exist.
            if (!ok && !request.OrderPostAttempted) { submitted = false; orderFeedback.Text = model.Error; return false; }
            // Falls back to the pending order's id when no created id is reported, so an order
            // found through that route is still shown.
            var orderId = model.State.CreatedOrderId ?? model.State.PendingOrder?.Id;
            if (!string.IsNullOrEmpty(orderId)) { await showOrder(orderId); return true; }
            // Without an order id, the message combines model.Error or one of two fallbacks chosen
            // by ok with a shared suffix, and `submitted` stays true.
            orderFeedback.Text = (model.Error ?? (ok ? L.T(baa.dli.auc()) : L.T(baa.dli.auC()))) + L.T(baa.dli.auD());
            return false;
        }
        catch (Exception error) { if (CanAct) orderFeedback.Text = error.Message; return false; }
        finally { busy = false; if (!disposed) Render(); }
    }
    /// <summary>
    /// A changed account disposes the view; a language refresh re-renders and rebuilds the verified
    /// coupon message, which was stored as finished text; any other change only refreshes enabled
    /// states.
    /// </summary>
    private void ModelChanged(object sender, PropertyChangedEventArgs e) { if (!SameAccount) { Dispose(); return; } if (model.IsRefreshingLanguage) { Render(); if (verified is not null) ShowVerifiedCouponFeedback(verified); return; } UpdateActions(); }
    private void Render()
    {
        if (disposed) return;
        rendering = true;
        foreach (var item in choices)
        {
            var selectedPeriod = PurchaseWindow.Key(item.Plan) == PurchaseWindow.Key(selected);
            item.Radio.IsChecked = selectedPeriod;
            item.Check.SetResourceReference(Shape.FillProperty, selectedPeriod ? baa.dli.ab() : baa.dli.Dq());
            item.Check.SetResourceReference(Shape.StrokeProperty, selectedPeriod ? baa.dli.ab() : baa.dli.fk());
            item.Mark.Visibility = selectedPeriod ? Visibility.Visible : Visibility.Collapsed;
            item.Border.SetResourceReference(Border.BackgroundProperty, selectedPeriod ? baa.dli.fy() : baa.dli.Dq()); item.Border.SetResourceReference(Border.BorderBrushProperty, selectedPeriod ? baa.dli.ab() : baa.dli.EK());
            item.Radio.SetResourceReference(Control.ForegroundProperty, selectedPeriod ? baa.dli.ab() : baa.dli.fk());
            // Reset on each render so the accessible name follows a language refresh.
            AutomationProperties.SetName(item.Radio, L.T(item.Plan.Period) + baa.dli.bM() + item.Plan.PriceLabel);
        }
        rendering = false;
        planName.Text = selected.Name; periodName.Text = L.T(selected.Period); original.Text = selected.PriceLabel;
        // Applicable verification shows the discount; otherwise the text depends on whether any
        // coupon text is entered.
        discount.Text = verified is { Applicable: true } ? CouponDisplay.Discount(verified) : coupon.Text.Trim().Length == 0 ? L.T(baa.dli.vT()) : L.T(baa.dli.vs());
        // Three cases: an applicable result with a non-empty estimate shows that estimate, any
        // other verified result shows the vN text, and no verification shows the plan's own price
        // label.
        payable.Text = verified is { Applicable: true } && CouponDisplay.Estimate(verified) is { Length: > 0 } estimate ? estimate : verified is not null ? L.T(baa.dli.vN()) : selected.PriceLabel;
        eligibility.Text = selected.Available ? L.T(selected.PurchaseIntent == PurchaseIntent.Change ? baa.dli.vt() : selected.PurchaseIntent == PurchaseIntent.Reset ? baa.dli.vU() : baa.dli.vu()) : selected.UnavailableReason is { } unavailableReason ? L.T(unavailableReason) : L.T(baa.dli.vV());
        UpdateActions();
    }
    private void UpdateActions()
    {
        // Verify needs non-blank text, while remove is hidden only when the text is completely
        // empty, so whitespace-only input keeps it visible.
        if (disposed) return; var usable = SameAccount && !busy && !submitted && !model.IsBusy; coupon.IsEnabled = usable; verify.IsEnabled = usable && coupon.Text.Trim().Length > 0; remove.IsEnabled = usable; remove.Visibility = coupon.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Unavailable periods stay disabled even when the view is otherwise usable.
        foreach (var item in choices) item.Radio.IsEnabled = usable && item.Plan.Available;
        // Three labels: one while a confirmed order is being sent, one after a submit that left
        // `submitted` set, and the normal submit text.
        submit.IsEnabled = usable && selected.Available; submit.Content = busy && submitted ? L.T(baa.dli.vW()) : submitted ? L.T(baa.dli.vv()) : L.T(baa.dli.Vy());
    }
    /// <summary>
    /// Builds the confirmation text in order: current plan, then the chosen plan details, then the
    /// coupon and estimate when text is present, then a note for Change intent, then a closing
    /// line.
    /// </summary>
    private string ConfirmationSummary()
    {
        var currentPlan = model.State.Plans.FirstOrDefault(x => x.IsCurrent);
        var source = currentPlan is null ? baa.dli.x() : L.F(baa.dli.vw(), currentPlan.Name);
        var category = selected.PurchaseIntent == PurchaseIntent.Change ? L.T(baa.dli.Ub()) : selected.Category == baa.dli.az() ? L.T(baa.dli.vk()) : L.T(baa.dli.vK());
        // Estimate contributes baa.dli.x() when no verification exists, so an unverified coupon
        // lists only its code.
        var couponText = coupon.Text.Trim().Length == 0 ? baa.dli.x() : L.T(baa.dli.vX()) + coupon.Text.Trim() + baa.dli.bB() + Estimate();
        var experienceDate = selected.PurchaseIntent == PurchaseIntent.Change ? L.T(baa.dli.vx()) : baa.dli.x();
        return source + L.F(baa.dli.vY(), category, selected.Name, PurchaseWindow.Intent(selected), L.T(selected.Period), selected.PriceLabel) + couponText + experienceDate + L.T(baa.dli.vy());
    }
    private string Estimate()
    {
        // For an inapplicable result the last variable part is the vz text; for an applicable one
        // it is the estimate when non-empty, else the WA text.
        if (verified is null) return baa.dli.x(); var labels = new[] { L.T(baa.dli.vZ()), verified.Name, baa.dli.bB(), CouponDisplay.Discount(verified), baa.dli.bB(), verified.Applicable ? (CouponDisplay.Estimate(verified) is { Length: > 0 } value ? L.T(baa.dli.Wa()) + value : L.T(baa.dli.WA())) : L.T(baa.dli.vz()), L.T(baa.dli.WB()) }; return string.Concat(labels);
    }
    /// <summary>
    /// Applicable results show a success message containing the coupon name; others are shown as
    /// errors.
    /// </summary>
    private void ShowVerifiedCouponFeedback(CouponResult result) => CouponMessage(result.Applicable ? L.T(baa.dli.WC()) + result.Name + L.T(baa.dli.Wc()) : L.T(baa.dli.Wb()), !result.Applicable);
    /// <summary>
    /// Errors use the theme brush with Firebrick as fallback; other messages use the ab resource,
    /// which FindResource requires to exist.
    /// </summary>
    private void CouponMessage(string text, bool error) { couponFeedback.Text = text; couponFeedback.Foreground = error ? ClientTheme.Brush(baa.dli.aB(), Brushes.Firebrick) : (Brush)FindResource(baa.dli.ab()); }
    public void Dispose()
    {
        // `disposed` is set first so the TextChanged raised by Clear is ignored; the revision bump
        // makes any awaiting verify or submit discard its result.
        if (disposed) return; disposed = true; inputRevision++; verified = null; model.PropertyChanged -= ModelChanged; coupon.Clear(); coupon.IsEnabled = verify.IsEnabled = remove.IsEnabled = submit.IsEnabled = false;
        // Emoji.Wpf.TextBlock labels have their Text set through that type; the rest through
        // TextBlock.
        foreach (var label in privateLabels.Concat([planName, periodName, original, discount, payable, eligibility, couponFeedback])) if (label is Emoji.Wpf.TextBlock emoji) emoji.Text = baa.dli.x(); else label.Text = baa.dli.x();
        // Removing the radios and tuples leaves Render and UpdateActions nothing to restyle, and
        // both already return early once disposed.
        periods.Children.Clear(); choices.Clear(); orderFeedback.Text = L.T(baa.dli.WD());
    }
    private static TextBlock Text(string text, double size = 13, FontWeight? weight = null) => new() { Text = text, FontSize = size, FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Starts with baa.dli.x() as text and hands the source key to L.WithText for the actual
    /// content.
    /// </summary>
    private static TextBlock TextLabel(string source, double size = 13, FontWeight? weight = null) => L.WithText(Text(baa.dli.x(), size, weight), TextBlock.TextProperty, source);
    private static TextBlock Note(string text) { var value = Text(text, 12); value.Margin = new Thickness(0, 6, 0, 0); value.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.aC()); return value; }
    /// <summary>
    /// Icon docked left, title with an optional subtitle note stacked in the remaining space.
    /// </summary>
    private static DockPanel CardHeading(string glyph, TextBlock title, string subtitle = null)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
        var icon = new TextBlock { Text = glyph, Width = 16, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        icon.SetResourceReference(FrameworkElement.StyleProperty, baa.dli.eb());
        icon.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.ab());
        DockPanel.SetDock(icon, Dock.Left); panel.Children.Add(icon);
        var content = new StackPanel(); content.Children.Add(title);
        if (subtitle is not null) { var note = L.WithText(Note(baa.dli.x()), TextBlock.TextProperty, subtitle); note.Margin = new Thickness(0, 4, 0, 0); content.Children.Add(note); }
        panel.Children.Add(content); return panel;
    }
    /// <summary>
    /// Every card shares padding, bottom spacing and the Wd style, and gets its own automation id.
    /// </summary>
    private static Border Card(UIElement content, string id) { var border = new Border { Child = content, Padding = new Thickness(20), Margin = new Thickness(0, 0, 0, 16) }; border.SetResourceReference(FrameworkElement.StyleProperty, baa.dli.Wd()); AutomationProperties.SetAutomationId(border, id); return border; }
    /// <summary>
    /// Modifies the passed value block itself, capping its width at 370 and right-aligning it; the
    /// label fills whatever width remains to the left.
    /// </summary>
    private static DockPanel Field(string title, TextBlock value) { var row = new DockPanel { Margin = new Thickness(0, 9, 0, 0) }; value.MaxWidth = 370; value.TextWrapping = TextWrapping.Wrap; value.TextAlignment = TextAlignment.Right; value.Margin = new Thickness(16, 0, 0, 0); DockPanel.SetDock(value, Dock.Right); row.Children.Add(value); var label = TextLabel(title); label.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.aC()); row.Children.Add(label); return row; }
    /// <summary>
    /// Three numbered badges in which step 2 is highlighted with the accent background and white
    /// digit.
    /// </summary>
    private static WrapPanel Steps()
    {
        var steps = new WrapPanel { Margin = new Thickness(0, 7, 0, 0) };
        foreach (var (number, label) in new[] { (1, baa.dli.WE()), (2, baa.dli.We()), (3, baa.dli.WF()) })
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 8) };
            var badge = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9) };
            badge.SetResourceReference(Border.BackgroundProperty, number == 2 ? baa.dli.ab() : baa.dli.EK());
            var digit = Text(number.ToString(), 11, FontWeights.SemiBold); digit.HorizontalAlignment = HorizontalAlignment.Center; digit.VerticalAlignment = VerticalAlignment.Center;
            if (number == 2) digit.Foreground = Brushes.White; else digit.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.aC());
            badge.Child = digit; item.Children.Add(badge);
            var marker = TextLabel(label, 12); marker.Margin = new Thickness(5, 0, 0, 0); marker.VerticalAlignment = VerticalAlignment.Center; marker.SetResourceReference(TextBlock.ForegroundProperty, number == 2 ? baa.dli.fk() : baa.dli.aC());
            item.Children.Add(marker); steps.Children.Add(item);
        }
        return steps;
    }
}
