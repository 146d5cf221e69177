/*
 * Main-window button handlers that forward clicks to the shared view model, or open child windows
 * and the inline authentication card. Most handlers first check window and model state, so a click
 * on a closed, hidden, disabled or busy window does nothing. The account-renewal handler re-checks
 * its conditions after the confirmation dialog, because state can change while the dialog is open.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.UI;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    private async void RefreshStartup_Click(object s, RoutedEventArgs e)
    {
        // With the startup view showing, the startup data is refreshed; otherwise the model runs
        // with a null request.
        if (model.ShowStartup)
        {
            await RefreshStartupAsync();
        }
        else
        {
            await model.RunAsync(null);
        }
    }

    private async void Inbound_Save_Indexed(object s, RoutedEventArgs e)
    {
        // All five conditions must hold, so a click during load, after close or while the model is
        // busy is ignored.
        if (IsLoaded
            && !windowClosed
            && IsVisible
            && IsEnabled
            && !model.IsBusy)
        {
            await model.SaveInboundSettingsAsync();
        }
    }

    private async void ApplyChange_Click(object s, RoutedEventArgs e) =>
        await ApplySettingsAsync();

    private async void StartPurchase_Click(object s, RoutedEventArgs e)
    {
        await SelectNodeAsync();
    }

    private async Task OpenSelectedOrderAsync()
    {
        // The pattern also fails when nothing is selected, so a null selection shows the error and
        // opens no window.
        if (OrdersGrid.SelectedItem is not OrderItem item)
        {
            model.ShowError(L.T(Msg.SelectOrderFirst));
            return;
        }
        await OrderWindow.OpenAsync(this, model, item.Id);
    }

    private async Task OpenSelectedTicketAsync()
    {
        if (TicketsGrid.SelectedItem is not TicketItem item)
        {
            model.ShowError(L.T(Msg.SelectTicketFirst));
            return;
        }
        await TicketWindow.OpenAsync(this, model, item.Id);
    }

    private async void RenewVip_Click(object s, RoutedEventArgs e)
    {
        if (!CanUseAccountPage || !model.State.AllowNewPeriod) return;
        // The identity is captured before the dialog and compared after it, so a renewal is not
        // sent if the account changed meanwhile. The server side can check the same value through
        // ExpectedAccountIdentity.
        string expectedIdentity = model.State.AutomationAccountIdentity;
        if (!Confirm(L.T(Msg.ConfirmNewPeriodTitle), L.T(Msg.ConfirmNewPeriodBody))
            || !CanUseAccountPage
            || model.State.AutomationAccountIdentity != expectedIdentity)
        {
            return;
        }
        await model.RunAsync(new ClientRequest(ClientAction.RenewPeriod)
        {
            ExpectedAccountIdentity = expectedIdentity,
        });
    }

    private async void Inbound_Test_Default(object s, RoutedEventArgs e)
    {
        await ShowTicketAsync();
    }

    private async void MonitorNodes_Click(object s, RoutedEventArgs e)
    {
        if (model.ShowAccountNodeRetry && model.CanInteract)
        {
            await model.RefreshAccountNodesAsync();
        }
    }

    private async void RetryNode_Click(object s, RoutedEventArgs e)
    {
        if (!windowClosed && IsVisible && IsEnabled && model.CanRetrySystemProxy)
        {
            // Disconnect takes priority over the proxy retry while NeedsStopRetry is true.
            await Run(model.NeedsStopRetry ? ClientAction.Disconnect : ClientAction.RetrySystemProxy);
        }
    }

    private async void OpenRewrite_Click(object s, RoutedEventArgs e) =>
        await RewriteWindow.OpenAsync(this, model);

    private async void RoutingRules_Click(object s, RoutedEventArgs e)
    {
        if (CanUseHomeControl())
        {
            await RoutingRulesWindow.OpenAsync(this, model);
        }
    }

    private async void EditGeoSources_Click(object s, RoutedEventArgs e)
    {
        if (CanUseHomeControl())
        {
            await model.EditGeoSourcesAsync(false);
        }
    }

    private async void ShowAuthenticationDefault(object s, RoutedEventArgs e)
    {
        await ShowAuthenticationPageAsync(false);
    }

    private async void ShowRegistrationDefault(object s, RoutedEventArgs e)
    {
        await ShowAuthenticationPageAsync(true);
    }

    // Displays the inline authentication card when authentication is permitted
    // in the current state.
    private async Task ShowAuthenticationPageAsync(bool reset)
    {
        // With reset false, the card also needs RegistrationEnabled; with reset true, only the
        // window, modal, interaction and not-yet-authenticated checks apply.
        if (windowClosed || !initialized || !IsVisible || !IsEnabled || HasBlockingModal || !model.CanInteract || model.State.IsAuthenticated || (!reset && !model.State.RegistrationEnabled))
        {
            return;
        }
        // The password is cleared and any earlier card is closed before the new card is built and
        // hooked to ReturnToLogin.
        CloseAuthenticationPage();
        LoginPassword.Clear();
        model.DismissNotice();
        // The trimmed email from the login form is carried into the card.
        var card = new AuthenticationCard(model, reset, LoginEmail.Text.Trim(), StartAuthenticationRequest);
        authenticationCard = card;
        card.Returned += ReturnToLogin;
        // The login fields are hidden while the card occupies the host.
        LoginFields.Visibility = Visibility.Collapsed;
        AuthenticationCardHost.Content = card;
        AuthenticationCardHost.Visibility = Visibility.Visible;
        // Loading starts only after the card is visible in the host.
        await card.LoadAsync();
    }
}
