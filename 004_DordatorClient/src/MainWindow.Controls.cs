/*
 * Declares every named control of the main window as a read-only field, and builds the visual tree
 * from them in InitializeComponent, which binds them to the view model in model and wires their
 * handlers. Eight pages share one Grid cell, and a PropertyChanged handler on model collapses
 * every page except the one at SelectedPage. The startup screen and the workspace switch through
 * their own visibility bindings, while the notice banners dock above both. InitializeComponent
 * reads model as soon as it runs, so model must already be set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds WorkspaceContent, StartupRoot and SuccessBurst in the same cell, added in that order.
    /// The startup screen therefore draws over the workspace, and SuccessBurst draws over both.
    /// </summary>
    internal readonly Grid WindowRoot = new();
    /// <summary>
    /// Its two columns are SidebarColumn for the sidebar stack and a star column for the banners
    /// and pages. It is visible while ShowWorkspace is true.
    /// </summary>
    internal readonly Grid WorkspaceContent = new();
    /// <summary>
    /// Kept as a field because it is the first column of WorkspaceContent. The workspace area is
    /// placed in column 1 next to it, so widths can be changed on this instance without rebuilding
    /// the grid.
    /// </summary>
    internal readonly ColumnDefinition SidebarColumn = new();
    /// <summary>
    /// Holds one item per entry of S.Pages. Its selected index is two-way bound to SelectedPage, so
    /// choosing an entry switches the page, and a change of SelectedPage moves the selection.
    /// </summary>
    internal readonly ListBox Navigation = new();
    /// <summary>
    /// Used as the navigation item at index 2 in place of a new item, so this entry can be reached
    /// by name.
    /// </summary>
    internal readonly ListBoxItem ProfilesNavigation = new();
    /// <summary>
    /// Shares Language_Click with StartupLanguageButton.
    /// </summary>
    internal readonly Button LanguageButton = new();
    /// <summary>
    /// Shares CheckUpdates_Click with StartupUpdateButton and the button on the about tab.
    /// </summary>
    internal readonly Button WorkspaceUpdateButton = new();
    /// <summary>
    /// Shares ProxyRecovery_Click with ProxyRecoverySettingsEntry and a startup-screen button, so
    /// all three entries open the same flow.
    /// </summary>
    internal readonly Button ProxyRecoveryErrorEntry = new();
    /// <summary>
    /// Sits in the banners stack docked above the pages and shows DnsListenerIssueText while
    /// HasDnsListenerIssue is true.
    /// </summary>
    internal readonly Border DnsListenerIssueBanner = new();
    internal readonly Border SystemProxyIssueBanner = new();
    /// <summary>
    /// Its label comes from SystemProxyRetryLabel, and it is shown while ShowSystemProxyRetry is
    /// true. Because it sits inside SystemProxyIssueBanner, it is also hidden whenever that banner
    /// is.
    /// </summary>
    internal readonly Button SystemProxyRetryButton = new();

    /// <summary>
    /// One of eight pages placed in the same cell of an unnamed Grid. They overlap unless the ones
    /// not shown are hidden.
    /// </summary>
    internal readonly StackPanel HomeContent = new();
    internal readonly Button CheckInButton = new();
    internal readonly Button GiftCardButton = new();
    /// <summary>
    /// Offers the rule, global and direct modes. SynchronizePages sets its selection from the
    /// applied mode, so the selection is not bound.
    /// </summary>
    internal readonly ListBox HomeModeSelector = new();
    /// <summary>
    /// Its content is HomeConnectText, which is bound to HomeConnectLabel.
    /// </summary>
    internal readonly Button HomeConnectButton = new();
    internal readonly TextBlock HomeConnectText = new();
    /// <summary>
    /// Lays out the download total, the upload total and the connection count as three equal cells.
    /// </summary>
    internal readonly UniformGrid HomeTrafficCard = new();
    internal readonly TextBlock HomeDownloadTotal = new();
    internal readonly TextBlock HomeUploadTotal = new();
    internal readonly TextBlock HomeConnectionCount = new();
    /// <summary>
    /// Raises TargetUpdated as well as SelectionChanged, so a change to its bound items reaches
    /// HomeProfile_ItemsUpdated.
    /// </summary>
    internal readonly ComboBox HomeProfileSelector = new();
    internal readonly TextBlock HomeControllerAddress = new();

    internal readonly ContentControl NodeGroupHeaderHost = new();
    internal readonly ContentControl NodeRangeHost = new();
    /// <summary>
    /// Two-way bound to NodeSearch and written on every keystroke. NodesGrid shows FilteredNodes.
    /// </summary>
    internal readonly TextBox NodeSearchBox = new();
    /// <summary>
    /// Wraps NodesGrid. It fills the remaining space of the nodes DockPanel because it is added
    /// after the docked toolbar.
    /// </summary>
    internal readonly Grid NodeGroupsScrollViewport = new();
    /// <summary>
    /// Read-only, with four text columns and a column of edit and delete buttons whose Tag is the
    /// row's node. A double-click goes to NodeCards_DoubleClick.
    /// </summary>
    internal readonly DataGrid NodesGrid = new();

    /// <summary>
    /// Docked at the top above the update-all button, and ProfilesGrid fills the remaining space.
    /// </summary>
    internal readonly Button ProfileImportButton = new();
    /// <summary>
    /// Bound to OrderedProfiles. Its button column passes the row's profile in Tag to
    /// ProfileCardUse_Click or ProfileCardMenu_Click.
    /// </summary>
    internal readonly DataGrid ProfilesGrid = new();

    internal readonly ScrollViewer PlansPageScroll = new();
    internal readonly StackPanel PlanCatalogContent = new();
    internal readonly Grid PlanCatalogHeader = new();
    internal readonly StackPanel PlanPurchaseSteps = new();
    /// <summary>
    /// Offers the two monthly categories, and a change of selection runs PlanCategory_Changed.
    /// </summary>
    internal readonly ListBox PlanCategory = new();
    /// <summary>
    /// Shares one item template with ResetPlansList, in which each row's create-order button passes
    /// the plan in Tag to OpenSelectedNode.
    /// </summary>
    internal readonly ItemsControl PlansList = new();
    internal readonly TextBlock PlanCategoryEmpty = new();
    internal readonly Expander ResetPlansSection = new();
    internal readonly ItemsControl ResetPlansList = new();
    internal readonly ContentControl PurchaseDetailsHost = new();

    internal readonly ScrollViewer InvitationPageScroll = new();
    internal readonly StackPanel GuestInvitationPrompt = new();
    /// <summary>
    /// Holds InvitationRateValue and is shown while ShowInvitationContent is true.
    /// </summary>
    internal readonly Border InvitationRewardBanner = new();
    internal readonly TextBlock InvitationRateValue = new();
    internal readonly ItemsControl InvitationStatisticsList = new();
    internal readonly Button CreateInvitationButton = new();
    /// <summary>
    /// Holds the QR host, the link text and the copy button, and is shown while HasInvite is true.
    /// </summary>
    internal readonly Border InvitationLinkCard = new();
    internal readonly StackPanel InvitationQrHost = new();
    internal readonly TextBlock InvitationQrDescription = new();
    /// <summary>
    /// Bound one-way to State.InviteUrl, so edits made in the box are not written back.
    /// </summary>
    internal readonly TextBox InvitationLinkText = new();
    internal readonly ContentControl InvitationRecordsHost = new();

    internal readonly ScrollViewer AccountPageScroll = new();
    internal readonly StackPanel AccountPageBody = new();
    internal readonly Border LoginWaitingPanel = new();
    internal readonly TextBlock LoginWaitingStatus = new();
    internal readonly Button StopLoginWaitingButton = new();
    /// <summary>
    /// Shown while ShowGuestAccount is true. Its sign-in button runs GoAccount_Click.
    /// </summary>
    internal readonly StackPanel GuestAccountPrompt = new();
    internal readonly ContentControl AccountLoginHost = new();
    /// <summary>
    /// Shown while ShowLoginForm is true and placed as the content of AccountLoginHost.
    /// </summary>
    internal readonly StackPanel LoginForm = new();
    internal readonly StackPanel LoginFields = new();
    internal readonly TextBox LoginEmail = new();
    internal readonly TextBlock LoginEmailHint = new();
    /// <summary>
    /// Pressing a key here runs Password_KeyDown.
    /// </summary>
    internal readonly PasswordBox LoginPassword = new();
    internal readonly CheckBox RememberLoginSetting = new();
    internal readonly Button LoginSubmitButton = new();
    internal readonly ContentControl AuthenticationCardHost = new();
    /// <summary>
    /// A click runs OnAccountSectionChanged, while switching tabs runs AccountSegmentChanged.
    /// </summary>
    internal readonly Button AccountRefreshButton = new();
    /// <summary>
    /// Shown while IsAuthenticated is true.
    /// </summary>
    internal readonly TabControl AccountSections = new();
    internal readonly ItemsControl AccountOverviewDetails = new();
    /// <summary>
    /// The only account tab kept as a field. In AccountSections it sits at index 1, after the
    /// overview tab and before the wallet, traffic, tickets and security tabs at indices 2 to 5.
    /// </summary>
    internal readonly TabItem AccountOrdersTab = new();
    internal readonly ComboBox OrdersFilter = new();
    internal readonly TextBlock OrdersCount = new();
    /// <summary>
    /// Its columns are generated from State.Orders. A double-click runs Orders_DoubleClick.
    /// </summary>
    internal readonly DataGrid OrdersGrid = new();
    internal readonly Button PreviousOrders = new();
    internal readonly TextBlock OrdersPageLabel = new();
    internal readonly Button NextOrders = new();
    internal readonly ComboBox OrdersPageSize = new();
    internal readonly TextBox WalletDepositAmount = new();
    internal readonly ContentControl TrafficRecordsHost = new();
    internal readonly DataGrid TicketsGrid = new();
    /// <summary>
    /// Runs TicketPageClick, while NextTickets runs TicketNextButton_Click.
    /// </summary>
    internal readonly Button PreviousTickets = new();
    internal readonly TextBlock TicketsPageLabel = new();
    internal readonly Button NextTickets = new();
    internal readonly ComboBox TicketsPageSize = new();
    internal readonly PasswordBox CurrentPasswordInput = new();
    internal readonly PasswordBox NewPasswordInput = new();
    internal readonly PasswordBox ConfirmPasswordInput = new();
    internal readonly TextBlock SecurityStatus = new();

    /// <summary>
    /// Row 0 is auto-sized for the toolbar. Row 1 takes the remaining height for
    /// ConnectionsSurface, which is moved there by Grid.SetRow.
    /// </summary>
    internal readonly Grid ConnectionsContent = new();
    internal readonly Button CloseAllConnectionsButton = new();
    /// <summary>
    /// Bound to HomeConnectionCount, the same value the home page shows.
    /// </summary>
    internal readonly TextBlock ConnectionsCountLabel = new();
    internal readonly TextBox ConnectionSearchBox = new();
    internal readonly Border ConnectionsSurface = new();
    /// <summary>
    /// Its columns are generated, plus a close button column whose Tag is the row's connection.
    /// </summary>
    internal readonly DataGrid ConnectionsGrid = new();

    /// <summary>
    /// Tab indices follow insertion order: general 0, connection 1, DNS 2, routing 3, inbound 4,
    /// transforms 5, resources 6, rewrite 7, automation 8, about 9.
    /// </summary>
    internal readonly TabControl SettingsSections = new();
    /// <summary>
    /// Its selection is set once from ClientTheme.Instance.Mode and is not bound afterwards.
    /// </summary>
    internal readonly ComboBox ThemeSetting = new();
    /// <summary>
    /// Bound one-way to State.Settings.StartAtLogin, so the box follows the applied setting and a
    /// click saves through SettingChanged.
    /// </summary>
    internal readonly CheckBox StartupSetting = new();
    internal readonly CheckBox TraySetting = new();
    internal readonly Button QuitApplicationButton = new();
    /// <summary>
    /// Handles TextChanged, LostFocus and KeyDown, while ControllerPortSetting handles only
    /// TextChanged and LostFocus.
    /// </summary>
    internal readonly TextBox PortSetting = new();
    internal readonly CheckBox LanSetting = new();
    internal readonly Expander ControllerPortDetails = new();
    /// <summary>
    /// Placed inside ControllerPortDetails, so it is shown only while that expander is open.
    /// </summary>
    internal readonly TextBox ControllerPortSetting = new();
    internal readonly CheckBox Ipv6Setting = new();
    /// <summary>
    /// Shares ConnectionSwitch_Changed with TunSetting, while the other check boxes save through
    /// SettingChanged.
    /// </summary>
    internal readonly CheckBox SystemProxySetting = new();
    /// <summary>
    /// Offers the same modes as HomeModeSelector, and SynchronizePages also sets its selection.
    /// </summary>
    internal readonly ComboBox ModeSetting = new();
    internal readonly CheckBox AutoReconnectSetting = new();
    internal readonly CheckBox RestoreConnectionSetting = new();
    /// <summary>
    /// Bound one-way to TunSwitchOn.
    /// </summary>
    internal readonly CheckBox TunSetting = new();
    /// <summary>
    /// The install, prefer-ordinary-proxy and refresh buttons all raise HomeActionAsync, which
    /// tells them apart by the action in their Tag.
    /// </summary>
    internal readonly Button InstallTunServiceButton = new();
    internal readonly Button PreferOrdinaryProxyButton = new();
    internal readonly Button RefreshTunServiceButton = new();
    internal readonly ContentControl DnsSettingsHost = new();
    internal readonly ContentControl RoutingRulesHost = new();
    internal readonly CheckBox PreserveInboundPortsSetting = new();
    /// <summary>
    /// Accepts line breaks and is two-way bound to ListenersDraft. SaveInboundSettingsButton saves
    /// it through Inbound_Save_Indexed.
    /// </summary>
    internal readonly TextBox ListenersSetting = new();
    internal readonly Button SaveInboundSettingsButton = new();
    internal readonly ContentControl ConfigurationTransformsHost = new();
    /// <summary>
    /// Its selected index is two-way bound to GeoAutoUpdateChoice.
    /// </summary>
    internal readonly ComboBox GeoAutoUpdateSetting = new();
    internal readonly TextBox GeoUpdateIntervalSetting = new();
    /// <summary>
    /// Accepts line breaks and is two-way bound to GeoUrlsDraft.
    /// </summary>
    internal readonly TextBox GeoSourcesInput = new();
    internal readonly Button GeoSaveSources = new();
    /// <summary>
    /// Runs UpdateGeoSources_Click, while GeoSaveSources runs SaveGeoSources_Click.
    /// </summary>
    internal readonly Button GeoUpdateSources = new();
    internal readonly ContentControl RewriteSettingsHost = new();
    /// <summary>
    /// Each row shows its Label, and the copy button passes the row's Link in Tag.
    /// </summary>
    internal readonly ItemsControl AutomationLinks = new();
    /// <summary>
    /// Its value is bound one-way to State.Settings.LogLevel, and a change runs
    /// LogLevelSetting_Changed.
    /// </summary>
    internal readonly ComboBox LogLevelSetting = new();
    internal readonly Button ProxyRecoverySettingsEntry = new();

    /// <summary>
    /// Shown while ShowStartup is true and added to WindowRoot after WorkspaceContent.
    /// </summary>
    internal readonly ScrollViewer StartupRoot = new();
    internal readonly StackPanel StartupContent = new();
    internal readonly ContentControl StartupWaitingHost = new();
    /// <summary>
    /// Holds StartupStatusText, StartupRefreshButton, a sign-out button and a restore-proxy button.
    /// </summary>
    internal readonly StackPanel StartupStatusPanel = new();
    internal readonly ContentControl StartupLoginHost = new();
    internal readonly Button StartupLanguageButton = new();
    internal readonly Button StartupUpdateButton = new();
    /// <summary>
    /// Shares Support_Click with the sidebar and overview support buttons.
    /// </summary>
    internal readonly Button StartupSupportButton = new();

    /// <summary>
    /// Added last to WindowRoot so it sits on top of every page and of the startup screen.
    /// </summary>
    internal readonly Dordator.Client.UI.SuccessCelebration SuccessBurst = new();

    /// <summary>
    /// Builds the whole visual tree in code and wires every handler before the tree is assigned to
    /// Content. Children of each Grid or StackPanel render in the order they are added, so changing
    /// the order of the Fill calls changes stacking and layout.
    /// </summary>
    private void InitializeComponent()
    {
        Loaded += Window_Loaded;
        Closed += Window_Closed;

        static Button CreateButton(string text, RoutedEventHandler click)
        {
            var button = new Button { Content = text };
            button.Click += click;
            return button;
        }

        static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            foreach (var child in children)
            {
                panel.Children.Add(child);
            }
            return panel;
        }

        static StackPanel Stack(params UIElement[] children) => Fill(new StackPanel(), children);

        // A binding to the view model, the window's DataContext; a two-way one writes its draft as
        // it is typed or chosen.
        static void Bind(FrameworkElement target, DependencyProperty property, string path, bool twoWay = false) =>
            target.SetBinding(property, new Binding(path)
            {
                Mode = twoWay ? BindingMode.TwoWay : BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

        // Shows the element only while the view model's flag at path is true.
        static void ShowWhile(FrameworkElement target, string path) =>
            target.SetBinding(VisibilityProperty, new Binding(path) { Converter = new BooleanToVisibilityConverter() });

        static TextBlock BoundText(string path)
        {
            var text = new TextBlock();
            Bind(text, TextBlock.TextProperty, path);
            return text;
        }

        // A read-only grid with the given text columns; none given, one column a property.
        static void Columns(DataGrid grid, params string[] paths)
        {
            grid.IsReadOnly = true;
            grid.AutoGenerateColumns = paths.Length == 0;
            foreach (var path in paths)
                grid.Columns.Add(new DataGridTextColumn { Header = path, Binding = new Binding(path) });
        }

        // A row's or list item's texts, then its buttons; each button has the item as its
        // DataContext and in its Tag the item, or the item's value at tagPath.
        static DataTemplate ItemTemplate(string? tagPath, string[] textPaths, params (string Label, RoutedEventHandler Click)[] buttons)
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            foreach (var path in textPaths)
            {
                var text = new FrameworkElementFactory(typeof(TextBlock));
                text.SetBinding(TextBlock.TextProperty, new Binding(path));
                panel.AppendChild(text);
            }
            foreach (var (label, click) in buttons)
            {
                var button = new FrameworkElementFactory(typeof(Button));
                button.SetValue(ContentControl.ContentProperty, L.T(label));
                button.SetBinding(TagProperty, tagPath is null ? new Binding() : new Binding(tagPath));
                button.AddHandler(ButtonBase.ClickEvent, click);
                panel.AppendChild(button);
            }
            return new DataTemplate { VisualTree = panel };
        }

        string[] modes = [ProxyMode.Rule, ProxyMode.Global, ProxyMode.Direct];

        // Sidebar and workspace chrome
        // One entry a page, in the order the pages are added below (the profiles entry is the quick
        // start's target); the selection is the view model's page.
        for (int page = 0; page < S.Pages.Length; page++)
        {
            var entry = page == 2 ? ProfilesNavigation : new ListBoxItem();
            entry.Content = L.T(S.Pages[page]);
            Navigation.Items.Add(entry);
        }
        Bind(Navigation, Selector.SelectedIndexProperty, nameof(MainViewModel.SelectedPage), twoWay: true);
        LanguageButton.Content = L.T("Language");
        LanguageButton.Click += Language_Click;
        WorkspaceUpdateButton.Content = L.T(L.Key.CheckUpdates);
        WorkspaceUpdateButton.Click += CheckUpdates_Click;
        var sidebar = Stack(
            Navigation,
            CreateButton(L.T("Sidebar"), ToggleSidebar_Click),
            LanguageButton,
            WorkspaceUpdateButton,
            CreateButton(L.T("Announcements"), Announcements_Click),
            CreateButton(L.T("Support"), Support_Click));

        ProxyRecoveryErrorEntry.Content = L.T("Restore the system proxy");
        ProxyRecoveryErrorEntry.Click += ProxyRecovery_Click;
        ShowWhile(ProxyRecoveryErrorEntry, nameof(MainViewModel.ShowProxyRecoveryErrorEntry));
        // A job's error, or its message after its glyph, each only while it has text.
        var errorText = BoundText(nameof(MainViewModel.Error));
        ShowWhile(errorText, nameof(MainViewModel.HasError));
        var messageText = BoundText(nameof(MainViewModel.Message));
        var messageLine = Fill(new StackPanel { Orientation = Orientation.Horizontal }, BoundText(nameof(MainViewModel.MessageGlyph)), messageText);
        ShowWhile(messageLine, nameof(MainViewModel.HasMessage));
        var ordinaryProxyEntry = CreateButton(L.T("Use the ordinary proxy once"), OrdinaryProxyOnce_Click);
        ShowWhile(ordinaryProxyEntry, nameof(MainViewModel.ShowOrdinaryProxyEntry));
        var proxyErrorBanner = new Border
        {
            Child = Stack(errorText, messageLine, CreateButton(L.T("Dismiss"), Dismiss_Click), ordinaryProxyEntry, ProxyRecoveryErrorEntry)
        };
        var accountNodesBanner = new Border
        {
            Child = Stack(BoundText(nameof(MainViewModel.AccountNodeSyncStatus)), CreateButton(L.T("Dismiss"), Dismiss_Click), CreateButton(L.T("Retry"), RetryAccountNodes_Click))
        };
        ShowWhile(accountNodesBanner, nameof(MainViewModel.ShowAccountNodeRetry));
        DnsListenerIssueBanner.Child = BoundText(nameof(MainViewModel.DnsListenerIssueText));
        ShowWhile(DnsListenerIssueBanner, nameof(MainViewModel.HasDnsListenerIssue));
        Bind(SystemProxyRetryButton, ContentControl.ContentProperty, nameof(MainViewModel.SystemProxyRetryLabel));
        ShowWhile(SystemProxyRetryButton, nameof(MainViewModel.ShowSystemProxyRetry));
        SystemProxyRetryButton.Click += RetrySystemProxy_Click;
        SystemProxyIssueBanner.Child = Stack(BoundText(nameof(MainViewModel.SystemProxyIssueText)), SystemProxyRetryButton);
        ShowWhile(SystemProxyIssueBanner, nameof(MainViewModel.HasSystemProxyIssue));
        var banners = Stack(accountNodesBanner, DnsListenerIssueBanner, SystemProxyIssueBanner);
        // The controller's notice, while it has text.
        var noticeText = BoundText(nameof(MainViewModel.StartupNoticeText));

        // Home
        CheckInButton.Content = L.T("Check in");
        CheckInButton.Click += CheckIn_Click;
        GiftCardButton.Content = L.T("Redeem a gift card");
        GiftCardButton.Click += (_, _) => UI.GiftCardWindow.Open(this, model);
        HomeModeSelector.ItemsSource = modes;
        HomeModeSelector.SelectionChanged += HomeMode_SelectionChanged;
        HomeConnectButton.Content = HomeConnectText;
        Bind(HomeConnectText, TextBlock.TextProperty, nameof(MainViewModel.HomeConnectLabel));
        HomeConnectButton.Click += ConnectionSwitch_Click;
        Fill(HomeTrafficCard, HomeDownloadTotal, HomeUploadTotal, HomeConnectionCount);
        Bind(HomeConnectionCount, TextBlock.TextProperty, nameof(MainViewModel.HomeConnectionCount));
        Bind(HomeDownloadTotal, TextBlock.TextProperty, "State.DownloadTotal");
        Bind(HomeUploadTotal, TextBlock.TextProperty, "State.UploadTotal");
        Bind(HomeControllerAddress, TextBlock.TextProperty, nameof(MainViewModel.HomeControllerAddress));
        HomeProfileSelector.DisplayMemberPath = nameof(ProfileItem.Name);
        HomeProfileSelector.SelectedValuePath = nameof(ProfileItem.Id);
        HomeProfileSelector.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("State.Profiles") { NotifyOnTargetUpdated = true });
        Bind(HomeProfileSelector, Selector.SelectedValueProperty, "State.ProfileId");
        HomeProfileSelector.TargetUpdated += HomeProfile_ItemsUpdated;
        HomeProfileSelector.SelectionChanged += HomeProfileSelector_SelectionChanged;
        Fill(HomeContent,
            CreateButton(L.T("Account"), GoAccount_Click),
            CheckInButton,
            GiftCardButton,
            HomeModeSelector,
            HomeConnectButton,
            HomeTrafficCard,
            HomeProfileSelector,
            CreateButton(L.T("Import"), Import_Click),
            CreateButton(L.T(S.Pages[1]), GoNodes_Click),
            HomeControllerAddress,
            CreateButton(L.T(S.Pages[7]), GoSettings_Click));

        // Nodes
        Columns(NodesGrid, nameof(NodeItem.DisplayName), nameof(NodeItem.NodeSubtitle), nameof(NodeItem.DelayLabel), nameof(NodeItem.StateLabel));
        NodesGrid.Columns.Add(new DataGridTemplateColumn
        {
            CellTemplate = ItemTemplate(null, [], (S.EditNode, NodeCardEdit_Click), (S.DeleteNode, NodeCardDelete_Click))
        });
        Bind(NodesGrid, ItemsControl.ItemsSourceProperty, nameof(MainViewModel.FilteredNodes));
        Bind(NodeSearchBox, TextBox.TextProperty, nameof(MainViewModel.NodeSearch), twoWay: true);
        NodesGrid.MouseDoubleClick += NodeCards_DoubleClick;
        NodeGroupsScrollViewport.Children.Add(NodesGrid);
        var nodesToolbar = Stack(
            CreateButton(L.T("Edit chains"), EditChains_Click),
            CreateButton(L.T("Test latency"), TestLatency_Click),
            CreateButton(L.T("Update node sources"), RefreshNodeSources_Click),
            NodeGroupHeaderHost,
            NodeRangeHost,
            NodeSearchBox);
        DockPanel.SetDock(nodesToolbar, Dock.Top);
        var nodesPage = Fill(new DockPanel(), nodesToolbar, NodeGroupsScrollViewport);

        // Profiles
        ProfileImportButton.Content = L.T("Import");
        ProfileImportButton.Click += ProfileImport_Click;
        DockPanel.SetDock(ProfileImportButton, Dock.Top);
        var profilesRefresh = CreateButton(L.T(L.UpdateAll), OnProfilesRefresh);
        DockPanel.SetDock(profilesRefresh, Dock.Top);
        Columns(ProfilesGrid, nameof(ProfileItem.Name), nameof(ProfileItem.Source), nameof(ProfileItem.UpdatedAt), nameof(ProfileItem.StateLabel));
        ProfilesGrid.Columns.Add(new DataGridTemplateColumn
        {
            CellTemplate = ItemTemplate(null, [], (S.UseProfile, ProfileCardUse_Click), (S.ProfileActions, ProfileCardMenu_Click))
        });
        Bind(ProfilesGrid, ItemsControl.ItemsSourceProperty, nameof(MainViewModel.OrderedProfiles));
        var profilesPage = Fill(new DockPanel(), ProfileImportButton, profilesRefresh, ProfilesGrid);

        // Plans
        PlanCatalogHeader.Children.Add(PlanPurchaseSteps);
        PlanCategory.ItemsSource = new[] { LeastTotalCategory.MonthlyHighSpeed, LeastTotalCategory.MonthlyStandard };
        PlanCategory.SelectionChanged += PlanCategory_Changed;
        // UpdateCommerce fills both lists with the plans of the chosen category and the resets.
        PlansList.ItemTemplate = ResetPlansList.ItemTemplate = ItemTemplate(null,
            [nameof(PlanItem.Name), nameof(PlanItem.PriceLabel), nameof(PlanItem.Period)], (S.CreateOrder, OpenSelectedNode));
        ResetPlansSection.Header = L.T("Traffic resets");
        ResetPlansSection.Content = ResetPlansList;
        Fill(PlanCatalogContent,
            CreateButton(L.T("Refresh plans"), RefreshPlans_Click),
            PlanCatalogHeader,
            PlanCategory,
            PlansList,
            PlanCategoryEmpty,
            ResetPlansSection);
        PlansPageScroll.Content = Stack(PlanCatalogContent, PurchaseDetailsHost);

        // Invitations
        GuestInvitationPrompt.Children.Add(CreateButton(L.T("Sign in"), GoAccount_Click));
        ShowWhile(GuestInvitationPrompt, nameof(MainViewModel.ShowGuestInvitation));
        ShowWhile(InvitationRewardBanner, nameof(MainViewModel.ShowInvitationContent));
        ShowWhile(InvitationLinkCard, nameof(MainViewModel.HasInvite));
        InvitationRewardBanner.Child = InvitationRateValue;
        Bind(InvitationRateValue, TextBlock.TextProperty, nameof(MainViewModel.InvitationRate));
        InvitationStatisticsList.ItemTemplate = AccountOverviewDetails.ItemTemplate =
            ItemTemplate(null, [nameof(DetailItem.Label), nameof(DetailItem.Value)]);
        Bind(InvitationStatisticsList, ItemsControl.ItemsSourceProperty, nameof(MainViewModel.InvitationStatistics));
        Bind(InvitationLinkText, TextBox.TextProperty, "State.InviteUrl");
        CreateInvitationButton.Content = L.T("Create an invitation");
        CreateInvitationButton.Click += CreateInvite_Click;
        InvitationQrHost.Children.Add(InvitationQrDescription);
        InvitationLinkCard.Child = Stack(InvitationQrHost, InvitationLinkText, CreateButton(L.T("Copy the link"), CopyInvite_Click));
        InvitationPageScroll.Content = Stack(
            GuestInvitationPrompt,
            CreateButton(L.T("Refresh"), OnInvitationsRefresh),
            InvitationRewardBanner,
            InvitationStatisticsList,
            CreateButton(L.T("Transfer the commission"), TransferCommission_Click),
            CreateButton(L.T("Withdraw the commission"), WithdrawCommission_Click),
            CreateButton(L.T("Invitation records"), InvitationRecords_Click),
            CreateInvitationButton,
            CreateButton(L.T("Account"), GoAccount_Click),
            InvitationLinkCard,
            InvitationRecordsHost);

        // Account
        StopLoginWaitingButton.Content = L.T("Stop waiting");
        StopLoginWaitingButton.Click += StopLoginWaiting_Click;
        LoginWaitingPanel.Child = Stack(LoginWaitingStatus, StopLoginWaitingButton);
        GuestAccountPrompt.Children.Add(CreateButton(L.T("Sign in"), GoAccount_Click));
        ShowWhile(GuestAccountPrompt, nameof(MainViewModel.ShowGuestAccount));
        ShowWhile(LoginForm, nameof(MainViewModel.ShowLoginForm));
        ShowWhile(AccountSections, nameof(MainViewModel.IsAuthenticated));
        LoginPassword.KeyDown += Password_KeyDown;
        RememberLoginSetting.Content = L.T("Remember me");
        Fill(LoginFields, LoginEmail, LoginEmailHint, LoginPassword, RememberLoginSetting);
        LoginSubmitButton.Content = L.T("Sign in");
        LoginSubmitButton.Click += LoginButton_Click;
        Fill(LoginForm,
            LoginFields,
            LoginSubmitButton,
            CreateButton(L.T("Reset the password"), ResetPassword_Click),
            CreateButton(L.T("Register"), Register_Click),
            AuthenticationCardHost,
            CreateButton(L.T("Continue as a guest"), GuestSwitch_Click));
        AccountLoginHost.Content = LoginForm;
        AccountRefreshButton.Content = L.T("Refresh");
        AccountRefreshButton.Click += OnAccountSectionChanged;
        AccountSections.SelectionChanged += AccountSegmentChanged;
        Bind(AccountOverviewDetails, ItemsControl.ItemsSourceProperty, nameof(MainViewModel.AccountOverviewDetails));

        var overviewTab = new TabItem
        {
            Header = L.T("Overview"),
            Content = Stack(
                AccountOverviewDetails,
                CreateButton(L.T("Update the subscription"), RefreshSubscription_Click),
                CreateButton(L.T(Msg.ConfirmNewPeriodTitle), RenewPeriod_Click),
                CreateButton(L.T(S.Pages[3]), AccountShowPlans_Click),
                CreateButton(L.T("Support"), Support_Click))
        };

        OrdersFilter.ItemsSource = new[] { DordatorCommerceFilters.All, DordatorCommerceFilters.Open };
        OrdersFilter.SelectionChanged += OrdersFilter_Changed;
        Columns(OrdersGrid);
        Bind(OrdersGrid, ItemsControl.ItemsSourceProperty, "State.Orders");
        OrdersGrid.MouseDoubleClick += Orders_DoubleClick;
        PreviousOrders.Content = L.T("Previous");
        PreviousOrders.Click += PreviousOrders_Click;
        NextOrders.Content = L.T("Next");
        NextOrders.Click += NextOrders_Click;
        OrdersPageSize.SelectionChanged += OrdersPageSize_Changed;
        AccountOrdersTab.Header = L.T("Orders");
        AccountOrdersTab.Content = Stack(
            OrdersFilter,
            OrdersCount,
            OrdersGrid,
            CreateButton(L.T("Cancel the order"), (_, _) => CancelSelectedOrderAsync()),
            Fill(new StackPanel { Orientation = Orientation.Horizontal }, PreviousOrders, OrdersPageLabel, NextOrders, OrdersPageSize));

        var walletTab = new TabItem { Header = L.T("Wallet"), Content = Stack(WalletDepositAmount, CreateButton(L.T("Deposit"), AddLocalBalance)) };
        var trafficTab = new TabItem { Header = L.T("Traffic"), Content = TrafficRecordsHost };

        Columns(TicketsGrid);
        Bind(TicketsGrid, ItemsControl.ItemsSourceProperty, "State.Tickets");
        TicketsGrid.MouseDoubleClick += Tickets_DoubleClick;
        PreviousTickets.Content = L.T("Previous");
        PreviousTickets.Click += TicketPageClick;
        NextTickets.Content = L.T("Next");
        NextTickets.Click += TicketNextButton_Click;
        TicketsPageSize.SelectionChanged += TicketsPageSize_Changed;
        var ticketsTab = new TabItem
        {
            Header = L.T("Tickets"),
            Content = Stack(
                CreateButton(L.T("New ticket"), CreateTicket_Click),
                TicketsGrid,
                Fill(new StackPanel { Orientation = Orientation.Horizontal }, PreviousTickets, TicketsPageLabel, NextTickets, TicketsPageSize))
        };

        var securityTab = new TabItem
        {
            Header = L.T("Security"),
            Content = Stack(
                CurrentPasswordInput,
                NewPasswordInput,
                ConfirmPasswordInput,
                SecurityStatus,
                CreateButton(L.T("Change the password"), (_, _) => ChangePasswordAsync()),
                CreateButton(L.T("Sign out"), Logout_Click))
        };

        AccountSections.Items.Add(overviewTab);
        AccountSections.Items.Add(AccountOrdersTab);
        AccountSections.Items.Add(walletTab);
        AccountSections.Items.Add(trafficTab);
        AccountSections.Items.Add(ticketsTab);
        AccountSections.Items.Add(securityTab);

        Fill(AccountPageBody,
            LoginWaitingPanel,
            GuestAccountPrompt,
            AccountLoginHost,
            AccountRefreshButton,
            AccountSections);
        AccountPageScroll.Content = AccountPageBody;

        // Connections
        CloseAllConnectionsButton.Content = L.T("Close all");
        CloseAllConnectionsButton.Click += CloseAllConnections_Click;
        Columns(ConnectionsGrid);
        ConnectionsGrid.Columns.Add(new DataGridTemplateColumn
        {
            CellTemplate = ItemTemplate(null, [], (S.CloseConnection, CloseConnectionRow_Click))
        });
        Bind(ConnectionsGrid, ItemsControl.ItemsSourceProperty, nameof(MainViewModel.FilteredConnections));
        Bind(ConnectionSearchBox, TextBox.TextProperty, nameof(MainViewModel.ConnectionSearch), twoWay: true);
        Bind(ConnectionsCountLabel, TextBlock.TextProperty, nameof(MainViewModel.HomeConnectionCount));
        ConnectionsSurface.Child = ConnectionsGrid;
        ConnectionsContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConnectionsContent.RowDefinitions.Add(new RowDefinition());
        var connectionsToolbar = Fill(
            new StackPanel { Orientation = Orientation.Horizontal },
            CloseAllConnectionsButton,
            CreateButton(L.T("Close the selected connection"), CloseConnection_Click),
            ConnectionsCountLabel,
            ConnectionSearchBox);
        Grid.SetRow(ConnectionsSurface, 1);
        Fill(ConnectionsContent, connectionsToolbar, ConnectionsSurface);

        // Settings
        ThemeSetting.ItemsSource = new[] { ClientTheme.SystemMode, ClientTheme.LightMode, ClientTheme.DarkMode };
        ThemeSetting.SelectedValue = ClientTheme.Instance.Mode;
        ThemeSetting.SelectionChanged += ThemeSetting_SelectionChanged;
        // The six check boxes show the applied settings and save all of them on a click.
        RoutedEventHandler settingChanged = async (sender, e) => await SettingChanged(sender, e);
        Bind(StartupSetting, ToggleButton.IsCheckedProperty, "State.Settings.StartAtLogin");
        Bind(TraySetting, ToggleButton.IsCheckedProperty, "State.Settings.CloseToTray");
        Bind(LanSetting, ToggleButton.IsCheckedProperty, "State.Settings.AllowLan");
        Bind(Ipv6Setting, ToggleButton.IsCheckedProperty, "State.Settings.Ipv6");
        Bind(AutoReconnectSetting, ToggleButton.IsCheckedProperty, "State.Settings.AutoReconnect");
        Bind(RestoreConnectionSetting, ToggleButton.IsCheckedProperty, "State.Settings.RestoreConnectionOnLaunch");
        StartupSetting.Content = L.T(L.Key.StartAtLogin);
        TraySetting.Content = L.T("Close to the tray");
        LanSetting.Content = L.T("Allow LAN connections");
        Ipv6Setting.Content = L.T("IPv6");
        QuitApplicationButton.Content = L.T(L.Key.Exit);
        ControllerPortDetails.Header = L.T("Controller port");
        StartupSetting.Click += settingChanged;
        TraySetting.Click += settingChanged;
        PortSetting.TextChanged += TextSetting_TextChanged;
        PortSetting.LostFocus += PortSetting_LostFocus;
        PortSetting.KeyDown += PortSetting_KeyDown;
        LanSetting.Click += settingChanged;
        ControllerPortSetting.TextChanged += TextSetting_TextChanged;
        ControllerPortSetting.LostFocus += ControllerPortSetting_LostFocus;
        ControllerPortDetails.Content = ControllerPortSetting;
        Ipv6Setting.Click += settingChanged;
        var generalTab = new TabItem
        {
            Header = L.T("General"),
            Content = Stack(
                ThemeSetting,
                StartupSetting,
                TraySetting,
                QuitApplicationButton,
                PortSetting,
                LanSetting,
                ControllerPortDetails,
                Ipv6Setting,
                CreateButton(L.T("Node source credentials"), Setting_Click))
        };

        Bind(SystemProxySetting, ToggleButton.IsCheckedProperty, nameof(MainViewModel.SystemProxySwitchOn));
        Bind(TunSetting, ToggleButton.IsCheckedProperty, nameof(MainViewModel.TunSwitchOn));
        SystemProxySetting.Content = L.T("System proxy");
        AutoReconnectSetting.Content = L.T("Reconnect automatically");
        RestoreConnectionSetting.Content = L.T("Restore the connection at launch");
        TunSetting.Content = L.T("TUN");
        SystemProxySetting.Click += ConnectionSwitch_Changed;
        ModeSetting.ItemsSource = modes;
        ModeSetting.SelectionChanged += ModeSetting_SelectionChanged;
        AutoReconnectSetting.Click += settingChanged;
        RestoreConnectionSetting.Click += settingChanged;
        TunSetting.Click += ConnectionSwitch_Changed;
        Bind(InstallTunServiceButton, ContentControl.ContentProperty, nameof(MainViewModel.TunServiceInstallLabel));
        PreferOrdinaryProxyButton.Content = L.T("Prefer the ordinary proxy");
        RefreshTunServiceButton.Content = L.T("Check the TUN service");
        InstallTunServiceButton.Tag = UI.ClientAction.InstallTunService;
        PreferOrdinaryProxyButton.Tag = UI.ClientAction.PreferOrdinaryProxy;
        RefreshTunServiceButton.Tag = UI.ClientAction.CheckTunService;
        InstallTunServiceButton.Click += HomeActionAsync;
        PreferOrdinaryProxyButton.Click += HomeActionAsync;
        RefreshTunServiceButton.Click += HomeActionAsync;
        var tunServiceCard = new Border
        {
            Child = Stack(
                TunSetting,
                InstallTunServiceButton,
                PreferOrdinaryProxyButton,
                RefreshTunServiceButton,
                CreateButton(L.T("Check the TUN driver"), (_, _) => CheckTunDriverAsync()))
        };
        tunServiceCard.IsVisibleChanged += SettingPropertyChangedAsync;
        var connectionTab = new TabItem
        {
            Header = L.T("Connection"),
            Content = Stack(
                SystemProxySetting,
                ModeSetting,
                AutoReconnectSetting,
                RestoreConnectionSetting,
                tunServiceCard,
                new CoreSelectionView())
        };

        var dnsTab = new TabItem { Header = L.T("DNS"), Content = DnsSettingsHost };
        var routingTab = new TabItem { Header = L.T("Routing"), Content = Stack(CreateButton(L.T(S.Pages[1]), GoNodes_Click), RoutingRulesHost) };

        Bind(PreserveInboundPortsSetting, ToggleButton.IsCheckedProperty, nameof(MainViewModel.PreserveInboundPortsDraft), twoWay: true);
        ListenersSetting.AcceptsReturn = true;
        Bind(ListenersSetting, TextBox.TextProperty, nameof(MainViewModel.ListenersDraft), twoWay: true);
        PreserveInboundPortsSetting.Content = L.T("Keep the inbound ports");
        SaveInboundSettingsButton.Content = L.T("Save");
        SaveInboundSettingsButton.Click += Inbound_Save_Indexed;
        var inboundTab = new TabItem { Header = L.T("Inbound"), Content = Stack(PreserveInboundPortsSetting, ListenersSetting, SaveInboundSettingsButton) };
        var transformsTab = new TabItem { Header = L.T("Transforms"), Content = ConfigurationTransformsHost };

        // The choice's index is the draft's: 0 the default, 1 on, 2 off.
        GeoAutoUpdateSetting.ItemsSource = S.GeoAutoUpdateChoices.Select(L.T).ToArray();
        Bind(GeoAutoUpdateSetting, Selector.SelectedIndexProperty, nameof(MainViewModel.GeoAutoUpdateChoice), twoWay: true);
        Bind(GeoUpdateIntervalSetting, TextBox.TextProperty, nameof(MainViewModel.GeoUpdateIntervalDraft), twoWay: true);
        GeoSourcesInput.AcceptsReturn = true;
        Bind(GeoSourcesInput, TextBox.TextProperty, nameof(MainViewModel.GeoUrlsDraft), twoWay: true);
        GeoSaveSources.Content = L.T("Save");
        GeoSaveSources.Click += SaveGeoSources_Click;
        GeoUpdateSources.Content = L.T("Save and update");
        GeoUpdateSources.Click += UpdateGeoSources_Click;
        var resourcesTab = new TabItem
        {
            Header = L.T("Resources"),
            Content = Stack(
                GeoAutoUpdateSetting,
                GeoUpdateIntervalSetting,
                GeoSourcesInput,
                GeoSaveSources,
                GeoUpdateSources,
                CreateButton(L.T("Geo resources"), GeoResources_Click),
                CreateButton(L.T("Portable settings"), PortableSettings_Click),
                CreateButton(L.T("Folder sync"), FolderSync_Click))
        };

        var rewriteTab = new TabItem { Header = L.T("Rewrite"), Content = RewriteSettingsHost };
        AutomationLinks.ItemTemplate = ItemTemplate("Link", ["Label"], (S.CopyLink, CopyAutomationLink_Click));
        var automationTab = new TabItem { Header = L.T("Automation"), Content = AutomationLinks };

        // The core's log levels, as the service takes them (CoreLogPrivacy.IsValidLevel).
        LogLevelSetting.ItemsSource = new[] { "Error", "Warning", "Information", "Debug", "Trace" };
        Bind(LogLevelSetting, Selector.SelectedValueProperty, "State.Settings.LogLevel");
        LogLevelSetting.SelectionChanged += LogLevelSetting_Changed;
        ProxyRecoverySettingsEntry.Content = L.T("Restore the system proxy");
        ProxyRecoverySettingsEntry.Click += ProxyRecovery_Click;
        var aboutTab = new TabItem
        {
            Header = L.T("About"),
            Content = Stack(CreateButton(L.T(L.Key.CheckUpdates), CheckUpdates_Click), LogLevelSetting, ProxyRecoverySettingsEntry,
                CreateButton(L.T("Diagnostics"), Diagnostics_Click), CreateButton(L.T("Automation settings"), LocalAutomationSettings_Click))
        };

        SettingsSections.Items.Add(generalTab);
        SettingsSections.Items.Add(connectionTab);
        SettingsSections.Items.Add(dnsTab);
        SettingsSections.Items.Add(routingTab);
        SettingsSections.Items.Add(inboundTab);
        SettingsSections.Items.Add(transformsTab);
        SettingsSections.Items.Add(resourcesTab);
        SettingsSections.Items.Add(rewriteTab);
        SettingsSections.Items.Add(automationTab);
        SettingsSections.Items.Add(aboutTab);

        // Workspace layout
        var pages = Fill(new Grid(),
            HomeContent,
            nodesPage,
            profilesPage,
            PlansPageScroll,
            InvitationPageScroll,
            AccountPageScroll,
            ConnectionsContent,
            SettingsSections);
        // Only the selected page shows. The two mode choices are set from the applied mode rather
        // than bound: their handlers put a refused choice back by assigning it.
        void SynchronizePages()
        {
            for (int page = 0; page < pages.Children.Count; page++)
                pages.Children[page].Visibility = page == model.SelectedPage ? Visibility.Visible : Visibility.Collapsed;
            HomeModeSelector.SelectedValue = model.State.Settings.Mode;
            ModeSetting.SelectedValue = model.State.Settings.Mode;
        }
        // The notice banner shows while there is an error or a message. Message's setter raises
        // HasMessage rather than Message, so its text is read again then.
        void SynchronizeNotice()
        {
            proxyErrorBanner.Visibility = model.HasError || model.HasMessage ? Visibility.Visible : Visibility.Collapsed;
            messageText.GetBindingExpression(TextBlock.TextProperty)?.UpdateTarget();
            noticeText.Visibility = string.IsNullOrWhiteSpace(model.StartupNoticeText) ? Visibility.Collapsed : Visibility.Visible;
        }
        model.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(MainViewModel.SelectedPage)) SynchronizePages();
            if (e.PropertyName is null or nameof(MainViewModel.HasError) or nameof(MainViewModel.HasMessage)
                or nameof(MainViewModel.StartupNoticeText)) SynchronizeNotice();
        };
        SynchronizePages();
        SynchronizeNotice();
        DockPanel.SetDock(banners, Dock.Top);
        var workspaceArea = Fill(new DockPanel(), banners, pages);
        Grid.SetColumn(workspaceArea, 1);

        WorkspaceContent.ColumnDefinitions.Add(SidebarColumn);
        WorkspaceContent.ColumnDefinitions.Add(new ColumnDefinition());
        Fill(WorkspaceContent, sidebar, workspaceArea);

        // Startup
        Bind(StartupStatusText, TextBlock.TextProperty, nameof(MainViewModel.StartupStatus));
        StartupRefreshButton.Content = L.T("Refresh");
        StartupRefreshButton.Click += RefreshStartup_Click;
        StartupStatusPanel.Children.Add(StartupStatusText);
        StartupStatusPanel.Children.Add(StartupRefreshButton);
        StartupStatusPanel.Children.Add(CreateButton(L.T("Sign out"), Logout_Click));
        StartupStatusPanel.Children.Add(CreateButton(L.T("Restore the system proxy"), ProxyRecovery_Click));
        StartupLanguageButton.Content = L.T("Language");
        StartupLanguageButton.Click += Language_Click;
        StartupUpdateButton.Content = L.T(L.Key.CheckUpdates);
        StartupUpdateButton.Click += CheckUpdates_Click;
        StartupSupportButton.Content = L.T("Support");
        StartupSupportButton.Click += Support_Click;
        Fill(StartupContent,
            StartupWaitingHost,
            StartupStatusPanel,
            StartupLoginHost,
            Fill(new StackPanel { Orientation = Orientation.Horizontal }, StartupLanguageButton, StartupUpdateButton, StartupSupportButton));
        StartupRoot.Content = StartupContent;
        // The startup screen covers the workspace until the workspace can be used.
        StartupRoot.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.ShowStartup)) { Converter = new BooleanToVisibilityConverter() });
        WorkspaceContent.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.ShowWorkspace)) { Converter = new BooleanToVisibilityConverter() });

        Fill(WindowRoot, WorkspaceContent, StartupRoot, SuccessBurst);
        // The notice banner and the controller's notice sit above the startup screen and the
        // workspace alike.
        var notices = Stack(proxyErrorBanner, noticeText);
        DockPanel.SetDock(notices, Dock.Top);
        Content = Fill(new DockPanel(), notices, WindowRoot);
    }
}
