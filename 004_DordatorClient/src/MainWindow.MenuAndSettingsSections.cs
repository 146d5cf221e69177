/*
 * Event handlers for the main window: returning from the authentication page to the login form,
 * quitting, building profile menu items and sending connect or disconnect requests to the model.
 * When the settings section changes, pending text and inline settings and each open editor are
 * flushed in turn. Only then is the routing editor ensured.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Threading.Channels;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using DataGrid = System.Windows.Controls.DataGrid;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace Dordator.Client;

public partial class MainWindow : Window {
    void ReturnToLogin(string email) {
        if (windowClosed)
            return;
        // Read before the page is closed; after a completed password reset the remember-login
        // option is cleared.
        bool resetCompleted =
            authenticationCard?.PasswordResetCompleted == true;
        CloseAuthenticationPage();
        if (resetCompleted)
            RememberLoginSetting.IsChecked = false;
        LoginEmail.Text = email;
        LoginPassword.Clear();
        UpdateLoginFields();
        LoginEmail.Focus();
    }

    async void QuitClicked(object sender, EventArgs e) {
        // Does nothing when no quit delegate is assigned.
        if (QuitApplicationAsync is { } quit)
            await quit();
    }

    static void AddMenu(
        ItemsControl menu,
        ProfileItem profile,
        string name,
        string label,
        RoutedEventHandler action,
        bool visible = true,
        bool enabled = true) {
        // The profile is set as DataContext so a click handler can read it from the sender; hidden
        // items are collapsed and take no space.
        MenuItem item = new() {
            Header = label,
            DataContext = profile,
            Visibility = visible
                ? Visibility.Visible : Visibility.Collapsed,
            IsEnabled = enabled
        };
        // The automation name is kept separate from the visible label.
        AutomationProperties.SetName(item, name);
        item.Click += action;
        menu.Items.Add(item);
    }

    /// <summary>
    /// sameAccount runs first, and a false result skips the window and form checks.
    /// </summary>
    bool CanUseAccountForm(Func<bool> sameAccount, UIElement form)
        => sameAccount() && IsVisible && IsEnabled && form.IsVisible;

    /// <summary>
    /// Holds four edges; ToRect turns them into position and size, so Left 10 and Right 110 give
    /// width 100.
    /// </summary>
    struct WindowRect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly Rect ToRect()
            => new(Left, Top, Right - Left, Bottom - Top);
    }

    async void ShowViaAuto(object? sender, RoutedEventArgs e)
        => await ShowViaAutoAsync();

    async void SettingsSections_SelectionChanged(
        object sender, SelectionChangedEventArgs e) {
        // Ignores selection events bubbled up from child selectors and any raised before
        // initialization.
        if (e.Source != SettingsSections || !initialized)
            return;
        await FlushTextSettingsAsync();
        await FlushInlineSettingsAsync();
        // Editors that do not exist are skipped; each flush is awaited before the next starts.
        if (DnsSettingsHost.Content is DnsSettingsEditor dnsEditor)
            await dnsEditor.FlushAsync();
        if (routingRulesEditor != null)
            await routingRulesEditor.FlushAsync();
        if (configurationTransformsEditor != null)
            await configurationTransformsEditor.FlushAsync();
        if (rewriteSettingsEditor != null)
            await rewriteSettingsEditor.FlushAsync();
        await EnsureRoutingEditorAsync();
    }

    async void QueuedSettingsChanged(object? sender, RoutedEventArgs e)
        => await FlushInlineSettingsAsync();

    async void Connect(object? sender, RoutedEventArgs e) {
        // Connect and Disconnect differ only in the action passed to the model.
        await model.RunAsync(new ClientRequest(
            ClientAction.Connect));
    }

    async void DisconnectAsync(object? sender, RoutedEventArgs e) {
        await model.RunAsync(new ClientRequest(
            ClientAction.Disconnect));
    }
}
