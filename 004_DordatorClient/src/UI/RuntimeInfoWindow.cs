using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace Dordator.Client.UI;

internal static partial class AutomationSettingsWindow {
    internal static FormDialog CreateDialog(
        Window owner,
        ViewModels.MainViewModel model,
        Action<bool?>? overrideEnabled = null,
        Func<string>? status = null) {
        var form = new FormDialog(owner, Title, "AutomationSettingsDialog", Close);
        form.SetCloseLabel(Close);
        var checkbox = Dordator.Client.Localization.L.WithText(new CheckBox {
            Name = "AutomationEnabledCheck",
            Content = Enable,
            IsChecked = model.State.Settings.LocalAutomationEnabled,
        }, ContentControl.ContentProperty, Enable);
        var state = new TextBlock {
            Name = "AutomationStateLabel",
            Text = status?.Invoke() ?? (checkbox.IsChecked == true ? Dordator.Client.Localization.L.T(On) : Dordator.Client.Localization.L.T(Off)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 12),
        };
        var path = new TextBox {
            IsReadOnly = true,
            Text = DllImportRule + Path.Combine(AppContext.BaseDirectory, DordatorConstants.ExecutionClientFileName)
                .Replace(@"\", @"\\", StringComparison.Ordinal) + DllImportClose,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 55,
        };
        var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        header.Children.Add(checkbox);
        header.Children.Add(ContextHelp.Create(Title, Detail));
        form
            .AddContent(header)
            .AddContent(state)
            .AddContent(Dordator.Client.Localization.L.WithText(new TextBlock {
                Text = PathLabel,
                Margin = new Thickness(0, 10, 0, 6),
            }, TextBlock.TextProperty, PathLabel))
            .AddContent(path)
            .AddContent(ContextHelp.Label(PathHelpTitle, PathHelp));
        var closed = false;
        var changing = false;
        var updating = false;
        // Handles both Checked and Unchecked. The flags stop re-entry: updating covers the box
        // being reset in code, changing covers a save already running, and closed covers events
        // that arrive after the dialog is gone.
        async void CheckboxChanged(object sender, RoutedEventArgs e) {
            if (updating || changing || closed || !form.IsVisible || !owner.IsEnabled || !owner.IsVisible) return;
            var requested = checkbox.IsChecked == true;
            // While the model is busy the box snaps back to the saved setting and nothing is sent.
            // Setting updating first keeps that reset from coming back in here as a new request.
            if (model.IsBusy) {
                updating = true;
                checkbox.IsChecked = model.State.Settings.LocalAutomationEnabled;
                updating = false;
                form.SetError(Dordator.Client.Localization.L.T(Busy));
                return;
            }
            changing = true;
            checkbox.IsEnabled = false;
            // Turning automation off is reported to the caller before the save finishes. Turning
            // it on is only shown after the save confirms it.
            if (!requested) overrideEnabled?.Invoke(false);
            try {
                // The request carries a copy of the current settings with only
                // LocalAutomationEnabled changed, so every other setting is sent back as it is.
                var saved = await model.RunAsync(new ClientRequest(ClientAction.ApplySettings) {
                    Settings = model.State.Settings with { LocalAutomationEnabled = requested },
                });
                if (!closed) {
                    updating = true;
                    // The box always ends up showing the stored setting, not the requested one, so
                    // a failed save puts it back.
                    checkbox.IsChecked = model.State.Settings.LocalAutomationEnabled;
                    updating = false;
                    if (!saved) form.SetError(Dordator.Client.Localization.L.T(SaveFailed));
                }
            } finally {
                // Runs even if RunAsync throws, so the override and the changing flag never stay
                // set.
                overrideEnabled?.Invoke(null);
                changing = false;
                if (!closed) {
                    checkbox.IsEnabled = true;
                    state.Text = status?.Invoke() ?? (model.State.Settings.LocalAutomationEnabled ? Dordator.Client.Localization.L.T(On) : Dordator.Client.Localization.L.T(Disabled));
                }
            }
        }
        checkbox.Checked += CheckboxChanged;
        checkbox.Unchecked += CheckboxChanged;
        // Keeps the box in step with outside changes to the model. It is skipped during a save so
        // the box does not flicker before the result arrives.
        PropertyChangedEventHandler changed = (_, _) => {
            if (closed || changing) return;
            updating = true;
            checkbox.IsChecked = model.State.Settings.LocalAutomationEnabled;
            updating = false;
            if (status is not null) state.Text = status();
        };
        model.PropertyChanged += changed;
        // Unhooks from the model so a closed dialog is no longer updated from it, and sets closed
        // so a save still running leaves the controls alone.
        form.Closed += (_, _) => {
            closed = true;
            model.PropertyChanged -= changed;
            checkbox.Checked -= CheckboxChanged;
            checkbox.Unchecked -= CheckboxChanged;
        };
        return form;
    }
}

