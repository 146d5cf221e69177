/*
 * Async event handlers and timer ticks for the main window. Each one first checks window state
 * (initialized, not closed, visible, no blocking modal, the right page or section) and then passes
 * a ClientRequest to the shared model or opens a dialog. Most are async void, so they hand control
 * back to the dispatcher at their first await. The update offer is a Task instead, and it awaits
 * follow-up work only after its dialog has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    private async Task OfferWindowsUpdateAsync(WindowsUpdateStatus update)
    {
        // The token goes into OnSubmit, so an update started from the form is cancelled when the
        // dialog's Closed event fires.
        using var closed = new CancellationTokenSource();
        var offerToken = closed.Token;

        var dialog = new FormDialog(this, UpdateAvailableTitleKey, S.None, UpdateActionKey)
        {
            OnSubmit = async form => await StartCancellableAutomaticUpdateAsync(update, form, offerToken).ConfigureAwait(false)
        };
        dialog.SetCloseLabel(DeferActionKey);
        var build = ClientEnvironmentPresentation.Versions(ClientEnvironmentViewSources.VersionAssembly()).Build;
        dialog.AddContent(new ContentControl
        {
            Content = new
            {
                Version = update.FullVersion,
                LocalBuild = Version.TryParse(build, out _) ? L.F(CurrentBuildKey, build) : null,
                Notes = update.Notes
            },
            ContentTemplate = (DataTemplate)FindResource(UpdateOfferTemplateKey),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
        });
        void canceled(object? sender, EventArgs e) => closed.Cancel();
        dialog.Closed += canceled;
        dialog.ShowDialog();
        // ShowDialog blocks until the dialog closes. The follow-up runs only if the dialog set
        // AfterClosed and this window is still open and visible, and ConfigureAwait(true) keeps it
        // on the UI thread.
        if (dialog.AfterClosed is not null && !windowClosed && IsVisible)
        {
            await dialog.AfterClosed().ConfigureAwait(true);
        }
    }

    private async void SupportTeamClickAsync(object sender, RoutedEventArgs e)
    {
        await Run(ClientAction.OpenSupport, null);
    }

    private async void LocalStatusTickAsync(object? sender, EventArgs e)
    {
        // The tick does nothing unless page 1 is showing with no modal open, so latency tests
        // never run in the background.
        if (!initialized || windowClosed || !IsVisible || HasBlockingModal ||
            model.SelectedPage != 1)
        {
            return;
        }
        await model.RunAsync(new ClientRequest(ClientAction.TestLatency));
    }

    private async void TicketRefreshTickAsync(object? sender, EventArgs e)
    {
        // Refreshes only while account section 4 is selected, and reloads the current TicketsPage
        // so the user's page position is kept.
        if (!initialized || !CanUseAccountPage ||
            AccountSections.SelectedIndex != 4)
        {
            return;
        }
        await LoadTicketsAsync(model.State.TicketsPage);
    }

    private async void TicketDoubleClickAsync(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks outside a row, such as on headers or empty space, are ignored.
        if (IsRowClick(e.OriginalSource))
        {
            await ShowTicketAsync();
        }
    }

    private async Task ToggleConnectionAsync()
    {
        // Besides WPF's IsEnabled, this also checks the enabled state of the native window handle.
        if (initialized && !windowClosed && IsVisible && IsEnabled && model.CanConnect &&
            quickStart.Overlay is null && IsWindowEnabled(new WindowInteropHelper(this).Handle))
        {
            // Sends Disconnect when the connection can be stopped, and Connect otherwise.
            await model.RunAsync(new ClientRequest(model.CanStopConnection ? ClientAction.Disconnect : ClientAction.Connect));
        }
    }

    private async void OpenCommissionClickAsync()
    {
        await CommissionWindow.OpenAsync(this, model, false);
    }

    private async Task RefreshNetworkPageAsync()
    {
        if (!initialized || windowClosed || !IsVisible || HasBlockingModal ||
            model.SelectedPage != 1)
        {
            return;
        }
        // A latency test takes priority. The unloaded node inventory is loaded only when no test
        // can run, and nothing runs if NodeInventoryRequest returns null.
        if (model.CanTestLatency)
        {
            await model.RunAsync(new ClientRequest(ClientAction.AutomaticTestLatency));
        }
        else if (model.State.HasUnloadedNodeInventory && model.CanLoadNodeInventory)
        {
            var request = model.NodeInventoryRequest(false);
            if (request is not null)
            {
                await model.RunNodeInventoryAsync(request, CancellationToken.None);
            }
        }
    }

    private async void CheckTunDriverAsync()
    {
        // Pending text settings are flushed first; the handler stops if the flush fails or the
        // window closes while it runs.
        if (!CanUseHomeControl() || !await FlushTextSettingsAsync() || windowClosed)
        {
            return;
        }
        var state = model.State;
        // The snapshot is taken before the dialog opens and is sent as ExpectedAutomationContext
        // along with the new settings.
        var beforeTunRestart = AutomationContext.CaptureLocalSettings(state);
        var dialog = new TunOptionsWindow(this, state.Settings.TunOptions);
        // Applies only when the user confirms and the options actually changed; the
        // with-expression replaces TunOptions and keeps every other setting.
        if (dialog.ShowDialog() == true && dialog.Value != state.Settings.TunOptions)
        {
            await model.RunAsync(new ClientRequest(ClientAction.ApplySettings)
            {
                Settings = state.Settings with { TunOptions = dialog.Value },
                ExpectedAutomationContext = beforeTunRestart
            });
        }
    }

    private async void HomeActionAsync(object sender, RoutedEventArgs e)
    {
        if (CanUseHomeControl() && sender is Button { Tag: ClientAction action })
        {
            // The restart notice appears only when the run reports success and the action was
            // PreferOrdinaryProxy.
            if (await model.RunAsync(new ClientRequest(action)) &&
                action == ClientAction.PreferOrdinaryProxy)
            {
                model.ShowLocalizedMessage(Text.OrdinaryModeRequiresTunRestart);
            }
        }
    }

    private async void SettingPropertyChangedAsync(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Reads the service only when the property becomes true, not when it turns false.
        if (e.NewValue is true && initialized && !windowClosed)
        {
            await model.ReadTunServiceOnOpenAsync();
        }
    }

    private async void BrowserPortFailureModeCheckedAsync(object sender, RoutedEventArgs e)
    {
        if (CanUseHomeControl())
        {
            await model.EditGeoSourcesAsync(true);
        }
    }

    private async void SelectedProfileChangedAsync(object sender, SelectionChangedEventArgs e)
    {
        var selected = SelectedProfile();
        // An empty selection sends no update.
        if (selected is not null)
        {
            await Run(ClientAction.UpdateProfile, selected.Id);
        }
    }
}
