/*
 * Saves settings that are still pending, from three entry points. One is a general attempt that
 * respects cancellation. Another is a timer tick that waits while the model is busy. The third
 * runs before a user action, first cancels connection preparation, and can offer to reload after a
 * failure. Failures show a localized error through model.ShowError.
 */
using Dordator.Client.UI;
using Dordator.Client.Localization;
using System.Runtime.CompilerServices;

namespace Dordator.Client;

public partial class MainWindow
{
    private async Task<bool> TrySavePendingSettingsAsync(CancellationToken cancellationToken)
    {
        if (!initialized || windowClosed)
        {
            return false;
        }
        bool flag = await FlushPendingSettingsAsync(cancellationToken);
        if (!flag && !cancellationToken.IsCancellationRequested)
        {
            model.ShowError(L.T("当前账号配置保存失败，请稍后重试。"));
        }
        // A successful flush still returns false if the window closed or cancellation was
        // requested in the meantime.
        return flag && !windowClosed && !cancellationToken.IsCancellationRequested;
    }

    private async Task SaveSettingsOnTimerAsync()
    {
        // The timer is stopped before the awaits so it does not tick again during this save. It is
        // restarted only on the busy path.
        settingsSaveTimer.Stop();
        if (windowClosed || !IsVisible || !IsEnabled)
        {
            return;
        }
        if (model.IsBusy)
        {
            // While the model is busy, the save is retried 650 ms later instead of being dropped.
            settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(650.0);
            settingsSaveTimer.Start();
            return;
        }
        // Text settings are not flushed while the port field has focus, so a half-typed port is
        // not saved. Inline settings are still flushed.
        if (textSavePending && !PortSetting.IsKeyboardFocusWithin)
        {
            await FlushTextSettingsAsync();
        }
        await FlushInlineSettingsAsync();
    }

    private async Task<bool> SavePendingSettingsBeforeActionAsync(bool allowDiscard)
    {
        model.CancelConnectionPreparation();
        if (windowClosed)
        {
            return true;
        }
        bool flag = await FlushPendingSettingsAsync(default(CancellationToken));
        if (!flag)
        {
            model.ShowError(L.T("已撤销当前账号保存失败的本地配置，请稍后重试。"));
            // The confirmation is offered only when the caller allows discarding and the UI is
            // idle with no modal open. The user's answer then becomes the return value instead of
            // false.
            if (allowDiscard && !model.IsBusy && !savingInlineSettings && IsVisible && IsEnabled && !HasBlockingModal)
            {
                return Confirm(L.T("当前账号配置保存失败，已取消本次操作。是否重新加载账号配置并继续？"), L.T("账号配置保存失败"));
            }
        }
        return flag;
    }
}
