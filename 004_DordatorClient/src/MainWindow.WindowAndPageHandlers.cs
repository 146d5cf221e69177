/*
 * Handles the main window's sizing and lifetime, and routes page, profile, node and order controls
 * into model requests. Native window messages and DPI feed QueueWindowFit, which coalesces fit
 * passes on the dispatcher, shrinks the window's size limits to the current monitor's work area
 * and moves the window back inside it. Window_Loaded installs the message hook and runs model
 * start-up, and Window_Closed tears it all down and sets windowClosed, which pending async
 * handlers check after each delay. ModelChanged repaints localized lists, announcements and
 * commerce controls and restores remembered grid selections. Most button handlers send a
 * ClientRequest through model.RunAsync and act only on its success result.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Win32;
using Emoji.Wpf;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;
using WpfApplication = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKey = System.Windows.Input.Key;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Schedules at most one pending fit pass, tracked in windowFitOperation, and skips scheduling
    /// while the window is being moved, hidden, minimized or not yet loaded.
    /// </summary>
    private void QueueWindowFit()
    {
        if (windowClosed || movingWindow || !IsLoaded || !IsVisible || WindowState == WindowState.Minimized || windowFitOperation is not null)
        {
            return;
        }
        windowFitOperation = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            // Cleared before the checks so that the re-queue below can post a new pass instead of
            // being blocked by this one.
            windowFitOperation = null;
            if (windowClosed || movingWindow || !IsVisible || WindowState == WindowState.Minimized)
            {
                return;
            }
            IntPtr window = new WindowInteropHelper(this).Handle;
            if (!TryWindowWorkArea(window, out var workArea))
            {
                return;
            }
            uint windowDpi = GetDpiForWindow(window);
            if (windowDpi == 0)
            {
                return;
            }
            // Converts device pixels to WPF units, e.g. a DPI of 144 gives a scale of 1.5, so a
            // 1920-pixel-wide work area becomes 1280 units.
            double scale = windowDpi / 96d;
            // If the size limits or size changed, positioning waits for a fresh pass, so that the
            // window rectangle read below already reflects the new size.
            if (RestrictWindowSize(new Size((workArea.Right - workArea.Left) / scale, (workArea.Bottom - workArea.Top) / scale)))
            {
                QueueWindowFit();
                return;
            }
            if (WindowState != WindowState.Normal || !GetWindowRect(window, out var current))
            {
                return;
            }
            // Moves the window only when FormDialog.FitPosition returns a position different from
            // the current top-left corner; maximized windows are left where they are.
            Point position = FormDialog.FitPosition(current.ToRect(), workArea.ToRect());
            if (position.X != current.Left || position.Y != current.Top)
            {
                SetWindowPos(window, IntPtr.Zero, (int)position.X, (int)position.Y, 0, 0, 0x0215);
            }
        }));
    }
    /// <summary>
    /// Window message hook: one message marks the start of a move, another marks its end and queues
    /// a fit, and three others queue a fit directly. It never sets handled, so every message still
    /// gets its normal processing.
    /// </summary>
    private IntPtr WindowDisplayMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == 0x0231)
        {
            movingWindow = true;
        }
        else if (message == 0x0232)
        {
            movingWindow = false;
            QueueWindowFit();
        }
        else if (message is 0x001A or 0x007E or 0x02E0)
        {
            QueueWindowFit();
        }
        return IntPtr.Zero;
    }
    /// <summary>
    /// Sets MinWidth and MinHeight to at most 900 by 520 but never more than the work area less 24,
    /// then, in Normal state only, clamps the size between those minimums and that upper limit.
    /// Example: a 1280 by 720 work area gives limits of 1256 by 696 and minimums of 900 by 520; an
    /// 800-wide area makes both width bounds 776. Returns whether anything changed.
    /// </summary>
    internal bool RestrictWindowSize(Size workArea)
    {
        double minWidth = Math.Max(1, workArea.Width - 24);
        double minHeight = Math.Max(1, workArea.Height - 24);
        // The target never exceeds minWidth, so the Math.Clamp calls below always get a lower
        // bound no greater than the upper one.
        double targetWidth = Math.Min(900, minWidth);
        double targetHeight = Math.Min(520, minHeight);
        bool changed = MinWidth != targetWidth || MinHeight != targetHeight;
        MinWidth = targetWidth;
        MinHeight = targetHeight;
        if (WindowState != WindowState.Normal)
        {
            return changed;
        }
        double width = Math.Clamp(Width, targetWidth, minWidth);
        double height = Math.Clamp(Height, targetHeight, minHeight);
        changed |= Width != width || Height != height;
        Width = width;
        Height = height;
        return changed;
    }
    /// <summary>
    /// Returns the work area of the monitor chosen for the window, in device pixels, and fails for
    /// a missing handle, a failed lookup or an empty or inverted rectangle.
    /// </summary>
    private static bool TryWindowWorkArea(IntPtr handle, out WindowRect area)
    {
        area = default;
        if (handle == IntPtr.Zero)
        {
            return false;
        }
        IntPtr monitor = MonitorFromWindow(handle, 0x00000002);
        var information = new WindowMonitorInfo { Size = Marshal.SizeOf<WindowMonitorInfo>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfoW(monitor, ref information) || information.Work.Right <= information.Work.Left || information.Work.Bottom <= information.Work.Top)
        {
            return false;
        }
        area = information.Work;
        return true;
    }
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The hook needs the HwndSource, which exists only once the window is loaded.
        windowSource = (HwndSource)PresentationSource.FromVisual(this);
        windowSource.AddHook(WindowDisplayMessage);
        // First limits come from SystemParameters.WorkArea, already in WPF units, before the
        // per-monitor pass refines them.
        RestrictWindowSize(SystemParameters.WorkArea.Size);
        QueueWindowFit();
        initializing = true;
        try
        {
            L.LanguageChanged += RefreshAutomationLinks;
            await model.InitializeAsync().ConfigureAwait(true);
            await model.RefreshAccountProfileAsync().ConfigureAwait(true);
            automaticLatency.Start();
        }
        finally
        {
            initializing = false;
            initialized = true;
            quickStart.Initialize();
            model.CleanupProfile(restart: false);
            await RunStartupMaintenanceAsync().ConfigureAwait(true);
        }
    }
    /// <summary>
    /// Latency is tested automatically only while connected.
    /// </summary>
    private async Task TryAutomaticLatencyAsync()
    {
        if (!model.IsConnected)
        {
            return;
        }
        await model.RunAsync(new ClientRequest(ClientAction.AutomaticTestLatency)).ConfigureAwait(true);
    }
    private void Window_Closed(object sender, EventArgs e)
    {
        // Security fields are cleared first, and windowClosed is set before teardown, so async
        // handlers resuming after an await see the window as closed.
        ClearSecurityFields();
        windowClosed = true;
        CloseAuthenticationPage();
        DisposeAnnouncements();
        L.LanguageChanged -= RefreshAutomationLinks;
        loginCancellation?.Cancel();
        windowFitOperation?.Abort();
        // The hook is removed before the source reference is dropped.
        windowFitOperation = null; windowSource?.RemoveHook(WindowDisplayMessage);
        windowSource = null;
        proxyRecoveryWindow?.CloseForApplicationExit();
        automaticLatency.Stop();
        quickStart.Dispose();
        // Event handlers are detached before the model is disposed.
        model.PropertyChanged -= ModelChanged;
        model.NodeSearchScopeChanged -= NodeSearchBox.Clear;
        model.Dispose();
    }
    /// <summary>
    /// During a language refresh only localized text is rebuilt: grids and lists are refreshed so
    /// converters run again, and the automation link labels are recreated; the rest of the handler
    /// is skipped.
    /// </summary>
    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (model.IsRefreshingLanguage)
        {
            UpdateLoginFields();
            UpdateTicketPaging();
            UpdateCommerce();
            foreach (DataGrid grid in new[] { NodesGrid, ProfilesGrid, OrdersGrid, TicketsGrid, ConnectionsGrid })
            {
                grid.Items.Refresh();
            }
            AccountOverviewDetails.Items.Refresh();
            InvitationStatisticsList.Items.Refresh();
            AutomationLinks.ItemsSource = new[]
            {
                new { Label = L.T(S.ConnectCopyable), Link = new AutomationCommand(AutomationCommandKind.Connect, null, null, null, null).ToUri() },
                new { Label = L.T(S.DisconnectCopyable), Link = new AutomationCommand(AutomationCommandKind.Disconnect, null, null, null, null).ToUri() },
                new { Label = L.T(L.AutomationRuleMode), Link = new AutomationCommand(AutomationCommandKind.Mode, DordatorNaming.ModeProxy, null, null, null).ToUri() }
            };
            return;
        }
        // The authentication card closes once the user is authenticated or the login form is no
        // longer wanted.
        if (authenticationCard is not null && (model.State.IsAuthenticated || !model.ShowLoginForm))
        {
            CloseAuthenticationPage();
        }
        SynchronizeStartup();
        if (e.PropertyName == nameof(MainViewModel.SelectedPage))
        {
            // A page change forces the account section to load; otherwise a load left pending runs
            // once the model stops being busy.
            LoadVisibleAccountSectionAsync(true);
        }
        else if (accountPageLoadPending && !model.IsBusy)
        {
            LoadVisibleAccountSectionAsync(false);
        }
        // A null property name means all properties changed, so announcements are also
        // resynchronized then.
        if (e.PropertyName is null or nameof(MainViewModel.Message) or nameof(MainViewModel.Error))
        {
            SynchronizeAnnouncements();
            QueueAnnouncementSync();
        }
        if (e.PropertyName == nameof(MainViewModel.SelectedPage))
        {
            _ = TryAutomaticLatencyAsync();
        }
        if (e.PropertyName is null or nameof(MainViewModel.Message))
        {
            UpdateLoginFields();
            SynchronizeSecurityFields();
            UpdateInvitationQr();
            UpdateCommerce();
            UpdateTicketPaging();
            // Deferred to DataBind priority so grid items are rebuilt by their bindings before the
            // remembered selections are looked up again.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.DataBind, new Action(() =>
            {
                // Node and connection selections belong to one profile, so a profile change drops
                // them instead of matching rows from another profile.
                if (lastProfileId != model.State.ProfileId)
                {
                    selectedRows.Remove(NodesGrid);
                    selectedRows.Remove(ConnectionsGrid);
                    lastProfileId = model.State.ProfileId;
                }
                // Each remembered row is matched by RowKey; if no row matches, the grid ends up
                // with no selection.
                foreach (var selection in selectedRows.ToArray())
                {
                    selection.Key.SelectedItem = selection.Key.Items.Cast<object>()
                        .FirstOrDefault(item => RowKey(item) == selection.Value);
                }
                RefreshTextSettingsFields(false);
            }));
        }
    }
    /// <summary>
    /// Builds a stable identity for a grid row. Node keys prefix the group length so group and name
    /// cannot run together: group "a" with name "bc" gives "1:abc", group "ab" with name "c" gives
    /// "2:abc".
    /// </summary>
    private static string? RowKey(object? item) => item switch
    {
        ProfileItem profile => profile.Id,
        NodeItem node => node.TargetId is string target ? $"{node.Group.Length}:{node.Group}:{target}" : $"{node.Group.Length}:{node.Group}{node.Name}",
        OrderItem order => order.Id,
        TicketItem ticket => ticket.Id,
        ConnectionItem connection => connection.Id,
        _ => null
    };
    /// <summary>
    /// Toggles the sidebar between hidden and 206 units wide.
    /// </summary>
    private void ToggleSidebar_Click(object sender, RoutedEventArgs e) =>
        SidebarColumn.Width = SidebarColumn.Width.Value == 0 ? new GridLength(206) : new GridLength(0);
    private void GoProfiles_Click(object sender, RoutedEventArgs e) => model.SelectedPage = 2;
    private void GoAccount_Click(object sender, RoutedEventArgs e) => model.ShowAccountLogin();
    private void GoNodes_Click(object sender, RoutedEventArgs e) => model.SelectedPage = 1;
    /// <summary>
    /// Settings opens on its second section.
    /// </summary>
    private void GoSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsSections.SelectedIndex = 1;
        model.SelectedPage = 7;
    }
    /// <summary>
    /// Home controls respond only when start-up is done, the model allows interaction, no
    /// quick-start overlay is shown and the native window is enabled, which WPF turns off while a
    /// modal dialog is open on it.
    /// </summary>
    private bool CanUseHomeControl()
    {
        nint handle = new WindowInteropHelper(this).Handle;
        return initialized && !windowClosed && IsVisible && IsEnabled
            && model.CanInteract && quickStart.Overlay is null
            && handle != IntPtr.Zero && IsWindowEnabled(handle);
    }
    private async void HomeMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picks the first added mode that differs from the current one; re-selecting the current
        // mode yields null and does nothing.
        string? target = e.AddedItems.OfType<string>().FirstOrDefault(value => value != model.State.Settings.Mode);
        if (!initialized || windowClosed || !CanUseHomeControl() || target is null)
        {
            ((Selector)sender).SelectedValue = model.State.Settings.Mode;
            return;
        }
        // The captured automation context is sent together with the new settings so the request
        // carries the local state it was built from.
        bool succeeded = await model.RunAsync(new ClientRequest(ClientAction.ApplySettings)
        {
            Settings = model.State.Settings with { Mode = target },
            ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(model.State)
        }).ConfigureAwait(true);
        if (!succeeded)
        {
            ((Selector)sender).SelectedValue = model.State.Settings.Mode;
        }
        else if (target != model.State.Settings.Mode)
        {
            ((Selector)sender).SelectedValue = model.State.Settings.Mode;
        }
    }
    private void HomeProfile_ItemsUpdated(object sender, DataTransferEventArgs e)
    {
        var selector = (ComboBox)sender;
        // Reacts only to an ItemsSource transfer on this selector itself, and only when nothing is
        // selected while a current profile exists.
        if (ReferenceEquals(e.TargetObject, selector) && e.Property == ItemsControl.ItemsSourceProperty
            && selector.SelectedIndex < 0 && model.State.ProfileId.Length > 0)
        {
            // Switching options rebuilds ItemsSource. Restore any valid current /profiles
            // identifier after that rebuild without touching SelectedValue, which runs before it.
            selector.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
        }
    }
    private async void HomeProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        string? profile = e.AddedItems.OfType<string>().FirstOrDefault();
        ProfileItem? selected = profile is null ? null
            : model.State.Profiles.FirstOrDefault(item => item.Id == profile);
        // Ignores deselection, ids not found in the profile list and re-selecting the active
        // profile.
        if (!initialized || windowClosed || !CanUseHomeControl() || selected is null || selected.Id == model.State.ProfileId)
        {
            return;
        }
        var profileSelector = (ComboBox)sender;
        // The row's revision goes with the request, so the model can check the profile has not
        // changed since it was listed.
        bool succeeded = await model.RunAsync(new ClientRequest(ClientAction.SelectProfile) { Id = selected.Id, ExpectedProfileRevision = selected.Revision }).ConfigureAwait(true);
        if (!succeeded)
        {
            // The failed action may refresh /profiles. If this selector is then rebuilt, its
            // deferred SelectedValue belongs to the pre-refresh source and can type-ambiguously
            // address either the value type (Id) or SelectedIndex (ordinal 0).
            if (!ReferenceEquals(profileSelector.ItemsSource, model.State.Profiles))
            {
                return;
            }
            ((Selector)sender).SelectedValue = model.State.ProfileId.Length > 0 ? model.State.ProfileId : selected.Id;
            return;
        }
        // After a switch, waits for the delay from the UiProfileReloadDelayMs runtime setting,
        // then reloads and tests latency unless the window closed meanwhile.
        await Task.Delay(RuntimeSettings.GetUiMs("UiProfileReloadDelayMs", 20000, 0, 600000)).ConfigureAwait(true);
        if (windowClosed)
        {
            return;
        }
        await model.RunAsync().ConfigureAwait(true);
        await model.RunAsync(new ClientRequest(ClientAction.TestLatency)).ConfigureAwait(true);
    }
    private void Dismiss_Click(object sender, RoutedEventArgs e) => model.DismissNotice();
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Latency is tested only after a successful refresh.
        bool succeeded = await model.RunAsync().ConfigureAwait(true);
        if (succeeded)
        {
            await model.RunAsync(new ClientRequest(ClientAction.TestLatency)).ConfigureAwait(true);
        }
    }
    private Task<bool> Run(ClientAction action, string? id = null) => model.RunAsync(new ClientRequest(action) { Id = id });
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        await Run(ClientAction.Connect).ConfigureAwait(true);
    }
    /// <summary>
    /// Connects in one-time ordinary proxy mode and, on success with a non-blank TerminalCommand,
    /// copies that command to the clipboard.
    /// </summary>
    private async void OrdinaryProxyOnce_Click(object sender, RoutedEventArgs e)
    {
        bool succeeded = await model.RunAsync(new ClientRequest(
            ClientAction.Connect) { OrdinaryProxyOnce = true }).ConfigureAwait(true);
        if (!succeeded || string.IsNullOrWhiteSpace(model.TerminalCommand))
        {
            return;
        }
        string command = model.TerminalCommand;
        try
        {
            Clipboard.SetText(command);
            model.ShowMessage(L.T(L.ManualProxyCommandCopied));
        }
        catch (Exception exception) when (exception is ExternalException
            or ObjectDisposedException or ArgumentException)
        {
            model.ShowError(L.T(L.ManualProxyCommandCopyFailed) + exception.Message);
        }
    }
    private async void RetrySystemProxy_Click(object sender, RoutedEventArgs e)
    {
        bool succeeded = await model.RunAsync(new ClientRequest(ClientAction.RetrySystemProxy)).ConfigureAwait(true);
        if (succeeded)
        {
            // Splits the detail text at each comma followed by optional spaces, e.g. "A, B" gives
            // "A" and "B", and looks for the localized retried status as an exact part.
            string[] states = System.Text.RegularExpressions.Regex.Split(model.HomeConnectionDetail, ", *");
            model.ShowMessage(states.Contains(L.T(L.ProcessStatusRetried))
                ? L.T(L.TerminalProxyRecovered)
                : L.T(L.ProxyRecoveryRetried));
        }
    }
    private async void Guest_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadLoginFields(out string email, out string password))
        {
            return;
        }
        // Sends the login request with Flag set to true.
        await model.RunAsync(new ClientRequest(ClientAction.Login)
        {
            Text = email,
            Secret = password,
            Flag = true
        }).ConfigureAwait(true);
        // The password box is cleared once the request finishes, whether or not it succeeded.
        email = string.Empty;
        password = string.Empty;
        LoginPassword.Clear();
    }
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        await ShowAuthenticationPageAsync(false).ConfigureAwait(true);
    }
    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        await ShowAuthenticationPageAsync(true).ConfigureAwait(true);
    }
    /// <summary>
    /// Opens the import dialog with no activation request, and only while the window is visible,
    /// enabled and the model is idle.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (IsVisible && IsEnabled && !model.IsBusy)
        {
            ImportWindow.CreateDialog(this, model, null).ShowDialog();
        }
    }
    /// <summary>
    /// Returns false, without opening anything, when the window cannot take input, so the caller
    /// knows the request was not handled.
    /// </summary>
    public bool TryOpenExternalImport(ImportActivation request)
    {
        nint handle = new WindowInteropHelper(this).Handle;
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || model.IsBusy
            || quickStart.Overlay is not null || handle == IntPtr.Zero || !IsWindowEnabled(handle))
        {
            return false;
        }
        if (request.Kind == ImportActivationKind.Automation)
        {
            AutomationCommand command = AutomationCommandParser.Parse(request.Value);
            // A Panel command only brings this window forward; any other command opens the
            // automation command dialog.
            if (command.Kind == AutomationCommandKind.Panel)
            {
                Show();
                Activate();
            }
            else
            {
                AutomationCommandWindow.CreateDialog(this, model, command).ShowDialog();
            }
            return true;
        }
        ImportWindow.CreateDialog(this, model, request).ShowDialog();
        return true;
    }
    /// <summary>
    /// Returns the profile grid's selection, or shows a select-profile error and returns null.
    /// </summary>
    private ProfileItem? SelectedProfile()
    {
        if (ProfilesGrid.SelectedItem is ProfileItem profile)
        {
            return profile;
        }
        model.ShowError(L.T(L.SelectProfile));
        return null;
    }
    private async void UseProfile_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile() is { } profile && await model.RunAsync(new ClientRequest(ClientAction.SelectProfile)
        {
            Id = profile.Id,
            ExpectedProfileRevision = profile.Revision
        }).ConfigureAwait(true))
        {
            // Only after a successful switch does it wait and reload; unlike the home selector, no
            // latency test follows.
            await Task.Delay(RuntimeSettings.GetUiMs("UiProfileReloadDelayMs", 20000, 0, 600000)).ConfigureAwait(true);
            if (!windowClosed)
            {
                await model.RunAsync().ConfigureAwait(true);
            }
        }
    }
    private async void UpdateProfile_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile() is { } profile)
        {
            await model.RunAsync(new ClientRequest(ClientAction.UpdateProfile)
            {
                Id = profile.Id,
                ExpectedProfileRevision = profile.Revision
            }).ConfigureAwait(true);
        }
    }
    private void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl() || SelectedProfile() is not { } selected)
        {
            return;
        }
        // Looks the profile up again by id and compares revisions, so an edit never starts from a
        // stale grid row.
        ProfileItem? profile = model.State.Profiles.FirstOrDefault(value => value.Id == selected.Id);
        if (profile is null || profile.Revision != selected.Revision)
        {
            model.ShowError(L.T(L.ProfileChangedBeforeEdit));
            return;
        }
        if (profile.IsManaged)
        {
            model.ShowError(L.T(L.ManagedProfileNotEditable));
            return;
        }
        if (profile.Content is null)
        {
            model.ShowError(L.T(L.ProfileEditNeedsContent));
            return;
        }
        // Editability is checked last, after the managed and missing-content cases have their own
        // messages.
        if (!ProfileEditorWindow.Editable(model, profile.Id))
        {
            model.ShowError(L.T(L.ProfileEditorUnavailable));
            return;
        }
        ProfileEditorWindow.CreateDialog(this, model, profile).ShowDialog();
    }
    private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedProfile() is not { } profile)
        {
            return;
        }
        // Refuses deletion when the listed profile is gone or its revision changed since the row
        // was shown.
        if (!CanUseHomeControl() || model.State.Profiles.FirstOrDefault(value => value.Id == profile.Id) is not { } current
            || current.Revision != profile.Revision)
        {
            model.ShowError(L.T(L.ProfileChangedBeforeEdit));
            return;
        }
        // Title and text come from runtime settings, with built-in defaults.
        if (!Confirm(RuntimeSettings.GetText("ProfileDeleteConfirmTitle", RuntimeSettings.UnicodeText(@"\u5220\u9664\u914d\u7f6e")), RuntimeSettings.GetText("ProfileDeleteConfirmText", RuntimeSettings.UnicodeLines(@"\u5220\u9664\u8fd9\u6761\u8ba2\u9605\u914d\u7f6e\uff1f\n\n\u914d\u7f6e\u4f1a\u88ab\u79fb\u5165\u672c\u673a Recycle Bin / \u56de\u6536\u7ad9\uff1b\u5982\u679c\u5b83\u6b63\u5728\u4f7f\u7528\uff0c\u5ba2\u6237\u7aef\u4f1a\u5230\u670d\u52a1\u5668\u9009\u8282\u70b9\u53e3\u540e\u5207\u53bb\u53e6\u4e00\u6761\u8ba2\u9605\uff1b\u56de\u6536\u7ad9\u60f3\u5199\u5165 Rule-based profile / \u89c4\u5219\u914d\u7f6e\uff0c\u5b83\u4ecd\u4f1a\u5c5e\u4e8e\u4f60\u81ea\u5df1\uff0c\u4e0d\u5728\u670d\u52a1\u5668\u81ea\u52a8\u4fee\u590d\u8303\u56f4\u5185\u3002"))))
        {
            await model.RunAsync(new ClientRequest(ClientAction.DeleteProfile) { Id = profile.Id, ExpectedProfileRevision = profile.Revision }).ConfigureAwait(true);
        }
    }
    private async void RetryAccountNodes_Click(object sender, RoutedEventArgs e) => await model.RefreshAccountNodesAsync().ConfigureAwait(true);
    private async void RefreshSubscription_Click(object sender, RoutedEventArgs e)
    {
        if (await model.RefreshSubscriptionAsync().ConfigureAwait(true))
        {
            model.ShowMessage(L.T(L.SubscriptionUpdated));
        }
    }
    private async void SelectNode_Click(object sender, RoutedEventArgs e)
    {
        await SelectNodeAsync().ConfigureAwait(true);
    }
    private async void Nodes_DoubleClick(object sender, WpfMouseButtonEventArgs e)
    {
        // Only selectable nodes react; on success the event is marked handled and latency is
        // tested after the NodeAutoLatencyDelayMs runtime delay.
        if (NodesGrid.SelectedItem is NodeItem { CanSelect: true })
        {
            e.Handled = await SelectNodeAsync().ConfigureAwait(true);
            if (e.Handled)
            {
                await Task.Delay(RuntimeSettings.GetUiMs("NodeAutoLatencyDelayMs", 0, 0, 600000)).ConfigureAwait(true);
                if (!windowClosed)
                {
                    await model.RunAsync(new ClientRequest(ClientAction.TestLatency)).ConfigureAwait(true);
                }
            }
        }
    }
    /// <summary>
    /// Sends the node's name as Id together with its group; with no selection it shows an error and
    /// returns an already completed false result.
    /// </summary>
    private Task<bool> SelectNodeAsync()
    {
        if (NodesGrid.SelectedItem is not NodeItem node)
        {
            model.ShowError(L.T(L.SelectNode));
            return Task.FromResult(false);
        }
        return model.RunAsync(new ClientRequest(ClientAction.SelectNode) { Id = node.Name, Group = node.Group });
    }
    private async void TestLatency_Click(object sender, RoutedEventArgs e)
    {
        await model.RunAsync(new ClientRequest(ClientAction.TestLatency)).ConfigureAwait(true);
    }
    private async void CreateOrder_Click(object sender, RoutedEventArgs e)
    {
        // The plan comes from the button's Tag and must be available, and the user must confirm
        // before an order is created with the plan's period as Text.
        if (((FrameworkElement)sender).Tag is not PlanItem { Available: true } plan
            || !Confirm(plan.Name, string.Format(L.T(L.CreateOrderConfirm), plan.Name)))
        {
            return;
        }
        await model.RunAsync(new ClientRequest(ClientAction.CreateOrder)
        {
            Id = plan.Id,
            Text = plan.Period
        }).ConfigureAwait(true);
    }
    /// <summary>
    /// Rebuilds the plan cards and order paging from model state; updatingCommerce stays set
    /// meanwhile so the selection-changed handlers below ignore the values set here.
    /// </summary>
    private void UpdateCommerce()
    {
        updatingCommerce = true;
        try
        {
            string category = PlanCategory.SelectedValue as string
                ?? LeastTotalCategory.MonthlyHighSpeed;
            // With no category chosen yet, the first plan in either monthly category sets the
            // default; otherwise MonthlyHighSpeed is kept.
            if (PlanCategory.SelectedValue is null && model.State.Plans.FirstOrDefault(
                x => x.Category == LeastTotalCategory.MonthlyHighSpeed || x.Category == LeastTotalCategory.MonthlyStandard)
                is { } defaultPlan)
            {
                category = defaultPlan.Category;
            }
            PlanCategory.SelectedValue = category;
            var cards = PlanCatalog.Cards(model.State.Plans, category);
            PlansList.ItemsSource = cards;
            // The empty-category note appears only when plans exist but none fall in the chosen
            // category.
            PlanCategoryEmpty.Visibility = cards.Count == 0 && model.State.Plans.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            var resets = PlanCatalog.Cards(model.State.Plans, LeastTotalCategory.Resets);
            ResetPlansList.ItemsSource = resets;
            ResetPlansSection.Visibility = resets.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OrdersFilter.SelectedValue = model.State.OrdersFilter;
            OrdersPageSize.SelectedItem = model.State.OrdersPageSize;
            // Rounds up, with at least one page: 45 orders at 20 per page gives 44 / 20 + 1 = 3
            // pages, and 0 orders gives 1.
            long pages = model.State.OrdersTotal <= 0 ? 1 : (model.State.OrdersTotal - 1) / Math.Max(
                1, model.State.OrdersPageSize) + 1;
            OrdersPageLabel.Text = L.F(L.PageCounter, model.State.OrdersPage, pages);
            // Stays blank until a page has loaded, then falls back to a no-open-orders or
            // no-orders text depending on the filter.
            OrdersCount.Text = model.State.OrdersTotal > 0
                ? L.F(L.OrderCount, model.State.OrdersTotal)
                : !model.State.OrdersPageLoaded ? "" : L.T(model.State.OrdersFilter == DordatorCommerceFilters.Open
                    ? L.NoOpenOrders : L.NoOrders);
            PreviousOrders.IsEnabled = model.State.IsAuthenticated && model.State.OrdersPage > 1;
            NextOrders.IsEnabled = model.State.IsAuthenticated && model.State.OrdersPage < pages;
        }
        finally { updatingCommerce = false; }
    }
    /// <summary>
    /// Rebuilds only the plan cards for the newly chosen category.
    /// </summary>
    private void PlanCategory_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updatingCommerce || !IsLoaded)
        {
            return;
        }
        string category = PlanCategory.SelectedValue as string ?? LeastTotalCategory.MonthlyHighSpeed;
        var cards = PlanCatalog.Cards(model.State.Plans, category);
        PlansList.ItemsSource = cards;
        PlanCategoryEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void RefreshPlans_Click(object sender, RoutedEventArgs e) =>
        await model.RunAsync(new ClientRequest(ClientAction.LoadPurchaseContext)
        {
            ExpectedAccountIdentity = model.State.AutomationAccountIdentity
        }).ConfigureAwait(true);
    /// <summary>
    /// A new filter always restarts at page 1.
    /// </summary>
    private async void OrdersFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updatingCommerce || !IsLoaded)
        {
            return;
        }
        await LoadOrdersAsync(1);
    }
    private async void OrdersPageSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (updatingCommerce || !IsLoaded || OrdersPageSize.SelectedItem is not int size)
        {
            return;
        }
        // Keeps the first visible order on screen: page 3 at 20 per page starts at item 40, which
        // is page 1 at size 50 or page 5 at size 10.
        int firstItem = (model.State.OrdersPage - 1) * model.State.OrdersPageSize;
        await LoadOrdersAsync(firstItem / size + 1);
    }
    private async void PreviousOrders_Click(object sender, RoutedEventArgs e) =>
        await LoadOrdersAsync(Math.Max(1, model.State.OrdersPage - 1));
    /// <summary>
    /// The Next button is disabled on the last page, as computed in UpdateCommerce.
    /// </summary>
    private async void NextOrders_Click(object sender, RoutedEventArgs e) =>
        await LoadOrdersAsync(model.State.OrdersPage + 1);
}
