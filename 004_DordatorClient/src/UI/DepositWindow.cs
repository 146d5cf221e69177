/*
 * Runs a deposit for the signed-in, non-guest account: it loads the deposit context, settles any
 * pending order first, creates the deposit and opens the resulting order. Identity and email are
 * captured up front, and Current rechecks them and the window after each await, so a sign-out,
 * account switch or hidden window ends the flow with false.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal static class DepositWindow {
  internal static async Task<bool> SubmitAsync(
    Window owner, MainViewModel model, string amount,
    Func<string, Task>? openOrder = null)
  {
    if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated
      || model.State.IsGuest || model.IsBusy) return false;
    var identity = model.State.AutomationAccountIdentity;
    var email = model.State.Email;
    bool Current() => owner.IsVisible && owner.IsEnabled && model.State.IsAuthenticated
      && !model.State.IsGuest && model.State.AutomationAccountIdentity == identity
      && model.State.Email == email;
    openOrder ??= id => OrderWindow.OpenAsync(owner, model, id);
    // Parsing happens before any request is sent, so an invalid amount throws without starting the
    // flow.
    var cents = InputCents(amount);
    if (!await model.RunAsync(new ClientRequest(ClientAction.LoadDepositContext) {
      Id = identity, ExpectedAccountIdentity = identity
    }) || !Current()) return false;
    if (model.State.PendingOrder is { } pending
      && !await PendingPurchaseOrder.ResolveDepositAsync(
        owner, model, pending, Current, openOrder)) return false;
    if (!Current()) return false;
    var context = model.State.DepositContext;
    if (context is null || context.AccountIdentity != identity) return false;
    await model.RunAsync(new ClientRequest(ClientAction.CreateDeposit) {
      Id = context.Id, Text = Amount(cents), ExpectedAccountIdentity = identity
    });
    if (!Current()) return false;
    // The order is opened even when the mutation did not succeed, using the pending order id as a
    // fallback. Only a Success outcome with a trade number makes the result true.
    var id = model.State.LastDepositMutation?.TradeNo ?? model.State.PendingOrder?.Id;
    var success = model.State.LastDepositMutation is { Outcome: DepositMutationOutcome.Success,
      TradeNo: not null };
    if (!string.IsNullOrEmpty(id))
      await openOrder(id);
    return success && Current();
  }

  /// <summary>
  /// Formats with invariant culture, so 1250 cents gives "12.50".
  /// </summary>
  internal static string Amount(long cents) => ((decimal)cents / 100m)
    .ToString("0.00", CultureInfo.InvariantCulture);

  /// <summary>
  /// Accepts a trimmed amount with no leading zeros, at most nine integer digits, up to two
  /// decimals and at most 11 characters. For example, "12.5" gives 1250, while "0", "012" and
  /// "1.234" throw.
  /// </summary>
  internal static long InputCents(string text) {
    var clean = text.Trim();
    if (clean.Length > 11 || !Regex.IsMatch(clean,
      @"\A(?:0|[1-9][0-9]{0,8})(?:\.[0-9]{1,2})?\z",
      RegexOptions.CultureInvariant)
      || !decimal.TryParse(clean, NumberStyles.AllowDecimalPoint,
        CultureInfo.InvariantCulture, out var amount) || amount <= 0)
      throw new InvalidOperationException(L.T("Enter a yuan amount with up to two decimals."));
    return (long)(amount * 100m);
  }
}
