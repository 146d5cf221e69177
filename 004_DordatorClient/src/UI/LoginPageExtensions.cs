using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Dordator.Client.UI;

/// <summary>Helpers the settings dialog's node tabs use on their hosts.</summary>
internal static class LoginPageExtensions
{
    /// <summary>The panel a node list tab holds inside its border.</summary>
    internal static Panel? CheckData(this Border border) => border.Child as Panel;

    /// <summary>Keeps the given list in view once the tabs are drawn again.</summary>
    internal static void SaveFlashAnchor(this Window window, FrameworkElement anchor) =>
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => anchor.BringIntoView());
}
