using System.Windows;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal static class GiftCardWindow
{
    /// <summary>Redeems via a request that still carries the account it was written for, so sign-out or account exchange
    /// while the dialog is open cannot change either the submitted account or the displayed context.</summary>
    internal static bool Open(Window owner, MainViewModel model)
    {
        // Refuses to open over a hidden or disabled owner, a guest or signed-out account, or while
        // another request runs, so the caller gets false and nothing is shown.
        if (!owner.IsVisible || !owner.IsEnabled ||
            !model.State.IsAuthenticated || model.State.IsGuest || model.IsBusy) return false;

        // Snapshot of the account the dialog is written for; every later check compares against
        // these two captured values.
        var identity = model.State.AutomationAccountIdentity;
        var email = model.State.Email;
        var form = new FormDialog(owner, "礼品卡兑换", "积分礼品卡兑换码", "示例积分礼品卡兑换").AddText(
            "兑换码",
            "请输入兑换码",
            string.Empty,
            false,
            false,
            130);
        var accepted = false;
        bool Current() => model.State.IsAuthenticated &&
                          !model.State.IsGuest &&
                          model.State.AutomationAccountIdentity == identity &&
                          model.State.Email == email;
        // Runs on every model property change, not just account ones; it only acts once Current()
        // turns false, then blanks the code and disables submit instead of closing.
        void CloseIfAccountChanged(object? _, System.ComponentModel.PropertyChangedEventArgs __)
        {
            if (Current()) return;
            form.SetValue("兑换码", string.Empty);
            form.SetSubmitEnabled(false);
            form.SetError(L.T("账号在兑换期间发生变化，已自动关闭"));
        }

        model.PropertyChanged += CloseIfAccountChanged;
        // Clear whether the dialog was submitted or closed by explicit user choice; the text is a credential.
        form.OnSubmit = async dialog =>
        {
            // An account change before submission refuses the request rather than redeeming on a
            // different account.
            if (!Current()) return false;
            var secret = dialog.Value("兑换码").Trim();
            if (secret.Length == 0)
            {
                dialog.SetError(L.T("积分礼品卡兑换码"));
                return false;
            }

            var success = await model.RunAsync(new ClientRequest(ClientAction.RedeemGiftCard)
            {
                Secret = secret,
                ExpectedAccountIdentity = identity
            });
            // Re-checked after the await because the account can change or the dialog can close
            // while the request runs; the outcome is then discarded as not accepted.
            if (!Current() || !dialog.IsVisible) return false;
            if (!success)
            {
                dialog.SetError(model.Error ?? L.T("兑换失败"));
                return false;
            }

            accepted = true;
            dialog.SetValue("兑换码", string.Empty);
            return true;
        };
        try
        {
            form.ShowDialog();
        }
        finally
        {
            model.PropertyChanged -= CloseIfAccountChanged;
            form.SetValue("兑换码", string.Empty);
        }
        // Success also requires the account to be unchanged at close, so a redemption followed by
        // sign-out reports false.
        return accepted && Current();
    }
}
