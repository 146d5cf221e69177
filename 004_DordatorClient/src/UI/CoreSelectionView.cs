/*
 * Lets the user type or pick a core version and apply it. Apply trims the text, disables both
 * controls, awaits UserCoreSelection.InstallOfficialAsync and then SelectAsync for that version,
 * and reloads the list. Any exception restores the previously selected text and shows its message,
 * and the finally block re-enables the controls whether or not it succeeded.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dordator.Client.Runtime;

namespace Dordator.Client.UI;

internal sealed class CoreSelectionView : StackPanel
{
    public CoreSelectionView()
    {
        // Editable, so a version missing from Available() can be typed in; list and text are
        // refreshed only after a successful apply.
        var choice = new ComboBox
        {
            ItemsSource = UserCoreSelection.Available(),
            Text = UserCoreSelection.Selected,
            IsEditable = true,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 128,
            ToolTip = Dordator.Client.Localization.L.T(Dordator.Client.Diagnostics.LogText.Embedded("dUlTNmhnES1lQ1QgZyB3dC0="))
        };
        AutomationProperties.SetName(choice, Dordator.Client.Localization.L.T(Dordator.Client.Diagnostics.LogText.Embedded("OwgkUiA6FA0cKTEeEwtE")));
        var apply = new Button { Content = Dordator.Client.Localization.L.T(Dordator.Client.Diagnostics.LogText.Embedded("OxEkUwJnHxUAIT4=")), HorizontalAlignment = HorizontalAlignment.Left };
        apply.Click += async (_, _) =>
        {
            var version = choice.Text.Trim();
            apply.IsEnabled = choice.IsEnabled = false;
            try
            {
                // The port is null when DataContext is not a MainViewModel. SelectAsync runs only
                // if the install completes without throwing.
                await UserCoreSelection.InstallOfficialAsync(version, (DataContext as ViewModels.MainViewModel)?.State.ConnectedProxyPort);
                await UserCoreSelection.SelectAsync(version);
                choice.ItemsSource = UserCoreSelection.Available();
                choice.Text = version;
            }
            catch (Exception ex)
            {
                choice.Text = UserCoreSelection.Selected;
                MessageBox.Show(ex.Message, Dordator.Client.Diagnostics.LogText.Embedded("aX1lY0_LSdg="));
            }
            finally { apply.IsEnabled = choice.IsEnabled = true; }
        };
        Children.Add(choice);
        Children.Add(apply);
    }
}
