/*
 * Handles the home-screen guest switch and runtime-mode selector. In guest mode without sign-in,
 * the switch disconnects if a connection can be stopped. After that await it checks again that the
 * home control is usable, the account identity is unchanged and no disconnect is in progress.
 * Otherwise it enters guest mode. Both paths then clear the password, untick remember-login and
 * set SelectedPage to 2.
 */
using System.Runtime.CompilerServices;
using Dordator.Client.UI;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace Dordator.Client;

public partial class MainWindow
{
    private async void GuestSwitch_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl())
        {
            return;
        }
        if (model.State.IsGuest && !model.State.IsAuthenticated)
        {
            string? accountIdentity = model.State.AutomationAccountIdentity;
            if (model.CanStopConnection && !await Run(ClientAction.Disconnect, null))
            {
                return;
            }
            // State can change during the disconnect await, so the step stops if another account
            // is now active or a disconnect is still running.
            if (!CanUseHomeControl() || model.State.AutomationAccountIdentity != accountIdentity || model.State.Phase == ConnectionPhase.Disconnecting)
            {
                return;
            }
        }
        else if (!await Run(ClientAction.EnterGuest, null))
        {
            return;
        }
        LoginPassword.Clear();
        RememberLoginSetting.IsChecked = false;
        model.SelectedPage = 2;
    }

    private async void HomeModeSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !CanUseHomeControl() || !model.CanChangeHomeMode || !HomeModeSelector.IsKeyboardFocusWithin)
        {
            return;
        }
        // Keyboard focus must be inside the selector, so mode values set in code do not apply
        // settings.
        string? a = HomeModeSelector.SelectedValue as string;
        if (a == null || a == model.State.Settings.Mode)
        {
            return;
        }
        // Only the three known runtime modes are accepted; any other value is ignored.
        if (a != DordatorRuntimeModes.LightweightProxy && a != DordatorRuntimeModes.LightweightVpn && a != DordatorRuntimeModes.FullProxy)
        {
            return;
        }
        // The with expression copies the current settings record with only Mode replaced, and the
        // copy is sent as ApplySettings.
        await model.RunAsync(new ClientRequest(ClientAction.ApplySettings)
        {
            Settings = model.State.Settings with { Mode = a }
        }, default(CancellationToken));
    }
}
