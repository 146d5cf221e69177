using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Dordator.Client;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds WorkspaceContent, StartupRoot and SuccessBurst in the same cell, added in that order.
    /// The startup screen therefore draws over the workspace, and SuccessBurst draws over both.
    /// </summary>
    internal readonly Grid WindowRoot = new();
    internal readonly Grid WorkspaceContent = new();
    /// <summary>
    /// Kept as a field because it is the first column of WorkspaceContent. The workspace area is
    /// placed in column 1 next to it, so widths can be changed on this instance without rebuilding
    /// the grid.
    /// </summary>
    internal readonly ColumnDefinition SidebarColumn = new();
    internal readonly ListBox Navigation = new();
    internal readonly ListBoxItem ProfilesNavigation = new();
    internal readonly Button LanguageButton = new();
    internal readonly Button WorkspaceUpdateButton = new();
    /// <summary>
    /// Shares ProxyRecovery_Click with ProxyRecoverySettingsEntry and a startup-screen button, so
    /// all three entries open the same flow.
    /// </summary>
    internal readonly Button ProxyRecoveryErrorEntry = new();
    internal readonly Border DnsListenerIssueBanner = new();
    internal readonly Border SystemProxyIssueBanner = new();
    internal readonly Button SystemProxyRetryButton = new();

    /// <summary>
    /// One of eight pages placed in the same cell of an unnamed Grid. They overlap unless the ones
    /// not shown are hidden.
    /// </summary>
    internal readonly StackPanel HomeContent = new();
    internal readonly Button CheckInButton = new();
    internal readonly Button GiftCardButton = new();
    internal readonly ListBox HomeModeSelector = new();
    internal readonly Button HomeConnectButton = new();
    internal readonly TextBlock HomeConnectText = new();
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
    internal readonly TextBox NodeSearchBox = new();
    /// <summary>
    /// Wraps NodesGrid. It fills the remaining space of the nodes DockPanel because it is added
    /// after the docked toolbar.
    /// </summary>
    internal readonly Grid NodeGroupsScrollViewport = new();
    internal readonly DataGrid NodesGrid = new();

    internal readonly Button ProfileImportButton = new();
    internal readonly DataGrid ProfilesGrid = new();

    internal readonly ScrollViewer PlansPageScroll = new();
    internal readonly StackPanel PlanCatalogContent = new();
    internal readonly Grid PlanCatalogHeader = new();
    internal readonly StackPanel PlanPurchaseSteps = new();
    internal readonly ListBox PlanCategory = new();
    internal readonly ItemsControl PlansList = new();
    internal readonly TextBlock PlanCategoryEmpty = new();
    internal readonly Expander ResetPlansSection = new();
    internal readonly ItemsControl ResetPlansList = new();
    internal readonly ContentControl PurchaseDetailsHost = new();

    internal readonly ScrollViewer InvitationPageScroll = new();
    internal readonly StackPanel GuestInvitationPrompt = new();
    internal readonly Border InvitationRewardBanner = new();
    internal readonly TextBlock InvitationRateValue = new();
    internal readonly ItemsControl InvitationStatisticsList = new();
    internal readonly Button CreateInvitationButton = new();
    internal readonly Border InvitationLinkCard = new();
    internal readonly StackPanel InvitationQrHost = new();
    internal readonly TextBlock InvitationQrDescription = new();
    internal readonly TextBox InvitationLinkText = new();
    internal readonly ContentControl InvitationRecordsHost = new();

    internal readonly ScrollViewer AccountPageScroll = new();
    internal readonly StackPanel AccountPageBody = new();
    internal readonly Border LoginWaitingPanel = new();
    internal readonly TextBlock LoginWaitingStatus = new();
    internal readonly Button StopLoginWaitingButton = new();
    internal readonly StackPanel GuestAccountPrompt = new();
    internal readonly ContentControl AccountLoginHost = new();
    internal readonly StackPanel LoginForm = new();
    internal readonly StackPanel LoginFields = new();
    internal readonly TextBox LoginEmail = new();
    internal readonly TextBlock LoginEmailHint = new();
    internal readonly PasswordBox LoginPassword = new();
    internal readonly CheckBox RememberLoginSetting = new();
    internal readonly Button LoginSubmitButton = new();
    internal readonly ContentControl AuthenticationCardHost = new();
    internal readonly Button AccountRefreshButton = new();
    internal readonly TabControl AccountSections = new();
    internal readonly ItemsControl AccountOverviewDetails = new();
    /// <summary>
    /// The only account tab kept as a field. In AccountSections it sits at index 1, after the
    /// overview tab and before the wallet, traffic, tickets and security tabs at indices 2 to 5.
    /// </summary>
    internal readonly TabItem AccountOrdersTab = new();
    internal readonly ComboBox OrdersFilter = new();
    internal readonly TextBlock OrdersCount = new();
    internal readonly DataGrid OrdersGrid = new();
    internal readonly Button PreviousOrders = new();
    internal readonly TextBlock OrdersPageLabel = new();
    internal readonly Button NextOrders = new();
    internal readonly ComboBox OrdersPageSize = new();
    internal readonly TextBox WalletDepositAmount = new();
    internal readonly ContentControl TrafficRecordsHost = new();
    internal readonly DataGrid TicketsGrid = new();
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
    internal readonly TextBlock ConnectionsCountLabel = new();
    internal readonly TextBox ConnectionSearchBox = new();
    internal readonly Border ConnectionsSurface = new();
    internal readonly DataGrid ConnectionsGrid = new();

    /// <summary>
    /// Tab indices follow insertion order: general 0, connection 1, DNS 2, routing 3, inbound 4,
    /// transforms 5, resources 6, rewrite 7, automation 8, about 9.
    /// </summary>
    internal readonly TabControl SettingsSections = new();
    internal readonly ComboBox ThemeSetting = new();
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
    internal readonly TextBox ControllerPortSetting = new();
    internal readonly CheckBox Ipv6Setting = new();
    /// <summary>
    /// Shares ConnectionSwitch_Click with TunSetting, while most other checkboxes use
    /// Setting_Click.
    /// </summary>
    internal readonly CheckBox SystemProxySetting = new();
    internal readonly ComboBox ModeSetting = new();
    internal readonly CheckBox AutoReconnectSetting = new();
    internal readonly CheckBox RestoreConnectionSetting = new();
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
    internal readonly TextBox ListenersSetting = new();
    internal readonly Button SaveInboundSettingsButton = new();
    internal readonly ContentControl ConfigurationTransformsHost = new();
    internal readonly ComboBox GeoAutoUpdateSetting = new();
    internal readonly TextBox GeoUpdateIntervalSetting = new();
    internal readonly TextBox GeoSourcesInput = new();
    internal readonly Button GeoSaveSources = new();
    internal readonly Button GeoUpdateSources = new();
    internal readonly ContentControl RewriteSettingsHost = new();
    internal readonly ItemsControl AutomationLinks = new();
    internal readonly ComboBox LogLevelSetting = new();
    internal readonly Button ProxyRecoverySettingsEntry = new();

    internal readonly ScrollViewer StartupRoot = new();
    internal readonly StackPanel StartupContent = new();
    internal readonly ContentControl StartupWaitingHost = new();
    internal readonly StackPanel StartupStatusPanel = new();
    internal readonly ContentControl StartupLoginHost = new();
    internal readonly Button StartupLanguageButton = new();
    internal readonly Button StartupUpdateButton = new();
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

        static Button CreateButton(RoutedEventHandler click)
        {
            var button = new Button();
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

        // Sidebar and workspace chrome
        Navigation.Items.Add(ProfilesNavigation);
        LanguageButton.Click += Language_Click;
        WorkspaceUpdateButton.Click += CheckUpdates_Click;
        var sidebar = Stack(
            Navigation,
            CreateButton(ToggleSidebar_Click),
            LanguageButton,
            WorkspaceUpdateButton,
            CreateButton(Announcements_Click),
            CreateButton(Support_Click));

        ProxyRecoveryErrorEntry.Click += ProxyRecovery_Click;
        var proxyErrorBanner = new Border
        {
            Child = Stack(CreateButton(Dismiss_Click), CreateButton(OrdinaryProxyOnce_Click), ProxyRecoveryErrorEntry)
        };
        var accountNodesBanner = new Border
        {
            Child = Stack(CreateButton(Dismiss_Click), CreateButton(RetryAccountNodes_Click))
        };
        SystemProxyRetryButton.Click += RetrySystemProxy_Click;
        SystemProxyIssueBanner.Child = SystemProxyRetryButton;
        var banners = Stack(proxyErrorBanner, accountNodesBanner, DnsListenerIssueBanner, SystemProxyIssueBanner);

        // Home
        CheckInButton.Click += CheckIn_Click;
        GiftCardButton.Click += (_, _) => UI.GiftCardWindow.Open(this, model);
        HomeModeSelector.SelectionChanged += HomeMode_SelectionChanged;
        HomeConnectButton.Content = HomeConnectText;
        HomeConnectButton.Click += Connect_Click;
        Fill(HomeTrafficCard, HomeDownloadTotal, HomeUploadTotal, HomeConnectionCount);
        HomeProfileSelector.TargetUpdated += HomeProfile_ItemsUpdated;
        HomeProfileSelector.SelectionChanged += HomeProfile_SelectionChanged;
        Fill(HomeContent,
            CreateButton(GoAccount_Click),
            CheckInButton,
            GiftCardButton,
            HomeModeSelector,
            HomeConnectButton,
            HomeTrafficCard,
            HomeProfileSelector,
            CreateButton(Import_Click),
            CreateButton(GoNodes_Click),
            HomeControllerAddress,
            CreateButton(GoSettings_Click));

        // Nodes
        NodesGrid.MouseDoubleClick += NodeCards_DoubleClick;
        NodeGroupsScrollViewport.Children.Add(NodesGrid);
        var nodesToolbar = Stack(
            CreateButton(EditChains_Click),
            CreateButton(TestLatency_Click),
            CreateButton(RefreshNodeSources_Click),
            NodeGroupHeaderHost,
            NodeRangeHost,
            NodeSearchBox);
        DockPanel.SetDock(nodesToolbar, Dock.Top);
        var nodesPage = Fill(new DockPanel(), nodesToolbar, NodeGroupsScrollViewport);

        // Profiles
        ProfileImportButton.Click += ProfileImport_Click;
        DockPanel.SetDock(ProfileImportButton, Dock.Top);
        var profilesPage = Fill(new DockPanel(), ProfileImportButton, ProfilesGrid);

        // Plans
        PlanCatalogHeader.Children.Add(PlanPurchaseSteps);
        PlanCategory.SelectionChanged += PlanCategory_Changed;
        ResetPlansSection.Content = ResetPlansList;
        Fill(PlanCatalogContent,
            CreateButton(RefreshPlans_Click),
            PlanCatalogHeader,
            PlanCategory,
            PlansList,
            PlanCategoryEmpty,
            ResetPlansSection);
        PlansPageScroll.Content = Stack(PlanCatalogContent, PurchaseDetailsHost);

        // Invitations
        GuestInvitationPrompt.Children.Add(CreateButton(GoAccount_Click));
        InvitationRewardBanner.Child = InvitationRateValue;
        CreateInvitationButton.Click += CreateInvite_Click;
        InvitationQrHost.Children.Add(InvitationQrDescription);
        InvitationLinkCard.Child = Stack(InvitationQrHost, InvitationLinkText, CreateButton(CopyInvite_Click));
        InvitationPageScroll.Content = Stack(
            GuestInvitationPrompt,
            CreateButton(OnInvitationsRefresh),
            InvitationRewardBanner,
            InvitationStatisticsList,
            CreateButton(TransferCommission_Click),
            CreateButton(WithdrawCommission_Click),
            CreateButton(InvitationRecords_Click),
            CreateInvitationButton,
            CreateButton(GoAccount_Click),
            InvitationLinkCard,
            InvitationRecordsHost);

        // Account
        StopLoginWaitingButton.Click += StopLoginWaiting_Click;
        LoginWaitingPanel.Child = Stack(LoginWaitingStatus, StopLoginWaitingButton);
        GuestAccountPrompt.Children.Add(CreateButton(GoAccount_Click));
        LoginPassword.KeyDown += Password_KeyDown;
        Fill(LoginFields, LoginEmail, LoginEmailHint, LoginPassword, RememberLoginSetting);
        LoginSubmitButton.Click += LoginButton_Click;
        Fill(LoginForm,
            LoginFields,
            LoginSubmitButton,
            CreateButton(ResetPassword_Click),
            CreateButton(Register_Click),
            AuthenticationCardHost,
            CreateButton(Guest_Click));
        AccountLoginHost.Content = LoginForm;
        AccountRefreshButton.Click += OnAccountSectionChanged;
        AccountSections.SelectionChanged += AccountSegmentChanged;

        var overviewTab = new TabItem
        {
            Content = Stack(
                AccountOverviewDetails,
                CreateButton(RefreshSubscription_Click),
                CreateButton(RenewPeriod_Click),
                CreateButton(AccountShowPlans_Click),
                CreateButton(Support_Click))
        };

        OrdersFilter.SelectionChanged += OrdersFilter_Changed;
        OrdersGrid.MouseDoubleClick += Orders_DoubleClick;
        PreviousOrders.Click += PreviousOrders_Click;
        NextOrders.Click += NextOrders_Click;
        OrdersPageSize.SelectionChanged += OrdersPageSize_Changed;
        AccountOrdersTab.Content = Stack(
            OrdersFilter,
            OrdersCount,
            OrdersGrid,
            Fill(new StackPanel { Orientation = Orientation.Horizontal }, PreviousOrders, OrdersPageLabel, NextOrders, OrdersPageSize));

        var walletTab = new TabItem { Content = Stack(WalletDepositAmount, CreateButton(AddLocalBalance)) };
        var trafficTab = new TabItem { Content = TrafficRecordsHost };

        TicketsGrid.MouseDoubleClick += Tickets_DoubleClick;
        PreviousTickets.Click += TicketPageClick;
        NextTickets.Click += TicketNextButton_Click;
        TicketsPageSize.SelectionChanged += TicketsPageSize_Changed;
        var ticketsTab = new TabItem
        {
            Content = Stack(
                CreateButton(CreateTicket_Click),
                TicketsGrid,
                Fill(new StackPanel { Orientation = Orientation.Horizontal }, PreviousTickets, TicketsPageLabel, NextTickets, TicketsPageSize))
        };

        var securityTab = new TabItem
        {
            Content = Stack(
                CurrentPasswordInput,
                NewPasswordInput,
                ConfirmPasswordInput,
                SecurityStatus,
                CreateButton((_, _) => ChangePasswordAsync()),
                CreateButton(Logout_Click))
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
        CloseAllConnectionsButton.Click += CloseAllConnections_Click;
        ConnectionsSurface.Child = ConnectionsGrid;
        ConnectionsContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        ConnectionsContent.RowDefinitions.Add(new RowDefinition());
        var connectionsToolbar = Fill(
            new StackPanel { Orientation = Orientation.Horizontal },
            CloseAllConnectionsButton,
            ConnectionsCountLabel,
            ConnectionSearchBox);
        Grid.SetRow(ConnectionsSurface, 1);
        Fill(ConnectionsContent, connectionsToolbar, ConnectionsSurface);

        // Settings
        ThemeSetting.SelectionChanged += ThemeSetting_SelectionChanged;
        StartupSetting.Click += Setting_Click;
        TraySetting.Click += Setting_Click;
        PortSetting.TextChanged += TextSetting_TextChanged;
        PortSetting.LostFocus += PortSetting_LostFocus;
        PortSetting.KeyDown += PortSetting_KeyDown;
        LanSetting.Click += Setting_Click;
        ControllerPortSetting.TextChanged += TextSetting_TextChanged;
        ControllerPortSetting.LostFocus += ControllerPortSetting_LostFocus;
        ControllerPortDetails.Content = ControllerPortSetting;
        Ipv6Setting.Click += Setting_Click;
        var generalTab = new TabItem
        {
            Content = Stack(
                ThemeSetting,
                StartupSetting,
                TraySetting,
                QuitApplicationButton,
                PortSetting,
                LanSetting,
                ControllerPortDetails,
                Ipv6Setting)
        };

        SystemProxySetting.Click += ConnectionSwitch_Click;
        ModeSetting.SelectionChanged += ModeSetting_SelectionChanged;
        AutoReconnectSetting.Click += Setting_Click;
        RestoreConnectionSetting.Click += Setting_Click;
        TunSetting.Click += ConnectionSwitch_Click;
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
                CreateButton((_, _) => CheckTunDriverAsync()))
        };
        tunServiceCard.IsVisibleChanged += SettingPropertyChangedAsync;
        var connectionTab = new TabItem
        {
            Content = Stack(
                SystemProxySetting,
                ModeSetting,
                AutoReconnectSetting,
                RestoreConnectionSetting,
                tunServiceCard)
        };

        var dnsTab = new TabItem { Content = DnsSettingsHost };
        var routingTab = new TabItem { Content = Stack(CreateButton(GoNodes_Click), RoutingRulesHost) };

        SaveInboundSettingsButton.Click += SaveInboundSettings_Click;
        var inboundTab = new TabItem { Content = Stack(PreserveInboundPortsSetting, ListenersSetting, SaveInboundSettingsButton) };
        var transformsTab = new TabItem { Content = ConfigurationTransformsHost };

        GeoSaveSources.Click += SaveGeoSources_Click;
        GeoUpdateSources.Click += UpdateGeoSources_Click;
        var resourcesTab = new TabItem
        {
            Content = Stack(
                GeoAutoUpdateSetting,
                GeoUpdateIntervalSetting,
                GeoSourcesInput,
                GeoSaveSources,
                GeoUpdateSources,
                CreateButton(GeoResources_Click),
                CreateButton(PortableSettings_Click),
                CreateButton(FolderSync_Click))
        };

        var rewriteTab = new TabItem { Content = RewriteSettingsHost };
        var automationTab = new TabItem { Content = AutomationLinks };

        LogLevelSetting.SelectionChanged += LogLevelSetting_Changed;
        ProxyRecoverySettingsEntry.Click += ProxyRecovery_Click;
        var aboutTab = new TabItem
        {
            Content = Stack(CreateButton(CheckUpdates_Click), LogLevelSetting, ProxyRecoverySettingsEntry)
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
        DockPanel.SetDock(banners, Dock.Top);
        var workspaceArea = Fill(new DockPanel(), banners, pages);
        Grid.SetColumn(workspaceArea, 1);

        WorkspaceContent.ColumnDefinitions.Add(SidebarColumn);
        WorkspaceContent.ColumnDefinitions.Add(new ColumnDefinition());
        Fill(WorkspaceContent, sidebar, workspaceArea);

        // Startup
        StartupRefreshButton.Click += Refresh_Click;
        StartupStatusPanel.Children.Add(StartupStatusText);
        StartupStatusPanel.Children.Add(StartupRefreshButton);
        StartupStatusPanel.Children.Add(CreateButton(Logout_Click));
        StartupStatusPanel.Children.Add(CreateButton(ProxyRecovery_Click));
        StartupLanguageButton.Click += Language_Click;
        StartupUpdateButton.Click += CheckUpdates_Click;
        StartupSupportButton.Click += Support_Click;
        Fill(StartupContent,
            StartupWaitingHost,
            StartupStatusPanel,
            StartupLoginHost,
            Fill(new StackPanel { Orientation = Orientation.Horizontal }, StartupLanguageButton, StartupUpdateButton, StartupSupportButton));
        StartupRoot.Content = StartupContent;

        Fill(WindowRoot, WorkspaceContent, StartupRoot, SuccessBurst);
        Content = WindowRoot;
    }
}
