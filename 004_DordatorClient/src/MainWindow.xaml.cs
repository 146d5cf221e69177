/*
 * Main application window: it builds the view model from the controller, hosts the DNS and records
 * panels, and wires grid selection tracking, timers and window events, so visibility, DPI and
 * state changes queue a refit and hiding cancels latency work. Profile-card and menu handlers act
 * only while the window is interactive and the clicked card still matches the model's profile
 * list. Text settings edits are debounced through a shared timer, and fields are resynchronized by
 * account and profile scope without overwriting user edits. Purchase details and password inputs
 * are discarded when the account identity they were captured for changes.
 */
using Emoji.Wpf;
using IcsColor = ICSharpCode.AvalonEdit.Highlighting.HighlightingColor;
using IcsFont = ICSharpCode.AvalonEdit.Highlighting.HighlightingFontStyle;
using IcsManager = ICSharpCode.AvalonEdit.Highlighting.HighlightingManager;
using IcsRule = ICSharpCode.AvalonEdit.Highlighting.HighlightingRule;
using IcsRuleSet = ICSharpCode.AvalonEdit.Highlighting.HighlightingRuleSet;
using IcsYaml = ICSharpCode.AvalonEdit.Highlighting.Xshd.HighlightingLoader;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Channels;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Interop;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    private readonly CancellationTokenSource websiteReturnLifetime =
        new CancellationTokenSource();
    private static void OpenExternalUri(Uri u) =>
        Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
    /// <summary>
    /// Defaults to shell-launching the absolute URI; as a mutable field it can be replaced with
    /// another opener.
    /// </summary>
    private Action<Uri> websiteOpener = OpenExternalUri;
    /// <summary>
    /// Debounce timer for settings saves; every text edit stops and restarts it, so a save waits
    /// for 650 ms without further typing.
    /// </summary>
    private readonly DispatcherTimer settingsSaveTimer = new()
    { Interval = TimeSpan.FromMilliseconds(650) };
    /// <summary>
    /// One 10-second tick drives both the local status handler and the ticket refresh handler
    /// attached in the constructor.
    /// </summary>
    private readonly DispatcherTimer automaticLatency = new()
    { Interval = TimeSpan.FromSeconds(10) };
    private readonly QrCodeView invitationQr = new(S.InvitationLinkQr, 148);
    /// <summary>
    /// Last selected row key per grid, taken from RowKey when a grid's selection changes.
    /// </summary>
    private readonly Dictionary<DataGrid, string> selectedRows = [];
    private string lastProfileId = S.None;

    public MainWindow(IClientController controller)
        : this(controller, AnnouncementStartupAttempt.Process) { }

    /// <summary>Build the main UI before its xaml entrypoint shows a window.</summary>
    internal MainWindow(
        IClientController controller, AnnouncementStartupAttempt announcementStartup)
    {
        // The model must exist before the component tree is loaded and bound; the hosted editors
        // and panels receive this same instance.
        model = new MainViewModel(controller);
        InitializeComponent();
        FitInitialWindow(SystemParameters.WorkArea);
        DataContext = model;
        DnsSettingsHost.Content = new Dordator.Client.UI.DnsSettingsEditor(model);
        InvitationRecordsHost.Content = new Dordator.Client.UI.RecordsPanel(model, false);
        TrafficRecordsHost.Content = new Dordator.Client.UI.RecordsPanel(model, true);
        OrdersPageSize.ItemsSource = new[] { 10, 20, 50, 100 };
        TicketsPageSize.ItemsSource = new[] { 10, 20, 50, 100 };
        // Only the tickets pager gets a default page size here; the orders pager starts with no
        // selected size.
        TicketsPageSize.SelectedItem = 20;
        UpdateTicketPaging();
        UpdateCommerce();
        quickStart = new(
            this, model, WindowRoot, WorkspaceContent, SidebarColumn,
            [HomeConnectButton, HomeModeSelector, HomeTrafficCard, ProfilesNavigation]);
        InitializeAnnouncements(controller, announcementStartup);
        LoginEmail.TextChanged += (_, _) => UpdateLoginFields();
        LoginPassword.PasswordChanged += (_, _) => UpdateLoginFields();
        UpdateLoginFields();
        InitializeNodeGroups();
        InitializeInvitationQr();
        UpdateInvitationQr();
        // An automatic mixed port shows S.None in the box rather than a number.
        PortSetting.Text = model.State.Settings.UsesAutomaticMixedPort ?
            S.None : model.State.Settings.MixedPort.ToString();
        ControllerPortSetting.Text = model.State.Settings.ControllerPort?.ToString() ??
            S.None;
        AutomationLinks.ItemsSource = new[]
        {
            new { Label = L.T(S.ConnectCopyable),
                Link = new AutomationCommand(AutomationCommandKind.Connect).ToUri() },
            new { Label = L.T(S.DisconnectCopyable),
                Link = new AutomationCommand(AutomationCommandKind.Disconnect).ToUri() },
            new { Label = L.T(L.AutomationRuleMode),
                Link = new AutomationCommand(AutomationCommandKind.Mode, DordatorNaming.ModeProxy).ToUri() }
        };
        // A key is stored only when a row is selected; clearing a selection keeps the previous
        // key.
        foreach (var grid in new[] { NodesGrid, ProfilesGrid, OrdersGrid, TicketsGrid,
                                     ConnectionsGrid })
            grid.SelectionChanged += (_, _) =>
            {
                if (grid.SelectedItem is { } item) selectedRows[grid] = RowKey(item);
            };
        model.PropertyChanged += ModelChanged;
        model.NodeSearchScopeChanged += NodeSearchBox.Clear;
        InitializeParityControls();
        automaticLatency.Tick += LocalStatusTickAsync;
        automaticLatency.Tick += TicketRefreshTickAsync;
        IsVisibleChanged += (_, _) =>
        {
            // Hiding the window cancels main latency work; showing it again queues a fresh layout
            // fit.
            if (!IsVisible)
                model.CancelMainLatency();
            else QueueWindowFit();
        };
        Loaded += (_, _) => QueueWindowFit();
        SourceInitialized += (_, _) =>
        {
            // The native handle exists only after SourceInitialized, so the message hook cannot be
            // added earlier.
            windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            windowSource?.AddHook(WindowDisplayMessage);
        };
        DpiChanged += (_, _) => QueueWindowFit();
        StateChanged += (_, _) => QueueWindowFit();
        Closing += (_, _) => model.CancelMainLatency();
    }

    /// <summary>Keep the first window inside its display work area at any scale.</summary>
    internal void FitInitialWindow(Rect workArea)
    {
        // Size is capped at 1160x780 and leaves a 24-pixel margin; a 1920x1040 work area gives
        // 1160x780 placed at Left 380, Top 130, while an 800x600 one gives 776x576 placed at Left
        // 12, Top 12.
        double width = Math.Min(1160, Math.Max(1, workArea.Width - 24)),
               height = Math.Min(780, Math.Max(1, workArea.Height - 24));
        // Minimums never exceed the fitted size; on the 800x600 example MinWidth becomes 776 and
        // MinHeight stays 520.
        MinWidth = Math.Min(900, width);
        MinHeight = Math.Min(520, height);
        Width = width;
        Height = height;
        Left = workArea.Left + (workArea.Width - width) / 2;
        Top = workArea.Top + (workArea.Height - height) / 2;
    }

    public MainViewModel ViewModel => model;

    internal QuickStartGuide Guide => quickStart;

    internal bool AutomationReady => initialized && !windowClosed && model.State.IsInitialized;

    internal Action<bool?> OverrideAutomationEnabled { get; set; }

    internal Func<string> AutomationStatus { get; set; }

    internal bool HasBlockingModal
    {
        get
        {
            // A disabled WPF window or an open quick-start overlay counts as blocked; otherwise
            // the native enabled state reports a modal owned elsewhere, and a missing handle
            // counts as not blocked.
            if (!IsEnabled || quickStart.Overlay is not null)
                return true;
            nint handle = new WindowInteropHelper(this).Handle;
            return handle != IntPtr.Zero && !IsWindowEnabled(handle);
        }
    }

    private bool TryGetProfileCard(object sender, out ProfileItem profile)
    {
        profile = null;
        // Card actions are refused unless the window is shown, enabled, initialized, not closed,
        // the model allows interaction and no guide overlay is open.
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || !model.CanInteract ||
            quickStart.Overlay is not null)
            return false;
        nint handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero || !IsWindowEnabled(handle) ||
            sender is not FrameworkElement { DataContext: ProfileItem candidate })
            return false;
        // The card's item must be the very instance in the current profile list; a card left over
        // from a replaced list fails this identity check even when its id matches.
        var current = model.State.Profiles.FirstOrDefault(p => p.Id == candidate.Id);
        if (!ReferenceEquals(current, candidate))
            return false;
        profile = current;
        return true;
    }

    private void ProfileCardUse_Click(object sender, RoutedEventArgs e)
    {
        // Using a profile that is already active does nothing.
        if (SelectProfileCard(sender, out ProfileItem profile) && !profile.IsActive)
            UseProfile_Click(sender, e);
    }

    private void ProfileCardEdit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectProfileCard(sender, out ProfileItem profile) && !profile.IsManaged)
            EditProfile_Click(sender, e);
    }

    private void ProfileCardDetection_Click(object sender, RoutedEventArgs e)
    {
        // Node detection opens only for the active, unmanaged profile whose id equals the state's
        // current profile id, and only when the model allows it.
        if (!SelectProfileCard(sender, out ProfileItem profile) || !profile.IsActive ||
            profile.IsManaged || profile.Id != model.State.ProfileId ||
            !model.CanOpenNodeDetection)
            return;
        new NodeDetectionWindow(this, model).ShowDialog();
    }

    private void ProfileCardDelete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectProfileCard(sender, out ProfileItem profile) && !profile.IsManaged)
            DeleteProfile_Click(sender, e);
    }

    private void ProfileCardMenu_Click(object sender, RoutedEventArgs e)
    {
        if (!SelectProfileCard(sender, out ProfileItem profile) || profile.IsManaged ||
            sender is not Button button)
            return;
        // A fresh menu is built on every click and attached to the button, so its items reflect
        // the profile state at click time.
        var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };

        void AddItem(string key, string header, RoutedEventHandler click, bool visible,
                     bool enabled)
        {
            // Items that are not visible are left out entirely; enabled false keeps them shown but
            // greyed out.
            if (!visible) return;
            var item = new MenuItem { Header = header, Tag = key, IsEnabled = enabled };
            item.Click += click;
            menu.Items.Add(item);
        }

        // The header switches to the updating text while this profile id is in the refreshing set;
        // the item stays enabled either way.
        AddItem(S.UpdateProfile,
            model.State.RefreshingProfileIds.Contains(profile.Id) ?
                L.T(S.UpdatingProfile) : L.T(S.UpdateProfile),
            ProfileCardUpdate_Click, profile.CanRefresh, true);
        AddItem(S.EditProfile, L.T(S.EditProfile), ProfileCardEdit_Click,
            !profile.IsManaged, true);
        AddItem(S.EditNodes, L.T(S.EditNodes), OnProfileSelectionChanged,
            profile.IsActive && !profile.IsManaged, true);
        // The add-node header follows the profile's node source editor, falling back to the
        // generic add-node text for any other value.
        string addNodeHeader =
            profile.NodeSourceEditor == S.NodeSourceManual ? L.T(S.NodeSourceManual) :
            profile.NodeSourceEditor == S.NodeSourceImport ? L.T(S.NodeSourceImport) :
            L.T(S.AddNode);
        AddItem(S.AddNodeItem, addNodeHeader, ProfileCardEditClick,
            profile.IsActive && !profile.IsManaged,
            ProfileEditorWindow.Editable(model, profile.Id));
        AddItem(S.NodeDetection, L.T(S.NodeDetection), ProfileCardDetection_Click,
            profile.IsActive && !profile.IsManaged, model.CanOpenNodeDetection);
        AddItem(S.ExportProfile, L.T(S.ExportProfile), OnEditProfile,
            !profile.IsManaged, true);
        if (!profile.IsManaged)
            AddItem(S.DeleteProfileItem, L.T(S.DeleteProfile), ProfileCardDelete_Click,
                true, ProfileEditorWindow.Editable(model, profile.Id));
        button.ContextMenu = menu;
        menu.IsOpen = true;
    }

    internal void CloseProxyRecoveryForApplicationExit() =>
        proxyRecoveryWindow?.CloseForApplicationExit();

    private void ProxyRecovery_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a recovery window is open is ignored, as is any click while a modal
        // blocks the window.
        if (!initialized || windowClosed || !IsVisible || !IsEnabled || HasBlockingModal ||
            !model.CanOpenProxyRecovery || proxyRecoveryWindow is not null)
            return;
        // The two callbacks build inspect and end requests, the end request carrying the ticket as
        // its secret; the predicate reports whether the recovery dialog may stay alive.
        var recovery = new ProxyRecoveryWindow(
            this,
            token => model.PrepareProxyRecoveryAsync(
                new ClientRequest(ClientAction.InspectProxyRecovery), token),
            (ticket, token) => model.PrepareProxyRecoveryAsync(
                new ClientRequest(ClientAction.EndProxyRecovery) { Secret = ticket }, token),
            () => !windowClosed && IsVisible && model.ProxyRecoveryLifetimeActive,
            model.ProxyRecoveryLifetime);
        proxyRecoveryWindow = recovery;
        // The finally block clears the field even if the dialog throws, so a later click can open
        // recovery again.
        try
        {
            recovery.ShowDialog();
        }
        finally
        {
            proxyRecoveryWindow = null;
        }
    }

    internal PurchaseDetailsView PurchaseDetails => purchaseDetails;

    /// <summary>
    /// Requires selected page index 3, an authenticated account and no blocking modal.
    /// </summary>
    private bool CanUsePurchasePage() =>
        initialized && !windowClosed && IsVisible && !HasBlockingModal &&
        model.SelectedPage == 3 && model.State.IsAuthenticated;

    private void PurchasePageModelChanged(object sender, PropertyChangedEventArgs e)
    {
        // Does nothing until purchase details have captured an identity; any change of page,
        // authentication, email or automation identity afterwards closes them.
        if (purchaseIdentity is null) return;
        if (model.SelectedPage != 3 || !model.State.IsAuthenticated ||
            model.State.Email != purchaseAccount ||
            model.State.AutomationAccountIdentity != purchaseIdentity)
            ClosePurchaseDetails();
    }

    private void ClosePurchaseDetails()
    {
        // The revision is incremented before the captured account and identity are cleared.
        purchaseNavigationRevision++;
        purchaseAccount = purchaseIdentity = null;
        RetirePurchaseDetails();
    }

    private void RetirePurchaseDetails()
    {
        // Disposes the details view before detaching it, then shows the plan catalog again
        // scrolled to the top.
        purchaseDetails?.Dispose();
        purchaseDetails = null;
        PurchaseDetailsHost.Content = null;
        PurchaseDetailsHost.Visibility = Visibility.Collapsed;
        PlanCatalogContent.Visibility = Visibility.Visible;
        PlansPageScroll.ScrollToTop();
    }

    private void SynchronizeSecurityFields()
    {
        string identity = model.State.AutomationAccountIdentity;
        // Fields are cleared only when the automation identity changes, so typed passwords never
        // carry over to another account.
        if (securityAccount == identity) return;
        securityAccount = identity;
        ClearSecurityFields();
    }

    private void ClearSecurityFields()
    {
        CurrentPasswordInput.Clear();
        NewPasswordInput.Clear();
        ConfirmPasswordInput.Clear();
        SecurityStatus.Text = S.None;
    }

    private void ThemeSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the current mode is ignored; a failed mode change is reported as an error
        // without reverting the box.
        if (!initialized || windowClosed || sender is not ComboBox box ||
            box.SelectedValue is not string mode || mode == ClientTheme.Instance.Mode)
            return;
        if (!ClientTheme.Instance.SetMode(mode))
            model.ShowError(L.T(S.ThemeChangeFailed));
    }

    /// <summary>
    /// Pairs each text box with the text it should show for the given settings;
    /// RefreshTextSettingsFields matches baseline and current entries by index, so both calls must
    /// keep this order.
    /// </summary>
    private (TextBox Field, string Value)[] TextSettingFields(ClientSettings settings) =>
    [
        (PortSetting, settings.UsesAutomaticMixedPort ?
            S.None : settings.MixedPort.ToString()),
        (ControllerPortSetting, settings.ControllerPort?.ToString() ?? S.None)
    ];

    private Task<bool> RunTextSettingsWriteAsync(ClientSettings settings)
    {
        var state = model.State;
        // The pending write task is kept in textSettingsWrite, and the expected automation context
        // is captured from the state at call time.
        return textSettingsWrite = model.RunAsync(
            new ClientRequest(ClientAction.ApplySettings)
            {
                Settings = settings,
                ExpectedAutomationContext = AutomationContext.CaptureLocalSettings(state)
            }, default);
    }

    /// <summary>
    /// True when any box's text differs from what the current settings would display.
    /// </summary>
    private bool TextSettingsHaveChanges =>
        TextSettingFields(model.State.Settings).Any(x => x.Field.Text != x.Value);

    private void TextSetting_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Edits made by RefreshTextSettingsFields set synchronizingTextSettings and are ignored
        // here, so programmatic updates never schedule a save.
        if (!initialized || windowClosed || synchronizingTextSettings) return;
        textSavePending = TextSettingsHaveChanges;
        settingsSaveTimer.Stop();
        settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(650);
        // The timer restarts if any of the text, inbound or geo saves is pending, so clearing a
        // text edit does not cancel the other pending saves.
        if (textSavePending || inboundSavePending || geoSavePending)
            settingsSaveTimer.Start();
    }

    private void ResumePendingTextSettingsSave()
    {
        // Restarts a full 650 ms wait only for a pending text save while the window is visible and
        // enabled.
        if (windowClosed || !textSavePending || !IsVisible || !IsEnabled) return;
        settingsSaveTimer.Stop();
        settingsSaveTimer.Interval = TimeSpan.FromMilliseconds(650);
        settingsSaveTimer.Start();
    }

    private void RefreshTextSettingsFields(bool scopeOnly = false)
    {
        var state = model.State;
        // The scope includes the active profile's revision, but a scope change is detected from
        // the identity and profile id alone.
        var scope = (state.AutomationAccountIdentity, state.ProfileId,
            state.Profiles.FirstOrDefault(p => p.Id == state.ProfileId)?.Revision ?? S.None);
        bool scopeChanged = textSettingsScope is not { } previous ||
            previous.Item1 != scope.Item1 || previous.Item2 != scope.Item2;
        textSettingsScope = scope;
        // With scopeOnly, an unchanged scope skips refreshing the fields; the stored scope is
        // still updated.
        if (scopeOnly && !scopeChanged) return;
        var baseline = TextSettingFields(textSettingsBaseline ?? state.Settings);
        var current = TextSettingFields(state.Settings);
        synchronizingTextSettings = true;
        try
        {
            // A box is overwritten only on a scope change, without a baseline, or when it still
            // shows the old baseline; if the baseline port was 7890, the user typed 7891 and
            // settings now say 7892, the box keeps 7891, but an untouched box moves to 7892.
            for (int i = 0; i < current.Length; i++)
                if (scopeChanged || textSettingsBaseline is null ||
                    current[i].Field.Text == baseline[i].Value)
                    current[i].Field.Text = current[i].Value;
        }
        finally
        {
            synchronizingTextSettings = false;
        }
        // Switching scope discards any pending text save, because the typed values belonged to the
        // previous account or profile.
        if (scopeChanged) textSavePending = false;
        // The new settings become the baseline for detecting user edits on the next refresh.
        textSettingsBaseline = state.Settings;
    }

    private void PortableSettings_Click(object sender, RoutedEventArgs e)
    {
        // Settings dialogs open only when CanUseHomeControl allows it.
        if (CanUseHomeControl())
            new PortableSettingsWindow(this, model, null, null).ShowDialog();
    }

    private void FolderSync_Click(object sender, RoutedEventArgs e)
    {
        if (CanUseHomeControl())
            new FolderSyncWindow(this, model, null).ShowDialog();
    }

    private void LocalAutomationSettings_Click(object sender, RoutedEventArgs e)
    {
        if (CanUseHomeControl())
            AutomationSettingsWindow.CreateDialog(
                this, model, OverrideAutomationEnabled, AutomationStatus).ShowDialog();
    }

    private void CopyAutomationLink_Click(object sender, RoutedEventArgs e)
    {
        if (!CanUseHomeControl() || sender is not FrameworkElement { Tag: string link })
            return;
        try
        {
            // The tag is parsed and serialized again, so the clipboard receives the parser's URI
            // form; only clipboard ExternalException is caught and reported.
            Clipboard.SetText(AutomationCommandParser.Parse(link).ToUri());
            model.ShowMessage(L.T(S.AutomationLinkCopied));
        }
        catch (ExternalException)
        {
            model.ShowError(L.T(S.ClipboardUnavailable));
        }
    }
}
