using System.Windows.Controls;
using System.Windows.Input;

namespace Dordator.Client;

public partial class MainWindow
{
    internal readonly TextBlock StartupStatusText = new();
    internal readonly Button StartupRefreshButton = new();

    /// <summary>
    /// A sign-in or purchase finished on the website is picked up when the user comes back: the
    /// window notes that it lost activation while a website return was pending, refreshes the
    /// account once it is active again, and cancels that refresh when it closes.
    /// </summary>
    private void InitializeWebsiteReturn()
    {
        Deactivated += (_, _) => websiteReturnLeft = websiteReturnIdentity != null;
        Activated += async (_, _) => await RefreshWebsiteReturnAsync();
        Closed += (_, _) => websiteReturnLifetime.Cancel();
    }

    /// <summary>Writes the focused text box's text to its binding source, as leaving the box would.</summary>
    private static void CommitActiveSettingsTextBox() =>
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
}
