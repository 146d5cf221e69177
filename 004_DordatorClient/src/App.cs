using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.UI;

namespace Dordator.Client;

using Control = System.Windows.Controls.Control;

/// <summary>
/// The desktop client's application, in its plainest form:
/// it defines its styles and brushes in code, holds one instance per user through the automation
/// pipe, creates the controller and the main window, starts the tray and the automation pipe, and
/// hands the start's own arguments to the window. Program.Main creates it.
/// </summary>
public sealed class App : Application
{
    /// <summary>Exit codes MainWindow ends the program with when a rewrite restart is due.</summary>
    internal const int RewriteExitCode = 3;
    internal const int RewriteAutoStartExitCode = 4;

    private ClientController? controller;
    private MainWindow? window;
    private LocalAutomationPipeServer? pipe;
    private TrayWindow? tray;
    private TrayMenuController? trayMenu;
    private bool quitting;
    // Set when the controller refused a quit, until a quit begins again.
    private bool exitFailed;
    // The controller's disposal that a quit began, which OnExit awaits rather than disposing it twice.
    private Task? controllerDisposal;
    private WindowsScriptNotificationPlatform? notifications;
    // Set while the settings turn local automation off, before the change is saved; null follows the settings.
    private bool? automationOverride;

    /// <summary>Whether the pipe runs the commands that act: the settings' choice, unless overridden off.</summary>
    private bool AutomationEnabled => automationOverride ?? controller?.Snapshot.Settings.LocalAutomationEnabled == true;

    // (key, light, dark) of every brush the views read from the application.
    private static readonly (string Key, Color Light, Color Dark)[] Palette =
    [
        ("AccentBrush", Color.FromRgb(8, 127, 139), Color.FromRgb(64, 190, 200)),
        ("SuccessBrush", Color.FromRgb(0, 128, 96), Color.FromRgb(80, 200, 150)),
        ("WarningBrush", Color.FromRgb(176, 106, 0), Color.FromRgb(240, 180, 60)),
        ("DangerText", Color.FromRgb(178, 34, 34), Color.FromRgb(240, 110, 110)),
        ("ErrorText", Color.FromRgb(178, 34, 34), Color.FromRgb(240, 110, 110)),
        ("DangerBackground", Color.FromRgb(253, 236, 236), Color.FromRgb(80, 30, 30)),
        ("TextBrush", Color.FromRgb(32, 51, 56), Color.FromRgb(230, 236, 238)),
        ("WindowTextBrush", Color.FromRgb(32, 51, 56), Color.FromRgb(230, 236, 238)),
        ("AccessibleForeground", Color.FromRgb(32, 51, 56), Color.FromRgb(230, 236, 238)),
        ("MutedTextBrush", Color.FromRgb(119, 137, 144), Color.FromRgb(150, 165, 170)),
        ("MutedBrush", Color.FromRgb(119, 137, 144), Color.FromRgb(150, 165, 170)),
        ("SecondaryText", Color.FromRgb(119, 137, 144), Color.FromRgb(150, 165, 170)),
        ("SecondaryTextBrush", Color.FromRgb(119, 137, 144), Color.FromRgb(150, 165, 170)),
        ("WindowBackground", Color.FromRgb(247, 250, 250), Color.FromRgb(28, 32, 34)),
        ("SurfaceBrush", Colors.White, Color.FromRgb(38, 43, 46)),
        ("SurfaceAltBrush", Color.FromRgb(242, 246, 247), Color.FromRgb(46, 52, 55)),
        ("PanelBrush", Color.FromRgb(242, 246, 247), Color.FromRgb(46, 52, 55)),
        ("PaneBrush", Color.FromRgb(242, 246, 247), Color.FromRgb(46, 52, 55)),
        ("GlassRecessBrush", Color.FromRgb(242, 246, 247), Color.FromRgb(34, 38, 40)),
        ("DialogPanel", Colors.White, Color.FromRgb(38, 43, 46)),
        ("EditorBackground", Colors.White, Color.FromRgb(30, 30, 30)),
        ("TintBackground", Color.FromRgb(231, 248, 249), Color.FromRgb(30, 60, 64)),
        ("BorderBrush", Color.FromRgb(227, 235, 237), Color.FromRgb(64, 72, 76)),
        ("Panel.Border", Color.FromRgb(227, 235, 237), Color.FromRgb(64, 72, 76)),
        // Brushes the quick start tour and the purchase details read under hidden-string keys.
        (baa.dli.fT(), Colors.White, Color.FromRgb(38, 43, 46)),
        (baa.dli.EK(), Color.FromRgb(227, 235, 237), Color.FromRgb(64, 72, 76)),
        (baa.dli.aC(), Color.FromRgb(119, 137, 144), Color.FromRgb(150, 165, 170)),
        (baa.dli.ab(), Color.FromRgb(0, 128, 96), Color.FromRgb(80, 200, 150)),
    ];

    public void InitializeComponent()
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        ApplyPalette();
        ClientTheme.Instance.Changed += (_, _) => Dispatcher.BeginInvoke(ApplyPalette);
        static Style TextStyle(double size = 13, bool strong = false, string? brush = null)
        {
            var style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.FontSizeProperty, size));
            style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            if (strong) style.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.SemiBold));
            if (brush is not null) style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(brush)));
            return style;
        }
        foreach (var key in new[] { "Label", "FieldLabel", "FieldLabelText", "SettingsLabel", "DialogText", "StatusText" })
            Resources[key] = TextStyle();
        foreach (var key in new[] { "FormHelpText", "Hint", "SettingsNote", "MutedTextStyle", "WorkspaceDetailText" })
            Resources[key] = TextStyle(12, brush: "MutedTextBrush");
        foreach (var key in new[] { "SettingsTitleText", "SectionTextStyle", "Form.Label.Strong" })
            Resources[key] = TextStyle(15, strong: true);
        Resources["SuiteHead"] = TextStyle(20, strong: true);

        var primary = new Style(typeof(Button));
        primary.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("AccentBrush")));
        primary.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        primary.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
        Resources["PrimaryButton"] = primary;
        var danger = new Style(typeof(Button), primary);
        danger.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("DangerText")));
        Resources["DangerButton"] = danger;
        Resources["CaptionButton"] = new Style(typeof(Button));
        Resources["InvitationButton"] = new Style(typeof(Button));
        Resources["TitleHelpButtonStyle"] = new Style(typeof(Button));

        var card = new Style(typeof(Border));
        card.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")));
        card.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderBrush")));
        card.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        card.Setters.Add(new Setter(Border.PaddingProperty, new Thickness(16)));
        card.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 12)));
        Resources["ClientCard"] = card;
        Resources["RuleList"] = new Style(typeof(ItemsControl));
        Resources["RuleListItem"] = new Style(typeof(FrameworkElement));
        Resources[nameof(ClientProgressStyle.ProxyRecoveryIndicator)] = new Style(typeof(Control));
        // The quick start tour's skip and next buttons, under their hidden-string keys.
        Resources[baa.dli.ae()] = new Style(typeof(Button));
        Resources[baa.dli.ah()] = new Style(typeof(Button));
        var dialog = new Style(typeof(Window));
        dialog.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("WindowBackground")));
        Resources["DialogWindow"] = dialog;
    }

    private void ApplyPalette()
    {
        var dark = ClientTheme.Instance.IsDark;
        foreach (var (key, light, darkColor) in Palette)
            Resources[key] = new SolidColorBrush(dark ? darkColor : light);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        L.Initialize();
        // The notifications run on the Windows App Runtime (beside the program, else the machine's
        // release 2.7, the package the program is built with); where it is missing they stay off.
        ManualWindowsAppRuntime.TryInitialize();
        var activation = ScriptNotificationActivation.IsColdStart(e.Args) ? null : ReadActivation(e.Args);
        try
        {
            // The pipe is the first instance of its per-user name; a second start cannot create it.
            pipe = new LocalAutomationPipeServer(ReceiveAsync);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            HandOnToRunningClient(activation);
            Shutdown();
            return;
        }
        controller = new ClientController();
        window = new MainWindow(controller)
        {
            QuitApplicationAsync = QuitAsync,
            AutomationStatus = () => AutomationEnabled ? L.T("Automation running") : L.T("Automation stopped"),
            OverrideAutomationEnabled = enabled => automationOverride = enabled
        };
        // Closing hides the window to the tray; unless the client's settings say so, it quits too,
        // leaving the window to Shutdown, so that a refused quit still has it to show again.
        window.Closing += (_, args) =>
        {
            if (quitting) return;
            args.Cancel = true;
            window.Hide();
            if (controller?.Snapshot.Settings.CloseToTray != true) _ = QuitAsync();
        };
        window.Closed += (_, _) => { if (!quitting) _ = QuitAsync(); };
        MainWindow = window;
        window.Show();
        tray = new TrayWindow(ShowWindow, (_, _) => { });
        trayMenu = new TrayMenuController(window.ViewModel, Dispatcher,
            () => new TrayApplicationState(window.AutomationReady, window.HasBlockingModal, quitting, false, exitFailed),
            ShowWindow, window.CheckForUpdatesAsync, QuitAsync, tray.SetTooltip,
            message => AppDialog.Show(window, message, L.T("Dordator"), MessageBoxButton.OK, MessageBoxImage.Warning));
        tray.Start(trayMenu.Menu, false);
        _ = StartNotificationsAsync(e.Args);
        if (activation is not null) OpenActivation(activation);
    }

    /// <summary>The start's arguments; an argument the parsers refuse is no activation.</summary>
    private static ImportActivation? ReadActivation(string[] arguments)
    {
        try { return ClientActivationParser.ParseArguments(arguments); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>The argument of the notification that started the program, as Windows hands it on.</summary>
    private static string? StartingNotificationArgument()
    {
        try
        {
            var started = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
            return started.Kind == Microsoft.Windows.AppLifecycle.ExtendedActivationKind.AppNotification
                ? ((Microsoft.Windows.AppNotifications.AppNotificationActivatedEventArgs)started.Data).Argument : null;
        }
        catch (Exception) { return null; } // without the Windows App Runtime there is none
    }

    /// <summary>
    /// The script notifications: the center on the project's history store and the Windows
    /// platform, attached to the controller with the handlers its actions name; a start by a
    /// notification then runs its action. Without the Windows App Runtime the system
    /// notifications stay off and the history still works.
    /// </summary>
    private async Task StartNotificationsAsync(string[] arguments)
    {
        if (controller is null) return;
        notifications = new WindowsScriptNotificationPlatform(Dordator.Shared.InstallationLayout.LegacyUserDataDirectory);
        try
        {
            // A click while the client runs arrives here; it is set before registering, as the SDK asks.
            Microsoft.Windows.AppNotifications.AppNotificationManager.Default.NotificationInvoked += (_, args) =>
                Dispatcher.BeginInvoke(async () =>
                {
                    ScriptNotificationActivation clicked;
                    try { clicked = ScriptNotificationActivation.Parse(args.Argument); }
                    catch (InvalidDataException) { return; }
                    await RunNotificationAsync(clicked);
                });
            await notifications.InitializeAsync(true);
        }
        catch (Exception) { }
        // The notification that started the program reaches it once it is registered, as the SDK hands it on.
        var started = ScriptNotificationActivation.FromStart(arguments, StartingNotificationArgument);
        var center = await controller.StartScriptNotificationsAsync(notifications);
        controller.NotificationSettingsRequested = _ => Open("ms-settings:notifications") ? Task.CompletedTask
            : Task.FromException(new InvalidOperationException("Notification settings are unavailable."));
        controller.NotificationActionRequested = (activation, ct) =>
            Dispatcher.InvokeAsync(() => ActAsync(center, activation, ct)).Task.Unwrap();
        controller.NotificationMediaCancellationRequested = async (id, ct) =>
        {
            foreach (var loading in center.Snapshot.LoadingMediaIds.Where(x => id is null || x == id))
                await center.SetAttachmentStatusAsync(loading, ScriptNotificationAttachmentStatus.Cancelled, ct);
        };
        if (started is not null) await RunNotificationAsync(started);
    }

    /// <summary>A notification's action goes through the controller, which checks it and its store.</summary>
    private async Task RunNotificationAsync(ScriptNotificationActivation activation)
    {
        if (controller is null || quitting) return;
        try { await controller.ExecuteAsync(new ClientRequest(ClientAction.PerformScriptNotificationAction) { Notification = activation }, default); }
        catch (Exception error) when (error is not OperationCanceledException) { window?.ViewModel.ShowError(error.Message); }
    }

    /// <summary>
    /// What a notification's action names for its record: the notification itself opens the
    /// history; copy, open and media take the record's text, link or media address.
    /// </summary>
    private async Task ActAsync(ScriptNotificationCenter center, ScriptNotificationActivation activation, CancellationToken ct)
    {
        var value = center.Snapshot.Records.FirstOrDefault(x => x.Id == activation.RecordId)?.Event;
        ScriptNotificationActionResult result;
        switch (activation.Action)
        {
            case ScriptNotificationAction.History:
                ShowWindow();
                if (window is not null) ScriptNotificationWindow.Open(window, window.ViewModel);
                return;
            case ScriptNotificationAction.Copy when value?.Text is { } text:
                try { Clipboard.SetText(text); result = ScriptNotificationActionResult.Copied; }
                catch (System.Runtime.InteropServices.ExternalException) { result = ScriptNotificationActionResult.CopyFailed; }
                break;
            case ScriptNotificationAction.OpenLink when value?.Url is { } url:
                result = Open(url) ? ScriptNotificationActionResult.OpenRequested : ScriptNotificationActionResult.OpenFailed;
                break;
            case ScriptNotificationAction.ViewMedia when value?.MediaUrl is { } media:
                result = Open(media) ? ScriptNotificationActionResult.MediaOpenRequested : ScriptNotificationActionResult.MediaOpenFailed;
                break;
            default:
                result = ScriptNotificationActionResult.Invalid;
                break;
        }
        await center.SetActionResultAsync(activation.RecordId, result, ct);
    }

    private static bool Open(string address)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(address) { UseShellExecute = true })?.Dispose(); return true; }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { return false; }
    }

    /// <summary>
    /// The running client takes an automation link as its command and an import as its own
    /// activation; a start with neither brings its window forward.
    /// </summary>
    private static void HandOnToRunningClient(ImportActivation? activation)
    {
        var request = new LocalAutomationRequest(LocalAutomationRequest.PanelCommand, []);
        if (activation?.Kind == ImportActivationKind.Automation)
        {
            var command = AutomationCommandParser.Parse(activation.Value);
            request = command.Kind switch
            {
                AutomationCommandKind.Mode => new("mode", [command.Mode!]),
                AutomationCommandKind.Profile => new("profile", [command.ProfileId!]),
                AutomationCommandKind.Select => new("select", [command.Group!, command.Node!]),
                _ => new(command.Kind.ToString().ToLowerInvariant(), [])
            };
        }
        else if (activation is not null) request = LocalAutomationRequest.Import(activation);
        // The pipe existing shows that a client runs, so nothing is launched; the pipe's awaits run
        // off this thread, which waits for them.
        try
        {
            Task.Run(() => LocalAutomationStartup.RunAsync(request,
                ct => LocalAutomationPipeClient.SendAsync(new(LocalAutomationRequest.PanelCommand, []), ct),
                LocalAutomationPipeClient.SendAsync, _ => Task.CompletedTask, default)).GetAwaiter().GetResult();
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or TimeoutException or OperationCanceledException) { }
    }

    /// <summary>The window takes the activation when it can show a dialog; until then it is retried.</summary>
    private void OpenActivation(ImportActivation activation)
    {
        if (window is null || window.TryOpenExternalImport(activation)) return;
        var retry = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        retry.Tick += (_, _) =>
        {
            if (window is null || quitting || window.TryOpenExternalImport(activation)) retry.Stop();
        };
        retry.Start();
    }

    /// <summary>
    /// Runs one automation command from the pipe through the controller, the commands that act
    /// only while automation is enabled; an import is re-checked and opened as a start's own.
    /// </summary>
    private Task<LocalAutomationResponse> ReceiveAsync(LocalAutomationRequest request, CancellationToken ct) =>
        Dispatcher.InvokeAsync(async () =>
        {
            // The probe is told to ask again while the client starts; any other command is refused.
            if (controller is null || window is null || !window.AutomationReady)
                return request.Command == LocalAutomationRequest.PanelCommand
                    ? LocalAutomationResponse.Starting : LocalAutomationResponse.Failure("Panel is still starting");
            if (request.Command is "ping" or "desktop" or LocalAutomationRequest.PanelCommand)
            {
                if (request.Command != "ping") ShowWindow();
                return Response(true, "");
            }
            if (!request.Permitted(AutomationEnabled)) return Response(false, L.T("Automation stopped"));
            try
            {
                if (request.Command == LocalAutomationRequest.ImportCommand)
                {
                    var activation = request.Activation();
                    ShowWindow();
                    // The import dialog is modal, so it opens after the reply has gone.
                    Dispatcher.BeginInvoke(() => OpenActivation(activation));
                    return Response(true, "");
                }
                var state = controller.Snapshot;
                // The command runs to its end without the reply's limit; the pipe stops waiting
                // for it after that limit.
                await controller.ExecuteAsync(AutomationContext.Capture(state, request.Automation()).CreateRequest(state), CancellationToken.None);
                return Response(true, "");
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                return Response(false, error.Message);
            }
        }).Task.Unwrap();

    private LocalAutomationResponse Response(bool ok, string message)
    {
        var state = controller!.Snapshot;
        return new(ok, message, window!.AutomationReady, window.ViewModel.IsBusy, state.Phase.ToString(),
            state.ProfileId, state.ProfileName, state.Settings.Mode);
    }

    private void ShowWindow()
    {
        if (window is null) return;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    private async Task QuitAsync()
    {
        if (quitting) return;
        quitting = true;
        exitFailed = false;
        // The controller refuses a quit whose disconnect failed, keeping what a later quit needs
        // to retry: the refusal is shown, the tray shows the failed exit and the program keeps running.
        try { await (controllerDisposal = controller?.DisposeAsync() ?? Task.CompletedTask); }
        catch (Exception error)
        {
            controllerDisposal = null;
            quitting = false;
            exitFailed = true;
            trayMenu?.RefreshAvailability();
            AppDialog.Show(window, error.Message, L.T("Dordator"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        trayMenu?.Dispose();
        tray?.Dispose();
        quitting = true;
        // The pipe's, the controller's and the notifications' work resumes on this thread, so it
        // keeps dispatching until they have ended.
        var ended = DisposeRuntimeAsync();
        var frame = new DispatcherFrame();
        ended.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
        Dispatcher.PushFrame(frame);
        // A shutdown that no quit began (a restart) can't be refused: the controller has recorded
        // its refusal, and the program still ends through base.OnExit, which raises Exit.
        try { ended.GetAwaiter().GetResult(); }
        catch (InvalidOperationException) { }
        base.OnExit(e);
    }

    private async Task DisposeRuntimeAsync()
    {
        if (pipe is not null) await pipe.DisposeAsync();
        try { if (controller is not null) await (controllerDisposal ?? controller.DisposeAsync()); }
        finally { if (notifications is not null) await notifications.DisposeAsync(); }
    }
}
