/*
 * Event handlers on the main window for the mode and log-level settings, loading the visible
 * account section, login and logout, order and ticket paging, and node cards. Each handler first
 * checks window and model state, then sends its request through model.RunAsync or a helper.
 * Unsaved text settings and open editors are flushed before a section loads or the log level is
 * written, so earlier edits go first. The loginCancellation field marks a login in progress, and
 * accountPageLoadPending records a section load that could not run yet.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    private async void ApplySettings_Checked(object sender, RoutedEventArgs e)
    {
        // Acts only while the user is working the mode dropdown, so selection changes from
        // bindings or code do not trigger a write.
        if (ModeSetting.IsKeyboardFocusWithin || ModeSetting.IsDropDownOpen)
        {
            await ApplySettingsAsync();
        }
    }

    private async void LogLevelSetting_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips when the window is not ready or is busy, when the change did not come from the
        // user, or when the chosen level already equals the stored one.
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || model.IsBusy
            || !LogLevelSetting.IsKeyboardFocusWithin && !LogLevelSetting.IsDropDownOpen
            || LogLevelSetting.SelectedValue is not string logLevel || logLevel == model.State.Settings.LogLevel)
        {
            return;
        }

        // Captured before the awaited flush; if the account changes meanwhile, the write is
        // dropped so it cannot reach a different account.
        var accountIdentity = model.State.AutomationAccountIdentity;
        try
        {
            if (!await FlushTextSettingsAsync() || windowClosed
                || accountIdentity != model.State.AutomationAccountIdentity)
            {
                return;
            }

            await RunTextSettingsWriteAsync(model.State.Settings with { LogLevel = logLevel });
        }
        finally
        {
            if (!windowClosed)
            {
                // Runs on every path, including early returns and exceptions, so the dropdown
                // falls back to the bound value when the write did not happen.
                LogLevelSetting.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
            }
        }
    }

    private async Task LoadVisibleAccountSectionAsync(bool enqueue = true)
    {
        if (enqueue)
        {
            // Set before the guard, so a call that returns early still leaves the load pending;
            // the flag is cleared only once the load goes ahead.
            accountPageLoadPending = true;
        }

        if (!initialized || windowClosed || !model.ShowWorkspace || model.IsBusy
            || HasBlockingModal || quickStart.IsPending)
        {
            return;
        }

        accountPageLoadPending = false;
        await FlushTextSettingsAsync();

        if (DnsSettingsHost.Content is DnsSettingsEditor dnsEditor)
        {
            await dnsEditor.FlushAsync();
        }

        // Picks a section id from the page index: page 3 always, pages 4 and 5 only when
        // authenticated, and on page 5 only for AccountSections tabs 1 and 4. Any other case gives
        // null and sends no request.
        var pageSection = model.SelectedPage switch
        {
            3 => baa.dli.aSR(),
            4 when model.State.IsAuthenticated => baa.dli.aSr(),
            5 when model.State.IsAuthenticated => AccountSections.SelectedIndex switch
            {
                1 => baa.dli.aQR(),
                4 => baa.dli.Hc(),
                _ => null
            },
            _ => null
        };

        if (pageSection is not null)
        {
            // The expected account identity ties the request to the account shown now.
            await model.RunAsync(new(ClientAction.LoadAccountSection)
            {
                Id = pageSection,
                ExpectedAccountIdentity = model.State.AutomationAccountIdentity
            });
        }

        // Page 7 gets its routing editor; on every other page the inline settings and any open
        // editors are flushed instead.
        if (model.SelectedPage == 7)
        {
            await EnsureRoutingEditorAsync();
        }
        else
        {
            await FlushInlineSettingsAsync();

            if (routingRulesEditor is not null)
            {
                await routingRulesEditor.FlushAsync();
            }

            if (configurationTransformsEditor is not null)
            {
                await configurationTransformsEditor.FlushAsync();
            }

            if (rewriteSettingsEditor is not null)
            {
                await rewriteSettingsEditor.FlushAsync();
            }
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
        => await LoginAsync();

    private async Task LoginAsync()
    {
        // A non-null loginCancellation or authenticationCard blocks a second login from starting.
        if (windowClosed || !initialized || !IsVisible
            || !IsEnabled || HasBlockingModal || !model.CanInteract
            || loginCancellation is not null || authenticationCard is not null)
        {
            return;
        }

        var trimmedEmail = LoginEmail.Text.Trim();
        var validationMessage = AuthenticationWindow.EmailValidationMessage(trimmedEmail);

        if (validationMessage is not null)
        {
            model.ShowError(validationMessage);
            return;
        }

        if (LoginPassword.Password.Length == 0)
        {
            model.ShowError(L.T(baa.dli.aSS()));
            return;
        }

        // Disposed when the method ends. The finally block clears the field only if it still holds
        // this source.
        using var cancellationSource = new CancellationTokenSource();
        loginCancellation = cancellationSource;
        var request = new ClientRequest(ClientAction.Login)
        {
            Text = trimmedEmail,
            Secret = LoginPassword.Password,
            Flag = RememberLoginSetting.IsChecked == true
        };
        // Called here with the login marked as running, and again in finally after the mark is
        // cleared.
        UpdateLoginFields();

        try
        {
            var succeeded = await model.RunAsync(request, cancellationSource.Token);
            if (windowClosed)
            {
                return;
            }

            if (model.State.IsAuthenticated)
            {
                LoginPassword.Clear();
            }

            // Cancellation is checked first; the message depends on whether authentication
            // finished anyway.
            if (cancellationSource.IsCancellationRequested)
            {
                model.ShowMessage(model.State.IsAuthenticated
                    ? L.T(baa.dli.aST())
                    : L.T(baa.dli.aSs()));
            }
            else if (succeeded)
            {
                RememberLoginSetting.IsChecked = false;
                model.SelectedPage = 0;
            }
        }
        finally
        {
            if (ReferenceEquals(loginCancellation, cancellationSource))
                loginCancellation = null;
            UpdateLoginFields();
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (await Run(ClientAction.Logout))
        {
            RememberLoginSetting.IsChecked = false;
        }
    }

    private async void PageButton_Click(object sender, RoutedEventArgs e)
    {
        // Stops at int.MaxValue instead of overflowing: page 3 loads 4, while int.MaxValue loads
        // int.MaxValue again.
        await LoadOrdersAsync(model.State.OrdersPage < int.MaxValue
            ? model.State.OrdersPage + 1
            : int.MaxValue);
    }

    private async void TicketNextButton_Click(object sender, RoutedEventArgs e)
    {
        // Moves forward only while the current ticket page is below TicketLastPage.
        if (CanUseAccountPage && model.State.TicketsPage < TicketLastPage)
        {
            await LoadTicketsAsync(model.State.TicketsPage + 1);
        }
    }

    /// <summary>
    /// The bool passed with the sender selects enabled (true) or disabled (false) editing.
    /// </summary>
    private async void NodeCardEditEnabled_Click(object sender, RoutedEventArgs e)
        => await EditNodeCardAsync(sender, true);

    private async void NodeCardEditDisabled_Click(object sender, RoutedEventArgs e)
        => await EditNodeCardAsync(sender, false);

    private async void EnableNode_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentNodeCard(sender, out var item))
        {
            await UseNodeCardAsync(item);
        }
    }
}
