using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Client;

// The text settings' save, the update offer, the tickets and plans pages and the authentication cards.
public partial class MainWindow
{
    private const string PortInvalid = "Enter a port from 1 to 65535, or leave the field empty.";

    /// <summary>
    /// Saves the port and controller port fields when they differ from the settings. An empty port
    /// field means the automatic mixed port, an empty controller port field no controller port.
    /// Returns true when nothing was pending or the write succeeded.
    /// </summary>
    private async Task<bool> FlushTextSettingsAsync()
    {
        if (!initialized || windowClosed) return true;
        textSavePending = false;
        if (!TextSettingsHaveChanges) return true;
        var settings = model.State.Settings;
        var port = PortSetting.Text.Trim();
        var controllerPort = ControllerPortSetting.Text.Trim();
        int mixed = settings.MixedPort, controller = 0;
        if (port.Length > 0 && !TryReadPort(port, out mixed)
            || controllerPort.Length > 0 && !TryReadPort(controllerPort, out controller))
        {
            model.ShowError(L.T(PortInvalid));
            return false;
        }
        return await RunTextSettingsWriteAsync(settings with
        {
            MixedPort = port.Length > 0 || settings.UsesAutomaticMixedPort ? mixed : ClientSettings.DefaultMixedPort,
            AutomaticMixedPort = port.Length == 0,
            ControllerPort = controllerPort.Length > 0 ? controller : null
        });
    }

    private const string UpdateAvailableTitleKey = "An update is available";
    private const string UpdateActionKey = "Update now";
    private const string DeferActionKey = "Later";
    private const string CurrentBuildKey = "Installed build: {0}";
    private const string UpdateOfferTemplateKey = "UpdateOfferTemplate";

    /// <summary>
    /// The offer's submit: downloads the update while the offer stays open (closing the offer
    /// cancels the download) and leaves the install as the offer's follow-up, so it starts once the
    /// dialog has closed.
    /// </summary>
    private async Task<bool> StartCancellableAutomaticUpdateAsync(WindowsUpdateStatus update, FormDialog form,
        CancellationToken cancellation)
    {
        form.SetStatus(L.T(L.Key.UpdateDownloading));
        if (!model.State.UpdateDownloaded
            && !await model.RunAsync(new ClientRequest(ClientAction.DownloadUpdate), cancellation))
        {
            if (!cancellation.IsCancellationRequested)
                form.SetError(model.Error ?? L.T(L.Key.UpdateInstallFailed));
            return false;
        }
        form.AfterClosed = () => model.RunAsync(new ClientRequest(ClientAction.InstallUpdate));
        return true;
    }

    private static bool TryReadPort(string text, out int port) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is > 0 and <= 65535;

    private async Task LoadTicketsAsync(int page)
    {
        if (!CanUseAccountPage || model.IsBusy) return;
        await model.RunAsync(new ClientRequest(ClientAction.LoadTickets)
        {
            Page = Math.Max(1, page),
            PageSize = TicketsPageSize.SelectedItem is int size ? size : model.State.TicketsPageSize,
            ExpectedAccountIdentity = model.State.AutomationAccountIdentity
        });
    }

    private async void TicketsPageSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (TicketsPageSize.SelectedItem is int size && size != model.State.TicketsPageSize)
            await LoadTicketsAsync(1);
    }

    private void AccountShowPlans_Click(object sender, RoutedEventArgs e) => model.SelectedPage = 3;

    /// <summary>
    /// Shows a plan's purchase details in place of the plan catalog. Going back, a finished order,
    /// or a change of page or account (PurchasePageModelChanged) closes them again.
    /// </summary>
    private void ShowPurchaseDetails(PlanItem plan)
    {
        if (!CanUsePurchasePage()) return;
        RetirePurchaseDetails();
        purchaseDetails = new PurchaseDetailsView(this, model, plan, ClosePurchaseDetails, async order =>
        {
            ClosePurchaseDetails();
            await OrderWindow.OpenAsync(this, model, order, CanUsePurchasePage);
        }, CanUsePurchasePage);
        PurchaseDetailsHost.Content = purchaseDetails;
        PurchaseDetailsHost.Visibility = Visibility.Visible;
        PlanCatalogContent.Visibility = Visibility.Collapsed;
    }

    private AuthenticationCard? authenticationCard;

    /// <summary>Closes the registration or password-reset card, if one is shown, and brings back the login fields.</summary>
    private void CloseAuthenticationPage()
    {
        var card = authenticationCard;
        authenticationCard = null;
        card?.Dispose();
        AuthenticationCardHost.Content = null;
        AuthenticationCardHost.Visibility = Visibility.Collapsed;
        LoginFields.Visibility = Visibility.Visible;
    }

    /// <summary>Runs a request of the shown authentication card through the model, while that card is still shown.</summary>
    private async Task<bool> StartAuthenticationRequest(ClientRequest request)
    {
        var card = authenticationCard;
        if (card is null || windowClosed || !IsVisible || !IsEnabled) return false;
        return await model.RunAsync(request) && ReferenceEquals(card, authenticationCard) && !windowClosed;
    }

    /// <summary>Brings the window forward as the automation panel command does.</summary>
    private Task ShowViaAutoAsync()
    {
        if (windowClosed) return Task.CompletedTask;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        return Task.CompletedTask;
    }
}
