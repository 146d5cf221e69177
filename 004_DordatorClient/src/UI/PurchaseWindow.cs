/*
 * Runs the purchase flow for a plan. OpenAsync checks the owner window and session, reloads
 * purchase context, settles any pending order, and finds the plan again in the refreshed list. For
 * a plan change it can ask the user to confirm, then it shows the details dialog and opens the
 * resulting order. A closure built after the refresh rechecks the session after every await or
 * modal dialog, so a flow that has gone out of date stops without showing anything.
 * PurchaseDetailsWindow hosts the details view and keeps the order id that its callback hands
 * back.
 */
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
using Bb = baa.dli;

namespace Dordator.Client.UI;

internal sealed class PurchaseDetailsWindow : Window
{
  internal PurchaseDetailsWindow(Window owner, MainViewModel model, PlanItem plan)
  {
    Owner = owner;
    Title = L.T(Bb.bW());
    Width = 760;
    Height = 720;
    MinWidth = 480;
    MinHeight = 420;
    WindowStartupLocation = WindowStartupLocation.CenterOwner;
    ShowInTaskbar = false;
    DialogFrame.StyleToolWindow(this);
    // The order callback stores the id before closing, so OpenAsync can read OrderId once
    // ShowDialog returns; an OrderId that is null or empty means the dialog closed without an
    // order.
    Details = new(owner, model, plan, Close, id =>
    {
      OrderId = id;
      Close();
      return Task.CompletedTask;
    }, null, null);
    Content = new ScrollViewer
    {
      Content = Details,
      Margin = new(24),
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    OnSubmit = _ => Details.SubmitAsync();
    // Disposing the view on Closed ties its lifetime to this window.
    Closed += (_, _) => Details.Dispose();
  }

  internal PurchaseDetailsView Details { get; }
  internal string? OrderId { get; private set; }
  internal Func<PurchaseDetailsWindow, Task<bool>> OnSubmit { get; }

  internal string Value(string key) => Details.Value(key);
  internal void SetValue(string key, string value)
  {
    // Only the key equal to Bb.vp() is applied, as a coupon; any other key is ignored.
    if (key == Bb.vp()) Details.SetCoupon(value);
  }

  internal void SetChoice(string key, string value)
  {
    // Only the key equal to Bb.vq() selects a period; any other key is ignored.
    if (key == Bb.vq()) Details.SelectPeriod(value);
  }
}

internal static class PurchaseWindow
{
  public static async Task OpenAsync(Window owner, MainViewModel model, PlanItem plan,
    Action<PlanItem>? showDetails = null, Func<bool>? canPresent = null)
  {
    // These checks return before the context load if the owner cannot host a dialog, the session
    // is signed out or the model is busy.
    if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated || model.IsBusy)
      return;
    if (!plan.Available || canPresent?.Invoke() == false) return;
    // Account and identity are captured before the await, so currentScope can detect a sign-out or
    // an account switch during the refresh or a later dialog.
    var account = model.State.Email;
    var identity = model.State.AutomationAccountIdentity;
    var refreshed = await model.RunAsync(new(ClientAction.LoadPurchaseContext)
    {
      Id = plan.Id, ExpectedAccountIdentity = identity,
    });
    var currentScope = () => owner.IsVisible && owner.IsEnabled
      && model.State.IsAuthenticated
      && model.State.Email == account
      && model.State.AutomationAccountIdentity == identity
      && (canPresent?.Invoke() ?? true);
    if (!refreshed || !currentScope()) return;
    if (model.State.PendingOrder is OrderItem order
        && !await PendingPurchaseOrder.ResolveAsync(
          owner, model, order, plan.Id, currentScope)) return;
    // The match also requires the same category and period key, so an entry with the same id but
    // another period is not treated as the chosen plan.
    var fresh = model.State.Plans.FirstOrDefault(x =>
      x.Id == plan.Id && x.Category == plan.Category && Key(x) == Key(plan));
    if (fresh is null)
    {
      model.ShowError(L.T(Bb.auB()));
      return;
    }
    if (fresh.PurchaseIntent == PurchaseIntent.Change)
    {
      var currentPlanId = model.State.CurrentPlanId;
      if (currentPlanId is not null)
      {
        var current = model.State.Plans.FirstOrDefault(x => x.Id == currentPlanId)
                      ?.Name ?? Bb.auF() + currentPlanId;
        var renewal = model.State.Plans.FirstOrDefault(x =>
          x.Id == currentPlanId && x.Category == Bb.aZ() && x.Available
          && x.AllowsRenewal != false);
        var confirm = new PlanChangeConfirmationWindow(owner, current, fresh.Name, renewal is not null);
        confirm.ShowDialog();
        // The modal dialog may have outlasted the session or a plan switch, so scope and the
        // current plan id are checked again; choosing None also ends the flow.
        if (!currentScope() || model.State.CurrentPlanId != currentPlanId
            || confirm.Choice == PlanChangeChoice.None) return;
        if (confirm.Choice == PlanChangeChoice.Renew)
        {
          // Renew replaces the target with the current plan's renewal entry, looked up again so
          // that it must still be available.
          fresh = model.State.Plans.FirstOrDefault(x =>
            x.Id == renewal?.Id && Key(x) == Key(renewal) && x.Available
            && x.AllowsRenewal != false);
          if (fresh is null) return;
        }
        else
        {
          fresh = model.State.Plans.FirstOrDefault(x =>
            x.Id == fresh.Id && x.Category == fresh.Category && Key(x) == Key(fresh)
            && x.Available);
          if (fresh is null) return;
        }
      }
    }
    // When a showDetails handler is given, the caller takes over, and no dialog or order window is
    // opened here.
    if (showDetails is not null) { showDetails(fresh); return; }
    var window = CreateDialog(owner, model, fresh);
    window.ShowDialog();
    if (window.OrderId is { Length: > 0 } id && currentScope())
      await OrderWindow.OpenAsync(owner, model, id, canPresent);
  }

  internal static PurchaseDetailsWindow CreateDialog(Window owner, MainViewModel model, PlanItem plan) =>
    new(owner, model, plan);

  internal static bool Matches(CouponResult result, PlanItem plan, string code) =>
    result.PlanId == plan.Id
    && result.Period == Key(plan)
    && result.Code == code;

  /// <summary>
  /// For example, PeriodCode "Q" gives "Q", while an empty PeriodCode with Period "P" gives "P".
  /// </summary>
  internal static string Key(PlanItem plan) =>
    string.IsNullOrEmpty(plan.PeriodCode) ? plan.Period : plan.PeriodCode;

  internal static string Intent(PlanItem plan) => plan.PurchaseIntent switch
  {
    PurchaseIntent.Renewal => L.T(Bb.Wf()),
    PurchaseIntent.Change => L.T(Bb.WG()),
    PurchaseIntent.Reset => L.T(Bb.Wg()),
    _ => L.T(Bb.WH()),
  };

  internal static string ConfirmationTitle(PlanItem plan) => plan.PurchaseIntent switch
  {
    PurchaseIntent.Renewal => L.T(Bb.Wh()),
    PurchaseIntent.Change => L.T(Bb.tz()),
    PurchaseIntent.Reset => L.T(Bb.WI()),
    _ => L.T(Bb.Wi()),
  };

  internal static string ConfirmationAction(PlanItem plan) => plan.PurchaseIntent switch
  {
    PurchaseIntent.Renewal => L.T(Bb.WJ()),
    PurchaseIntent.Change => L.T(Bb.Wj()),
    PurchaseIntent.Reset => L.T(Bb.WK()),
    _ => L.T(Bb.Wk()),
  };
}
