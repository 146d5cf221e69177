/*
 * Shows a modal form for moving available commission balance to another account or for requesting
 * a withdrawal, and validates the form against the live account snapshot held by the model.
 * OpenAsync loads commission state, then checks that the same signed-in account is still current
 * before it builds the dialog. CreateDialog wires the field validators, the refresh and submit
 * handlers and a model change listener around three shared flags: closed, invalidated and locked.
 * Once the account changes, the form is disabled for good and must be reopened. Submission and
 * refresh both finish by calling Refresh or ApplyCompleted, which derive labels, status and submit
 * availability from the latest snapshot.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;
using System.Text.RegularExpressions;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

/// <summary>Balance transfer and withdrawal form with disabled-reason composer enforcement.</summary>
internal static class CommissionWindow {
    public static async Task OpenAsync(Window owner, MainViewModel model, bool withdrawal) {
        // Returns silently, with no message, when the owner cannot host a modal, the session is a
        // guest or signed out, or another model action is running.
        if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated || model.State.IsGuest || model.IsBusy) return;
        string account = model.State.Email; string identity = model.State.AutomationAccountIdentity;
        await model.RunAsync(new(ClientAction.LoadCommissionState) { ExpectedAccountIdentity = identity });
        // The load is awaited, so the email and identity captured before it are compared again in
        // case a sign-out or account switch happened meanwhile.
        if (!owner.IsVisible || !owner.IsEnabled || !model.State.IsAuthenticated || model.State.IsGuest || model.State.Email != account || model.State.AutomationAccountIdentity != identity) return;
        CreateDialog(owner, model, withdrawal).ShowDialog();
    }
    /// <summary>Creates a commission dialog with isolated confirmation and dialog-completion refresh hooks.</summary>
    internal static FormDialog CreateDialog(Window owner, MainViewModel model, bool withdrawal, Func<Window, string, string, bool>? confirm = null) {
        // The account and identity are captured once; every later check compares against these
        // values, so a different login never reuses this dialog.
        string account = model.State.Email; string identity = model.State.AutomationAccountIdentity; bool invalidated = false, closed = false;
        CommissionMutationKind kind = withdrawal ? CommissionMutationKind.Withdrawal : CommissionMutationKind.Transfer; bool locked = false;
        // invalidated is set by the change listener and is never cleared, so after a single
        // account change this stays false until the window closes.
        bool IsAuthenticationCurrent() => !closed && !invalidated && model.State.IsAuthenticated && !model.State.IsGuest && model.State.Email == account && model.State.AutomationAccountIdentity == identity;
        bool ShouldRespond() => owner.IsVisible && owner.IsEnabled && IsAuthenticationCurrent();
        var form = new FormDialog(owner, withdrawal ? "提现" : "账户余额转余额包", withdrawal ? "填写提交前确认的真实转账方式和收款地址" : "转金额仅允许余额包转账，不转余额或奖励", withdrawal ? "提交提现" : "确认转账").AddValue("可用", "", "");
        var rulesText = new AccountDisplayText { Margin = new Thickness(0, 4, 0, 8) };
        var help = new AccountDisplayText { Text = "可提现时才会启用；金额始终以账户实时数值为准", Margin = new Thickness(0, 8, 0, 0) }.WithText(TextBox.TextProperty, "可提现时才会启用；金额始终以账户实时数值为准"); help.SetResourceReference(Control.ForegroundProperty, Theme.WarningBrush);
        rulesText.SetResourceReference(Control.ForegroundProperty, Theme.WarningBrush);
        if (withdrawal) form.AddContent(rulesText).AddChoice("提现方式", "当前未开放", Methods(model.State.Withdrawal)).AddText("收款地址", "必须是当前提交前的真实收款地址", "", false, false, 130).AddContent(help);
        else form.AddText("转入邮箱", "余额包账号", "", false, false, 130);
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) }; form.AddContent(actions);
        form.AddFooterButton(actions, "刷新规则和余额", async dialog => {
            if (!ShouldRespond()) return;
            bool refreshed = await model.RunAsync(new(ClientAction.LoadCommissionState) { ExpectedAccountIdentity = identity });
            if (!ShouldRespond() || !dialog.IsVisible) return;
            Refresh(true);
            // A result of this kind that is still unknown, or any result while a submission is
            // locked, is shown through ApplyCompleted instead of the plain refresh message.
            if (model.State.LastCommissionMutation is { } pending && (locked || pending.Kind == kind && pending.Outcome == CommissionMutationOutcome.Unknown)) { ApplyCompleted(pending); return; }
            if (!refreshed) dialog.SetError(model.Error ?? L.T("刷新账户状态失败，请稍后再试")); else dialog.SetStatus(L.T("已刷新账户状态"));
        }, "读取最新邮箱、余额、提现方式和期权购买提成规则");
        // Navigation is set before Close so the main window already shows the target page when the
        // dialog disappears; tickets are then reloaded for the captured identity.
        if (withdrawal) form.AddFooterButton(actions, "添加 / 更换钱包", async dialog => { if (!ShouldRespond()) return; model.SelectedAccountSection = 4; model.SelectedPage = 5; dialog.Close(); await model.RunAsync(new(ClientAction.LoadTickets) { ExpectedAccountIdentity = identity }); }, "离开此窗口，在“钱包管理”里登记或更换提现收款方式");
        form.OnSubmit = async dialog => {
            // The locked flag and the IsBusy check stop a second submission while one is running
            // or after one was accepted.
            if (!ShouldRespond() || !dialog.IsVisible || locked || model.IsBusy) return false;
            string amount = dialog.Value("转入邮箱").Trim(), method = dialog.Value("提现方式"), address = dialog.Value("收款地址").Trim();
            // Transfer input is checked only here, on submit; Refresh enables the transfer button
            // without parsing the amount.
            string? error = withdrawal ? WithdrawalError(model.State, method, address) : TransferError(amount, model.State.AvailableCommissionCents);
            if (error is not null) { dialog.SetError(error); return false; }
            string confirmMessage = withdrawal ? L.F("确认提交提现？余额会先被锁定；如因连接丢失不能判定最终结果，会显示“待确认”并保留清晰凭证。\n\n方式：{0}\n收款地址：{1}", method, address) : L.F("确认把 {0} 元转入余额包账号？余额不会被转走；如因连接丢失不能判定最终结果，会显示“待确认”并保留清晰凭证。", amount, Money(model.State.AvailableCommissionCents, model.State.Withdrawal?.Currency));
            string confirmTitle = withdrawal ? L.T("确认申请提现") : L.T("确认转余额包");
            // An injected confirm callback returns true to proceed; otherwise the default dialog
            // preselects Cancel, so only an explicit OK continues.
            if (confirm is not null ? !confirm(dialog, confirmMessage, confirmTitle) : AppDialog.Show(dialog, confirmMessage, confirmTitle, MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return false;
            // The confirmation is modal, so the account may have changed while it was open and has
            // to be checked again before the request is sent.
            if (!ShouldRespond() || !dialog.IsVisible) return false;
            // Set before the await so that change events and clicks that arrive during the request
            // see the form as locked.
            locked = true;
            await model.RunAsync(new(withdrawal ? ClientAction.RequestWithdrawal : ClientAction.TransferCommission) {
                Text = withdrawal ? method : amount, SecondaryText = withdrawal ? address : null, ExpectedAccountIdentity = identity });
            if (!ShouldRespond() || !dialog.IsVisible) return false;
            // Only a result of this dialog's kind is used; with no matching result the lock is
            // released so the user can retry after a refresh.
            if (model.State.LastCommissionMutation is { } mutation && mutation.Kind == kind)
            {
                // An accepted result clears the address or recipient field and closes the dialog;
                // returning true reports success to the form.
                if (mutation.Outcome == CommissionMutationOutcome.Accepted) { dialog.SetValue(withdrawal ? "收款地址" : "转入邮箱", ""); dialog.Close(); return true; }
                ApplyCompleted(mutation);
            }
            else { locked = false; dialog.SetError(model.Error ?? L.T("无法确认服务器已接受申请，请刷新账户状态后再试")); }
            Refresh(true);
            return false;
        };
        void Refresh(bool updateMethods = false) {
            form.SetValue("可用", IsAuthenticationCurrent() ? "可用 " + Money(model.State.AvailableCommissionCents, model.State.Withdrawal?.Currency) : "");
            if (withdrawal) { rulesText.Text = IsAuthenticationCurrent() ? RulesLabel(model.State) : ""; if (updateMethods) form.SetChoices("提现方式", IsAuthenticationCurrent() ? Methods(model.State.Withdrawal) : Array.Empty<KeyValuePair<string, string>>()); }
            // Submit needs a known, non-negative balance; for withdrawals WithdrawalError must
            // also pass on the current choice and address, so the button follows typing through
            // ObserveText.
            form.SetSubmitEnabled(IsAuthenticationCurrent() && !locked && !model.IsBusy && model.State.AvailableCommissionCents is >= 0 && (withdrawal ? WithdrawalError(model.State, form.Value("提现方式"), form.Value("收款地址")) is null : true));
        }
        void ApplyCompleted(CommissionMutationResult result) {
            // Only an accepted outcome keeps the form locked; a rejected or unknown outcome
            // unlocks it, so the user may resubmit after reading the message.
            locked = result.Outcome == CommissionMutationOutcome.Accepted;
            form.SetCloseLabel("关闭");
            if (result.Outcome == CommissionMutationOutcome.Accepted) {
                form.SetValue(withdrawal ? "收款地址" : "转入邮箱", "");
                form.SetSubmitLabel("关闭窗口");
                form.SetStatus(result.Message + (result.NeedsRefresh ? L.T("（需刷新账户状态）") : withdrawal ? L.T("，已锁定的余额已明确受理") : L.T("，后续仍以服务器当前状态为准")));
            } else {
                // Never relabel a rejected or unknown result as a successful submission.
                form.SetSubmitLabel(withdrawal ? "提交提现" : "确认转账");
                form.SetError(result.Message);
            }
        }
        PropertyChangedEventHandler? changed = null;
        // The handler reacts to any model property change; it is stored in changed so that the
        // Closed handler can detach the same delegate.
        model.PropertyChanged += changed = (_, _) => {
            if (closed) return;
            if (!IsAuthenticationCurrent()) {
                // Setting locked together with invalidated blocks Refresh and OnSubmit from
                // enabling anything again for this account.
                invalidated = true; locked = true;
                foreach (var label in new[] { "可用", "转入邮箱", "收款地址", "收款人 UID", "金额" }) form.SetValue(label, "");
                rulesText.Text = ""; help.Text = "";
                form.SetChoices("提现方式", Array.Empty<KeyValuePair<string, string>>()); form.SetSubmitEnabled(false); form.SetButton("读取最新邮箱、余额、提现方式和期权购买提成规则", "刷新规则和余额", false); form.SetFieldEnabled("转入邮箱", false); form.SetFieldEnabled("收款地址", false); form.SetFieldEnabled("提现方式", false); form.SetButton("离开此窗口，在“钱包管理”里登记或更换提现收款方式", "添加 / 更换钱包", false); form.SetError(L.T("登录状态已变化，请关闭本窗口后重新打开"));
                return;
            }
            Refresh();
        };
        // closed guards against events already queued; unsubscribing stops the model from keeping
        // a closed form alive.
        form.Closed += (_, _) => { closed = true; model.PropertyChanged -= changed; };
        form.ObserveText(withdrawal ? "收款地址" : "转入邮箱", _ => Refresh());
        Refresh(true);
        // An unresolved result of the same kind from an earlier session is shown right away;
        // otherwise any pending model error is shown.
        if (model.State.LastCommissionMutation is { } initialResult && initialResult.Outcome == CommissionMutationOutcome.Unknown && initialResult.Kind == kind) ApplyCompleted(initialResult);
        else if (model.Error is { } initialError) form.SetError(initialError);
        return form;
    }
    /// <summary>
    /// Only methods whose name contains "UID", ignoring case, are offered; each is used as both key
    /// and display text, and null rules give an empty list.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Methods(WithdrawalOptions? rules) => rules?.Methods.Where(x => x.Contains("UID", StringComparison.OrdinalIgnoreCase)).Select(x => new KeyValuePair<string, string>(x, x)) ?? Array.Empty<KeyValuePair<string, string>>();
    /// <summary>
    /// Null or negative cents show the waiting placeholder; otherwise 12345 cents become "123.45"
    /// and 1200 become "12", because "0.##" drops trailing zeros, followed by the currency if one
    /// is given.
    /// </summary>
    private static string Money(long? cents, string? currency) => cents is null or < 0 ? L.T("无（等待授权元数据）") : ((decimal)cents.Value / 100).ToString("0.##", CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(currency) ? "" : " " + currency);
    private static string RulesLabel(ClientSnapshot state) => state.Withdrawal is not { } rules ? L.T("暂未获取提现规则，打开窗口时会自动读取（无须单独刷新）") : rules.Enabled && Methods(rules).Any() ? L.T("提现规则 · 当前开放 ") + Money(rules.MinimumAmountCents, rules.Currency) + L.T(" 起") : L.T("当前未开放提现");
    /// <summary>
    /// The regex allows digits with at most two decimals, so "12.345" and "-1" fail; "0" passes the
    /// regex but fails the positive check; "12.5" is 1250 cents and is rejected only if it exceeds
    /// the available cents.
    /// </summary>
    internal static string? TransferError(string input, long? available) => available is null or < 0 ? L.T("可用余额未同步") : !Regex.IsMatch(input, "^[0-9]+(?:\\.[0-9]{1,2})?$", RegexOptions.CultureInvariant) || !decimal.TryParse(input, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var yuan) || yuan <= 0 ? L.T("请输入正确转账金额（最多两位小数）") : yuan * 100 > available.Value ? L.T("超过可用余额") : null;
    /// <summary>
    /// Checks run in a fixed order: rules loaded, withdrawal enabled with a UID method, valid
    /// amounts, enough balance for the minimum, a listed method, then a non-blank address; the
    /// first failure gives the message.
    /// </summary>
    internal static string? WithdrawalError(ClientSnapshot state, string method, string address) {
        var rules = state.Withdrawal; if (rules is null) return L.T("暂未获取提现规则，请稍后");
        if (!rules.Enabled || !Methods(rules).Any()) return L.T("当前未开放提现");
        if (rules.MinimumAmountCents < 0 || state.AvailableCommissionCents is not >= 0) return L.T("请刷新账户状态后再提交");
        if (state.AvailableCommissionCents < rules.MinimumAmountCents) return L.T("没有足够提现余额");
        if (!Methods(rules).Any(x => x.Key == method)) return L.T("请选择一个真实开放的提现方式");
        return string.IsNullOrWhiteSpace(address) ? L.T("请输入真实收款地址") : null;
    }
}
