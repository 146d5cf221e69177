/*
 * Handlers for part of the main window turn user actions into ClientRequest objects and hand them
 * to model.RunAsync with CancellationToken.None. Account-bound requests carry
 * ExpectedAccountIdentity, captured from model.State.AutomationAccountIdentity. Some handlers
 * check that identity again after a dialog or a failed call, so a stale action is not sent or
 * reported for another account. Several async void methods only wrap Task-returning methods so
 * they can be wired to UI actions. Startup maintenance checks for updates and offers an install
 * only if the window is still idle both before and after the check.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xaml;
using Dordator.Client;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Size = System.Windows.Size;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    private async void RunCheckInAsync()
    {
        // ShowConfirmedReward is passed as the BackendMutationAccepted callback, and the request
        // is tied to the account that was current at click time.
        await model.RunAsync(new ClientRequest(ClientAction.CheckIn)
                             {
                                 ExpectedAccountIdentity = model.State.AutomationAccountIdentity,
                                 BackendMutationAccepted = ShowConfirmedReward
                             }, CancellationToken.None);
    }

    private async void CheckForUpdatesDuringStartupAsync()
        => await CheckForUpdatesAsync();

    private async void CloseFilteredConnectionsAsync()
    {
        // Only the ids of the rows matching the current search are collected; with no search,
        // visibleIds stays null and the unfiltered prompt is used below.
        var visibleIds = model.HasConnectionSearch
                             ? model.FilteredConnections.Select(row => row.Id).ToArray()
                             : null;
        // With no search, visibleIds?.Length is null, which is not equal to 0, so only an empty
        // search result or an empty connection list stops here.
        if (visibleIds?.Length == 0 || model.State.Connections.Count == 0) return;
        var prompt = model.HasConnectionSearch
                         ? L.F(L.Text.L3, visibleIds!.Length)
                         : L.T(L.Text.L5);
        if (!Confirm(prompt, L.T(L.Text.L7))) return;
        await model.RunAsync(new ClientRequest(ClientAction.CloseAllConnections)
                             {
                                 ConnectionIds = visibleIds
                             }, CancellationToken.None);
    }

    private async void CloseConnectionRow_Click(object sender, RoutedEventArgs e)
    {
        // The event is marked handled first, so it stops bubbling to parent elements even when a
        // guard below returns early.
        e.Handled = true;
        if (windowClosed || !IsLoaded || !IsVisible || !IsEnabled || !model.CanInteract) return;
        if (sender is not Button { IsEnabled: true, IsVisible: true } button) return;
        // The row's id must still exist in model.State.Connections, because the clicked row may be
        // stale after a refresh.
        if (button.DataContext is not ConnectionItem connection
            || string.IsNullOrEmpty(connection.Id)
            || !model.State.Connections.Any(row => row.Id == connection.Id)) return;
        await Run(ClientAction.CloseConnection, connection.Id);
    }

    private async void CloseSelectedConnection()
    {
        if (ConnectionsGrid.SelectedItem is ConnectionItem connection)
            await Run(ClientAction.CloseConnection, connection.Id);
        else
            model.ShowError(L.T(L.Text.LL));
    }

    private async void OpenTicket()
        => await ShowTicketAsync();

    private async void ToggleConnection()
        => await ToggleConnectionAsync();

    private async void ConnectionSwitch_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox toggle) return;
        try
        {
            if (!CanUseHomeControl() || !model.CanChangeConnectionSwitch) return;
            // SystemProxySetting selects the system proxy action; any other checkbox wired here
            // sets TUN.
            await model.RunAsync(new ClientRequest(toggle == SystemProxySetting
                                                       ? ClientAction.SetSystemProxyEnabled
                                                       : ClientAction.SetTunEnabled)
                                 {
                                     Flag = toggle.IsChecked == true
                                 }, CancellationToken.None);
        }
        finally
        {
            // Reloading IsChecked from its binding makes the checkbox show the model's value
            // again, even when the guard returned early or the request failed.
            toggle.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
        }
    }

    private async void FlushControllerPortSetting()
    {
        // A null port compares as an empty string, so for example a stored 7890 with the text
        // "7890" skips the flush.
        if (ControllerPortSetting.Text != (model.State.Settings.ControllerPort?.ToString() ?? ""))
            await FlushTextSettingsAsync();
    }

    private async void CancelSelectedOrderAsync()
    {
        if (!CanUseAccountPage) return;

        if (OrdersGrid.SelectedItem is not OrderItem order)
        {
            model.ShowError(L.T(L.Text.L3r));
            return;
        }

        if (!order.CanCancel)
        {
            model.ShowError(L.T(L.Text.L4r));
            return;
        }

        // The identity is captured before the modal dialog opens.
        var accountIdentity = model.State.AutomationAccountIdentity;

        // After Confirm returns, page access and identity are checked again, because the account
        // may have changed while the dialog was open.
        if (Confirm(L.T(L.Text.L4h),
                    L.F(L.Text.L3h, order.Title))
            && CanUseAccountPage
            && model.State.AutomationAccountIdentity == accountIdentity)
            await model.RunAsync(new ClientRequest(ClientAction.CancelOrder)
                                 {
                                     Id = order.Id,
                                     ExpectedAccountIdentity = accountIdentity
                                 }, CancellationToken.None);
    }

    private async void ChangePasswordAsync()
    {
        if (!CanUseAccountPage || !model.CanInteract) return;

        // The request is rejected if either password is empty or the confirmation differs from the
        // new password.
        if (CurrentPasswordInput.Password.Length == 0 ||
            NewPasswordInput.Password.Length == 0 ||
            NewPasswordInput.Password != ConfirmPasswordInput.Password)
        {
            SecurityStatus.Text = L.T(L.Text.LI);
            return;
        }

        var request = new ClientRequest(ClientAction.ChangePassword)
                      {
                          Secret = CurrentPasswordInput.Password,
                          SecondaryText = NewPasswordInput.Password,
                          ExpectedAccountIdentity = model.State.AutomationAccountIdentity
                      };
        // The fields are cleared only after the passwords have been copied into the request, so
        // they are emptied whatever the outcome.
        ClearSecurityFields();
        if (await model.RunAsync(request, CancellationToken.None))
            model.ShowMessage(L.T(L.Text.LJ));
        else if (model.State.AutomationAccountIdentity == request.ExpectedAccountIdentity) SecurityStatus.Text = model.Error ?? L.T(L.Text.LK);
    }

    private async void CreateInviteAsync()
    {
        await model.RunAsync(new ClientRequest(ClientAction.CreateInvite)
                             {
                                 ExpectedAccountIdentity = model.State.AutomationAccountIdentity
                             }, CancellationToken.None);
    }

    private async Task RunStartupMaintenanceAsync()
    {
        if (!AutomationReady ||
            windowClosed ||
            !IsVisible ||
            HasBlockingModal ||
            model.IsBusy)
            return;

        if (!await Run(ClientAction.CheckForUpdates)
            || model.State.Update is not { CanInstall: true } status)
            return;

        // The same guards run again because the awaited update check gives the window time to
        // close, open a modal or become busy.
        if (!AutomationReady ||
            windowClosed ||
            !IsVisible ||
            HasBlockingModal ||
            model.IsBusy)
            return;

        await ShowUpdateOfferAsync(status);
    }
}
