/*
 * Code for the main window's account and workspace controls: it places the single login form and
 * waiting panel for the startup or account screen, shows an invitation QR popup, and builds the
 * language and profile-import menus. It also gates node-card actions and installs keyboard command
 * bindings. Settings edits on page 7 are saved in the background: edits set pending flags and
 * restart settingsSaveTimer, each tick calls FlushPendingSettingsAsync, and the same flush runs
 * before connecting (through model.PrepareConnectionAsync) and before exit. The
 * savingInlineSettings, settingsFlushSaveTimerHeld and initialized flags keep these save paths
 * from running at the same time or after exit has been approved.
 */
using System.IO;
using System.Windows.Automation;
using Microsoft.Win32;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;

namespace Dordator.Client;

public partial class MainWindow
{
    /// <summary>
    /// Places the login controls first, then copies the model's detail text and interaction state
    /// onto both refresh buttons. Only when the workspace is ready does it load the visible account
    /// section, and that load finishes before model.RunAsync starts.
    /// </summary>
    private async Task RefreshStartupAsync()
    {
        SynchronizeStartup();
        StartupRefreshButton.ToolTip = model.StartupDetail;
        StartupRefreshButton.IsEnabled = model.CanInteract;
        AccountRefreshButton.IsEnabled = model.CanInteract;
        if (AnnouncementPresentation.WorkspaceReady(model.State))
        {
            await LoadVisibleAccountSectionAsync();
            await model.RunAsync();
        }
    }

    private async void Password_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            // Marking the key handled keeps Enter from reaching any other handler, so one key
            // press starts only this login.
            e.Handled = true;
            await LoginAsync();
        }
    }

    private void StopLoginWaiting_Click(object sender, RoutedEventArgs e)
    {
        // The wait is cancelled only from a live, visible, enabled window with no blocking modal
        // and a login actually waiting. UpdateLoginFields then refreshes the fields to show the
        // cancelled state.
        if (windowClosed || !IsVisible || !IsEnabled || HasBlockingModal || loginCancellation == null)
            return;
        loginCancellation.Cancel();
        UpdateLoginFields();
    }

    /// <summary>
    /// This handler and the one below differ only in the flag they pass to SaveGeoSourcesAsync.
    /// </summary>
    private async void SaveGeoSources_Click(object sender, RoutedEventArgs e) =>
        await model.SaveGeoSourcesAsync(false);

    private async void UpdateGeoSources_Click(object sender, RoutedEventArgs e) =>
        await model.SaveGeoSourcesAsync(true);

    private void GeoResources_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl() || !model.CanOpenGeoResources) return;
        new GeoResourcesWindow(this, model).ShowDialog();
    }

    private void InitializeInvitationQr()
    {
        // Wraps the invitationQr image in a clickable button. The tooltip and the automation name
        // are both registered through L with the same translation key, so screen readers and the
        // tooltip show the same text.
        var invitationButton = L.WithText(new System.Windows.Controls.Button
        {
            Content = invitationQr,
            Padding = new Thickness(4),
            Style = (System.Windows.Style)FindResource(TranslationCatalog.Resources.Control.InvitationButtonStyle()),
            ToolTip = TranslationCatalog.Resources.Control.InvitationTooltip(),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        }, ToolTipProperty, TranslationCatalog.Resources.Control.InvitationTooltip());
        L.Bind(invitationButton, AutomationProperties.NameProperty,
            TranslationCatalog.Resources.Control.InvitationTooltip());
        invitationButton.Click += (_, _) => ShowInvitationQr();
        InvitationQrHost.Children.Add(invitationButton);
    }

    internal void ShowInvitationQr()
    {
        // Nothing opens until a QR image exists and the user is signed in. The account identity is
        // captured here so that later state changes can be compared against it.
        if (invitationQr.Source == null || !model.State.IsAuthenticated) return;
        var account = model.State.AutomationAccountIdentity;
        var value = model.State.InviteUrl;
        var image = new QrCodeView(TranslationCatalog.Resources.Control.InvitationTitle(), 300)
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        image.SetContent(value);
        var content = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
        content.Children.Add(L.WithText(new System.Windows.Controls.TextBlock
        {
            Text = TranslationCatalog.Resources.Control.InvitationHeading(),
            FontSize = 22,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        }, System.Windows.Controls.TextBlock.TextProperty,
            TranslationCatalog.Resources.Control.InvitationHeading()));
        content.Children.Add(image);
        content.Children.Add(L.WithText(new System.Windows.Controls.TextBlock
        {
            Text = TranslationCatalog.Resources.Control.InvitationHint(),
            Foreground = (System.Windows.Media.Brush)FindResource(TranslationCatalog.Resources.Control.MutedForeground()),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 16)
        }, System.Windows.Controls.TextBlock.TextProperty,
            TranslationCatalog.Resources.Control.InvitationHint()));
        var ok = L.WithText(new System.Windows.Controls.Button
        {
            Content = TranslationCatalog.Resources.Control.CloseText(),
            IsCancel = true,
            IsDefault = true,
            Style = (System.Windows.Style)FindResource(TranslationCatalog.Resources.Control.PrimaryButtonStyle()),
            MinWidth = 100,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        }, System.Windows.Controls.ContentControl.ContentProperty,
            TranslationCatalog.Resources.Control.CloseText());
        content.Children.Add(ok);
        // The width is fixed at 520 and the height follows the content. The ScrollViewer lets the
        // content scroll when it is taller than the window.
        var popup = L.WithText(new Window
        {
            Owner = this,
            Width = 520,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new System.Windows.Controls.ScrollViewer
            {
                Content = content, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
            },
            Title = TranslationCatalog.Resources.Control.InvitationTitle()
        }, Window.TitleProperty, TranslationCatalog.Resources.Control.InvitationTitle());
        UI.DialogFrame.StyleToolWindow(popup);
        WindowWorkArea.SetConstrain(popup, true);
        ok.Click += (_, _) => popup.Close();
        // Closes the popup when the state changes to signed out or to a different account; the
        // identity comparison ignores case. Changes to other properties are ignored.
        void AccountChanged(object? _, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(ViewModels.MainViewModel.State)) return;
            if (!model.State.IsAuthenticated ||
                !string.Equals(model.State.AutomationAccountIdentity, account,
                    StringComparison.OrdinalIgnoreCase))
                popup.Close();
        }
        model.PropertyChanged += AccountChanged;
        // Unsubscribing on Closed stops the model from calling into, and holding, a popup that is
        // already closed.
        popup.Closed += (_, _) => model.PropertyChanged -= AccountChanged;
        popup.ShowDialog();
    }

    /// <summary>
    /// A new menu is built on every click, with one checkable item per entry in L.Languages; the
    /// active language is checked. Each item gets its own LanguageMenuInteraction carrying the
    /// language code and this window. Setting IsOpen shows the menu at the button.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button button) return;
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = button };
        foreach (var (code, name) in L.Languages)
        {
            var item = new System.Windows.Controls.MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = code == L.CurrentLanguage
            };
            item.Click += new LanguageMenuInteraction { code = code, owner = this }.OnClick;
            menu.Items.Add(item);
        }
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void InitializeNodeGroups()
    {
        // The panel receives NodeCardsReady as its gate and is disposed when the window closes.
        var groups = new NodeGroupsPanel(model, NodeCardsReady);
        NodeGroupHeaderHost.Content = groups.Header;
        NodeRangeHost.Content = groups.Range;
        Closed += (_, _) => groups.Dispose();
    }

    /// <summary>
    /// All conditions must hold. The Win32 IsWindowEnabled check covers cases where WPF's IsEnabled
    /// stays true, such as the owner being disabled natively while a modal dialog is shown, so
    /// cards do nothing under a dialog.
    /// </summary>
    private bool NodeCardsReady() =>
        initialized && !windowClosed && IsVisible && IsEnabled && model.CanInteract &&
        model.State.Phase is not (ConnectionPhase.Connecting or ConnectionPhase.Disconnecting) &&
        quickStart.Overlay == null &&
        IsWindowEnabled(new System.Windows.Interop.WindowInteropHelper(this).Handle);

    /// <summary>
    /// Succeeds only for a visible, enabled element whose DataContext is a NodeItem that the model
    /// still treats as a current row; that node is then selected in NodesGrid. On failure node is
    /// null, so callers must check the return value.
    /// </summary>
    private bool CurrentNodeCard(object sender, out NodeItem node)
    {
        node = null!;
        if (!NodeCardsReady() || sender is not FrameworkElement { IsVisible: true, IsEnabled: true, DataContext: NodeItem current } ||
            !model.IsCurrentNodeRow(current))
            return false;
        node = current;
        NodesGrid.SelectedItem = node;
        return true;
    }

    private async void NodeCardUse_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentNodeCard(sender, out var node))
            await UseNodeCardAsync(node);
    }

    private async void NodeCards_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // OriginalSource is the element actually hit, so the ancestor walk starts from the clicked
        // element inside the row.
        if (!IsNodeIdentityClick(e.OriginalSource) || !CurrentNodeCard(e.OriginalSource, out var node)) return;
        e.Handled = true;
        await UseNodeCardAsync(node);
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element. Reaching a button first returns false, so
    /// double-clicking a card's own buttons does not also use the node. Reaching a DataGridRow
    /// returns true. A non-Visual element such as a text Run ends the walk with null, which returns
    /// false.
    /// </summary>
    private static bool IsNodeIdentityClick(object source)
    {
        for (var current = source as DependencyObject; current != null;
            current = current is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(current) : null)
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase) return false;
            if (current is System.Windows.Controls.DataGridRow) return true;
        }
        return false;
    }

    private Task<bool> UseNodeCardAsync(NodeItem node)
    {
        var request = model.NodeSelectionRequest(node);
        // When the model builds no request for this node, the task completes with false and
        // nothing runs.
        return request == null ? Task.FromResult(false) : model.RunAsync(request, default);
    }

    private async void NodeCardEdit_Click(object sender, RoutedEventArgs e) =>
        await EditNodeCardAsync(sender, false);

    private async void NodeCardDelete_Click(object sender, RoutedEventArgs e) =>
        await EditNodeCardAsync(sender, true);

    /// <summary>
    /// Assigned from outside this window; while it is null, the quit command cannot execute.
    /// </summary>
    internal Func<Task>? QuitApplicationAsync { get; set; }

    private void InitializeParityControls()
    {
        // Adds both the command binding, which handles execute and can-execute, and the key
        // gesture that raises the command.
        void Bind(System.Windows.Input.RoutedCommand command, System.Windows.Input.Key key,
            System.Windows.Input.ModifierKeys modifiers,
            Action execute, Func<bool> allowed)
        {
            CommandBindings.Add(new System.Windows.Input.CommandBinding(command,
                (_, _) => execute(), (_, args) => args.CanExecute = allowed()));
            InputBindings.Add(new System.Windows.Input.KeyBinding(command, key, modifiers));
        }
        Bind(System.Windows.Input.NavigationCommands.Refresh, System.Windows.Input.Key.F5,
            System.Windows.Input.ModifierKeys.None, () => Refresh_Click(this, new RoutedEventArgs()),
            () => model.CanInteract);
        // Ctrl+R only needs an input binding, because the Refresh command binding added for F5
        // already handles it.
        InputBindings.Add(new System.Windows.Input.KeyBinding(System.Windows.Input.NavigationCommands.Refresh,
            System.Windows.Input.Key.R, System.Windows.Input.ModifierKeys.Control));
        Bind(System.Windows.Input.ApplicationCommands.Open, System.Windows.Input.Key.O,
            System.Windows.Input.ModifierKeys.Control,
            () => Import_Click(this, new RoutedEventArgs()),
            () => model.ShowWorkspace && model.CanInteract);
        Bind(new System.Windows.Input.RoutedCommand(TranslationCatalog.Resources.Control.ToggleConnectionCommand(), typeof(MainWindow)),
            System.Windows.Input.Key.S,
            System.Windows.Input.ModifierKeys.Control | System.Windows.Input.ModifierKeys.Shift,
            async void () => await ToggleConnectionAsync(),
            () => model.ShowWorkspace && model.CanConnect && !model.CanStopConnection);
        Bind(System.Windows.Input.ApplicationCommands.Stop, System.Windows.Input.Key.OemPeriod,
            System.Windows.Input.ModifierKeys.Control,
            async void () => await Run(ClientAction.Disconnect),
            () => model.CanStopConnection);
        var quitCommand = new System.Windows.Input.RoutedCommand(
            TranslationCatalog.Resources.Control.QuitCommand(), typeof(MainWindow));
        Bind(quitCommand, System.Windows.Input.Key.Q, System.Windows.Input.ModifierKeys.Control,
            async void () =>
            {
                if (QuitApplicationAsync != null)
                    await QuitApplicationAsync();
            },
            () => QuitApplicationAsync != null);
        QuitApplicationButton.Command = quitCommand;
        SettingsSections.SelectionChanged += SettingsSections_SelectionChanged;
        ListenersSetting.TextChanged += (_, _) => QueueInlineSettingsSave(inbound: true);
        // Clicks and selection changes pass discrete, which sets a 1 ms interval. Text changes use
        // the 650 ms debounce.
        PreserveInboundPortsSetting.Click += (_, _) => QueueInlineSettingsSave(inbound: true, discrete: true);
        GeoSourcesInput.TextChanged += (_, _) => QueueInlineSettingsSave(inbound: false);
        GeoUpdateIntervalSetting.TextChanged += (_, _) => QueueInlineSettingsSave(inbound: false);
        GeoAutoUpdateSetting.SelectionChanged += (_, _) => QueueInlineSettingsSave(inbound: false,
            discrete: true);
        settingsSaveTimer.Tick += async (_, _) =>
        {
            // Instead of retrying, the tick stops the timer when the window cannot be used, a save
            // has failed, or a modal is open. Visibility and enablement changes below call
            // ResumePendingTextSettingsSave.
            if (!initialized || windowClosed || !IsVisible || !IsEnabled || settingsSaveFailed ||
                HasBlockingModal)
            {
                settingsSaveTimer.Stop();
                return;
            }
            await FlushInlineSettingsAsync();
        };
        IsVisibleChanged += (_, _) => ResumePendingTextSettingsSave();
        IsEnabledChanged += (_, _) => ResumePendingTextSettingsSave();
        model.PrepareConnectionAsync = FlushSettingsBeforeConnectAsync;
        // On close, connection preparation is cancelled and the model's hook to this window is
        // removed before the timer and editors are released.
        Closed += (_, _) =>
        {
            model.CancelConnectionPreparation();
            model.PrepareConnectionAsync = null;
            settingsSaveTimer.Stop();
            routingRulesEditor?.Dispose();
            configurationTransformsEditor?.Dispose();
            rewriteSettingsEditor?.Dispose();
        };
        InitializeWebsiteReturn();
        SynchronizeStartup();
    }

    /// <summary>
    /// Only one LoginForm and one LoginWaitingPanel exist, and they move between the account page
    /// and the startup hosts. Work happens only on the first call or when workspace visibility
    /// changes.
    /// </summary>
    private void SynchronizeStartup()
    {
        if (StartupLoginHost == null || windowClosed) return;
        var workspaceVisible = model.ShowWorkspace;
        if (startupSynchronized && workspaceWasVisible == workspaceVisible) return;
        startupSynchronized = true;
        workspaceWasVisible = workspaceVisible;
        // Every host is cleared before the controls are placed, because a WPF element can have
        // only one parent at a time and adding one that is still attached elsewhere throws.
        AccountLoginHost.Content = null;
        StartupLoginHost.Content = null;
        AccountPageBody.Children.Remove(LoginWaitingPanel);
        StartupWaitingHost.Content = null;
        if (workspaceVisible)
        {
            AccountLoginHost.Content = LoginForm;
            AccountPageBody.Children.Insert(0, LoginWaitingPanel);
            return;
        }
        StartupLoginHost.Content = LoginForm;
        StartupWaitingHost.Content = LoginWaitingPanel;
    }

    private async void ConnectionSwitch_Click(object sender, RoutedEventArgs e)
    {
        // While connected, the toggle runs at once and settings are not flushed.
        if (model.IsConnected)
        {
            await ToggleConnectionAsync();
            return;
        }
        if (model.State.Phase == ConnectionPhase.Disconnecting)
            return;
        // Connecting waits for pending settings to save. A failed save stops the connection
        // attempt.
        if (model.CanConnect && await FlushPendingSettingsAsync())
            await ToggleConnectionAsync();
    }

    /// <summary>
    /// Queues a save only on page 7 and only while no save is running. The inbound or geo pending
    /// flag is recomputed from the model's change state. Each call restarts the timer, so typing
    /// three characters 200 ms apart fires one save 650 ms after the last keystroke. A pending text
    /// save also keeps the timer running.
    /// </summary>
    private void QueueInlineSettingsSave(bool inbound, bool discrete = false)
    {
        if (!initialized || windowClosed || savingInlineSettings ||
            model.SelectedPage != 7)
            return;
        if (inbound) inboundSavePending = model.InboundSettingsHaveChanges;
        else geoSavePending = model.GeoUrlsHaveChanges;
        settingsSaveTimer.Stop();
        settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(discrete ? 1 : 650);
        if (textSavePending || inboundSavePending || geoSavePending)
            settingsSaveTimer.Start();
    }

    private async Task FlushInlineSettingsAsync()
    {
        settingsSaveTimer.Stop();
        // The flush result is ignored, and both pending flags are cleared even when a save failed.
        _ = await FlushPendingSettingsAsync();
        inboundSavePending = false;
        geoSavePending = false;
    }

    /// <summary>
    /// Installed as the model's connection preparation step. The order matters: pending edits are
    /// saved first, then the routing editors are applied. Any step returning false stops the
    /// connection.
    /// </summary>
    private async Task<bool> FlushSettingsBeforeConnectAsync(CancellationToken cancellationToken)
    {
        if (!await FlushPendingSettingsAsync(cancellationToken)) return false;
        var applied = true;
        // Routing changes are applied only while the Settings page is open and all three editors
        // exist; otherwise their contents are not part of this connection.
        if (model.ShowWorkspace && model.SelectedPage == 7 &&
            routingRulesEditor != null && configurationTransformsEditor != null &&
            rewriteSettingsEditor != null && !windowClosed)
        {
            // The && chain short-circuits, so if the routing rules flush fails, the transforms and
            // rewrite editors are not flushed.
            applied = await routingRulesEditor.FlushAsync() && await configurationTransformsEditor.FlushAsync() &&
                await rewriteSettingsEditor.FlushAsync();
        }
        return applied;
    }

    private async Task<bool> FlushPendingSettingsAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns true without saving when a save is already running or the window is closed or
        // uninitialized, so calls that overlap one another never save twice.
        if (savingInlineSettings || settingsFlushSaveTimerHeld || windowClosed || !initialized)
            return true;
        // A side is saved only when it is both queued and still different from the saved state.
        // For example, if a geo edit was reverted, geo is false and no geo save runs.
        var inbound = inboundSavePending && model.InboundSettingsHaveChanges;
        var geo = geoSavePending && model.GeoUrlsHaveChanges;
        if (!inbound && !geo)
        {
            inboundSavePending = false;
            geoSavePending = false;
            settingsFlushPending = false;
            return true;
        }
        // While savingInlineSettings is set, QueueInlineSettingsSave ignores edits.
        savingInlineSettings = true;
        settingsFlushPending = true;
        // Records whether the timer was running and stops it, so a tick cannot start a second
        // flush during the awaits below.
        settingsFlushSaveTimerHeld = settingsSaveTimer.IsEnabled;
        settingsSaveTimer.Stop();
        var succeeded = true;
        if (inbound)
        {
            // Only a saved draft counts as success: the model resets its draft once the settings
            // are applied, so changes still reported afterwards leave succeeded false.
            await model.SaveInboundSettingsAsync();
            if (!model.InboundSettingsHaveChanges)
                inboundSavePending = false;
            else succeeded = false;
        }
        if (geo)
        {
            await model.SaveGeoSourcesAsync(false);
            if (!model.GeoUrlsHaveChanges)
                geoSavePending = false;
            else succeeded = false;
        }
        savingInlineSettings = false;
        settingsFlushPending = false;
        // The held timer restarts only on the workspace's Settings page with a live,
        // initialized window; otherwise the queued save is left for the next edit or an explicit
        // flush.
        if (settingsFlushSaveTimerHeld && initialized && !windowClosed &&
            model.ShowWorkspace && model.SelectedPage == 7)
            settingsSaveTimer.Start();
        settingsFlushSaveTimerHeld = false;
        // Cancellation is checked only at the end, so a save already in progress finishes but
        // still reports false. The result is also false if, say, inbound saved but geo still had
        // changes.
        return succeeded && !cancellationToken.IsCancellationRequested;
    }

    internal async Task<bool> FlushSettingsBeforeExitAsync(bool allowDiscard = false)
    {
        // Exit is refused while a connection is active, connecting, or being prepared.
        if (model.IsConnected || model.State.Phase == ConnectionPhase.Connecting ||
            model.IsPreparingConnection)
            return false;
        settingsSaveTimer.Stop();
        // Runs before the loop, so the loop's change checks read the model after this commit.
        CommitActiveSettingsTextBox();
        while ((inboundSavePending && model.InboundSettingsHaveChanges) ||
            (geoSavePending && model.GeoUrlsHaveChanges))
        {
            // A save already running makes the flush below return true at once without saving,
            // so quitting is refused rather than spinning on the thread that save must resume on.
            if (savingInlineSettings) return false;
            // Each successful flush clears the pending flag for every side it saved, which ends
            // the loop.
            if (!await FlushPendingSettingsAsync())
            {
                // Without allowDiscard, or when the user cancels, any failed save refuses the
                // exit.
                var discard = allowDiscard && MessageBox.Show(L.T(L.DiscardUnsavedSettings), L.T(L.QuitDordatorConfirm),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
                if (discard)
                {
                    inboundSavePending = false;
                    geoSavePending = false;
                    // With initialized false, QueueInlineSettingsSave and
                    // FlushPendingSettingsAsync return early, so no save starts after the exit is
                    // approved.
                    initialized = false;
                    return true;
                }
                // Re-enables saving and clears the failure flag, then retries every 5 seconds,
                // because exit was refused and the window stays in use.
                initialized = true;
                settingsSaveFailed = false;
                settingsSaveTimer.Interval = TimeSpan.FromSeconds(5);
                settingsSaveTimer.Start();
                return false;
            }
        }
        initialized = false;
        return true;
    }

    private void ProfileImport_Click(object sender, RoutedEventArgs e)
    {
        // A new two-item menu opens below the button on every click.
        if (!CanUseHomeControl() || sender is not System.Windows.Controls.Button button) return;
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = button,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        var fromApp = L.WithText(new System.Windows.Controls.MenuItem
        {
            Header = TranslationCatalog.Resources.Control.ImportFromApp()
        }, System.Windows.Controls.MenuItem.HeaderProperty, TranslationCatalog.Resources.Control.ImportFromApp());
        var fromFile = L.WithText(new System.Windows.Controls.MenuItem
        {
            Header = TranslationCatalog.Resources.Control.ImportFromFile()
        }, System.Windows.Controls.MenuItem.HeaderProperty, TranslationCatalog.Resources.Control.ImportFromFile());
        fromApp.Click += (_, _) =>
        {
            // Permission is checked again on click, because home controls may have become unusable
            // while the menu was open.
            if (CanUseHomeControl())
                ImportWindow.CreateDialog(this, model).ShowDialog();
        };
        fromFile.Click += (_, _) =>
        {
            if (!CanUseHomeControl())
                return;
            // CheckFileExists makes the dialog accept only existing files. The file path is passed
            // to the import window as a File activation.
            var dialog = new OpenFileDialog
            {
                Title = L.T("dialog.import.file.title"),
                Filter = L.T("dialog.import.file.filter"),
                CheckFileExists = true
            };
            // Checked again after the file dialog closes, because state may have changed while it
            // was open.
            if (dialog.ShowDialog(this) == true && CanUseHomeControl())
                ImportWindow.CreateDialog(this, model,
                    new ImportActivation(ImportActivationKind.File, dialog.FileName)).ShowDialog();
        };
        menu.Items.Add(fromApp);
        menu.Items.Add(fromFile);
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private bool SelectProfileCard(object sender, out ProfileItem profile)
    {
        // On failure, profile keeps whatever TryGetProfileCard gave it and the grid selection is
        // left unchanged.
        if (!TryGetProfileCard(sender, out profile))
            return false;
        ProfilesGrid.SelectedItem = profile;
        return true;
    }
}
