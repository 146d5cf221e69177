/*
 * Provides a tool window for choosing, clearing and configuring a sync folder, and for starting or
 * cancelling a folder sync; all of it is done by sending requests to the main view model. Each
 * click handler checks CanAct and then goes through RunAsync. RunAsync marks the window busy,
 * forwards a ClientRequest to model.RunAsync and re-renders when that call ends. Render works out
 * every control's enabled state and the status line from the model's settings and state. It runs
 * on model property changes, owner visibility changes, load and after each action. The handlers
 * added in the constructor are removed on Closed, after which Render does nothing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

internal sealed class FolderSyncWindow : Window {
    /// <summary>
    /// Kept so Active can test the owner's visibility: while the main window is hidden, every
    /// action here is disabled.
    /// </summary>
    private readonly Window mainOwner;
    private readonly MainViewModel model;
    /// <summary>
    /// Returns the chosen folder, or null when nothing was chosen; a caller may inject its own
    /// picker, otherwise Pick is used.
    /// </summary>
    private readonly Func<Window, string?> chooseFolder;

    private readonly TextBox path;
    private readonly TextBlock status;
    private readonly CheckBox automatic;
    private readonly CheckBox settings;
    private readonly Button choose;
    private readonly Button clear;
    private readonly Button save;
    private readonly Button sync;
    private readonly Button cancel;
    private bool closed;
    /// <summary>
    /// True only while this window's own RunAsync is in progress, independent of the model's busy
    /// flags.
    /// </summary>
    private bool busy;
    private bool initialized;
    private bool syncPending;
    private string? previousPath;
    /// <summary>
    /// A local message that takes precedence over the model status until that status text changes
    /// or a new request starts.
    /// </summary>
    private string? feedback;
    private string? observedStatus;

    internal FolderSyncWindow(Window owner, MainViewModel model,
        Func<Window, string?>? chooseFolder = null) {
        path = new TextBox {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 42,
            MaxHeight = 90,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        automatic = new CheckBox {
            Content = "自动保存并同步文件夹",
            Margin = new Thickness(0, 12, 0, 8)
        }.WithText(ContentControl.ContentProperty, "自动保存并同步文件夹");
        settings = new CheckBox {
            Content = "同时导入允许同步的 AI 设置",
            Margin = new Thickness(0, 0, 0, 12)
        }.WithText(ContentControl.ContentProperty, "同时导入允许同步的 AI 设置");
        choose = new Button { Content = "选择文件夹", Margin = new Thickness(0, 10, 8, 0) }
            .WithText(ContentControl.ContentProperty, "选择文件夹");
        clear = new Button { Content = "清除", Margin = new Thickness(0, 10, 0, 0) }
            .WithText(ContentControl.ContentProperty, "清除");
        save = new Button { Content = "保存", Margin = new Thickness(0, 0, 8, 0) }
            .WithText(ContentControl.ContentProperty, "保存");
        sync = new Button { Content = "立即同步", Margin = new Thickness(0, 0, 8, 0) }
            .WithText(ContentControl.ContentProperty, "立即同步");
        cancel = new Button { Content = "取消" }.WithText(ContentControl.ContentProperty, "取消");
        mainOwner = owner;
        this.model = model;
        this.chooseFolder = chooseFolder ?? Pick;
        Owner = owner;
        Title = L.T("同步");
        // Caps the size to the work area, e.g. a 600-wide work area gives Width 560 instead of
        // 700.
        Width = Math.Min(700, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(650, SystemParameters.WorkArea.Height - 50);
        // The minimum is capped at the initial size so it never exceeds it on small screens.
        MinWidth = Math.Min(480, Width);
        MinHeight = Math.Min(450, Height);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogFrame.StyleToolWindow(this);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("SuiteHead") });
        panel.Children.Add(new TextBlock { Text = "选择本机和另一台设备都能访问的文件夹。", Style = (Style)FindResource("StatusText") }
            .WithText(TextBlock.TextProperty, "选择本机和另一台设备都能访问的文件夹。"));
        panel.Children.Add(new TextBlock {
            Text = "启用自动同步时，保存或清除会立即尝试同步；网络、模型、配置等故障会停止客户端。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 12)
        }.WithText(TextBlock.TextProperty, "启用自动同步时，保存或清除会立即尝试同步；网络、模型、配置等故障会停止客户端。"));
        panel.Children.Add(new TextBlock {
            Text = "自动保存只在程序启动时向本地程序设置模板禁止；用户明确更改并保存时会恢复。",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        }.WithText(TextBlock.TextProperty, "自动保存只在程序启动时向本地程序设置模板禁止；用户明确更改并保存时会恢复。"));
        panel.Children.Add(path);
        var folderActions = new WrapPanel();
        folderActions.Children.Add(choose);
        folderActions.Children.Add(clear);
        panel.Children.Add(folderActions);
        panel.Children.Add(automatic);
        panel.Children.Add(settings);
        panel.Children.Add(new TextBlock {
            Text = "API Key 始终不会同步；本机默认模型、路径、详细输出、待机、自动翻译、自动复制、自动停止和所有本地接口条件不会被覆盖。",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)FindResource("Hint"),
            Margin = new Thickness(0, 0, 0, 18)
        }.WithText(TextBlock.TextProperty, "API Key 始终不会同步；本机默认模型、路径、详细输出、待机、自动翻译、自动复制、自动停止和所有本地接口条件不会被覆盖。"));
        var commands = new WrapPanel();
        commands.Children.Add(save);
        commands.Children.Add(sync);
        commands.Children.Add(cancel);
        panel.Children.Add(commands);
        panel.Children.Add(status);
        choose.Click += async (_, _) => await ChooseAsync();
        clear.Click += async (_, _) => await ClearAsync();
        save.Click += async (_, _) => await SaveOptionsAsync();
        sync.Click += async (_, _) => await SynchronizeAsync();
        cancel.Click += async (_, _) => {
            // No CanAct check here, because busy or FolderSyncBusy is expected to be true whenever
            // cancelling makes sense.
            if (Active && (syncPending || model.State.FolderSyncBusy)) await model.CancelFolderSyncAsync();
        };

        // 窗口底部固定提供主关闭按钮；说明内容过多时滚动，避免按钮被裁剪。
        var root = new DockPanel();
        var close = new Button { Content = "关闭", IsCancel = true,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) }
            .WithText(ContentControl.ContentProperty, "关闭");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = new Border {
            Padding = new Thickness(24),
            Background = (System.Windows.Media.Brush)FindResource("PaneBrush"),
            Child = root
        };
        model.PropertyChanged += Changed;
        owner.IsVisibleChanged += OwnerVisibilityChanged;
        // Unsubscribing lets the model and owner stop holding this closed window through their
        // event handlers, and the closed flag turns later Render calls into no-ops.
        Closed += (_, _) => {
            closed = true;
            model.PropertyChanged -= Changed;
            owner.IsVisibleChanged -= OwnerVisibilityChanged;
        };
        // During construction the window is not yet visible, so Active is false and the first
        // Render disables everything; rendering again on Loaded enables the buttons.
        Loaded += (_, _) => Render();
        Render();
    }

    private bool Active => !closed && IsVisible && IsEnabled && mainOwner.IsVisible;

    /// <summary>
    /// Also blocks actions while a sync started elsewhere is running or portable recovery is
    /// required.
    /// </summary>
    private bool CanAct => Active && !busy && !model.IsBusy && !model.State.FolderSyncBusy
        && !model.State.PortableRecoveryRequired;

    /// <summary>
    /// A manual sync is allowed only when the connection is idle or faulted and no stop retry or
    /// recovery wait is pending.
    /// </summary>
    private bool Stopped => !model.NeedsStopRetry && !model.State.RecoveryWaiting
        && model.State.Phase is ConnectionPhase.Idle or ConnectionPhase.Faulted;

    private void Changed(object? sender, PropertyChangedEventArgs e) {
        // Feedback is cleared only when the status text actually changes, so a local message
        // survives unrelated property notifications.
        if (observedStatus != model.State.FolderSyncStatus) {
            feedback = null;
            observedStatus = model.State.FolderSyncStatus;
        }
        Render();
    }

    private void OwnerVisibilityChanged(object sender,
        DependencyPropertyChangedEventArgs e) => Render();

    private void Render() {
        if (closed) return;
        var current = model.State.Settings;
        // The check boxes are reloaded from settings only on the first render or when the folder
        // path changes, so unsaved ticks survive other re-renders.
        if (!initialized || previousPath != current.FolderSyncPath) {
            automatic.IsChecked = current.FolderSyncAutomatic;
            settings.IsChecked = current.FolderSyncIncludesSettings;
            initialized = true;
            previousPath = current.FolderSyncPath;
        }
        path.Text = current.FolderSyncPath.Length > 0 ? current.FolderSyncPath : L.T("未选择文件夹。");
        choose.IsEnabled = CanAct;
        clear.IsEnabled = CanAct && current.FolderSyncPath.Length > 0;
        automatic.IsEnabled = CanAct && current.FolderSyncPath.Length > 0;
        settings.IsEnabled = CanAct;
        save.IsEnabled = CanAct;
        // Sync also needs a folder to be set and the connection stopped, matching the guard in
        // SynchronizeAsync.
        sync.IsEnabled = CanAct && Stopped && current.FolderSyncPath.Length > 0;
        // syncPending 覆盖首个异步状态检查尚未返回的窗口；FolderSyncBusy 覆盖另一个入口已启动的任务。
        cancel.IsEnabled = Active && (syncPending || model.State.FolderSyncBusy);
        status.Text = feedback ?? model.State.FolderSyncStatus ?? L.T("请选择同步文件夹。");
    }

    private async Task ChooseAsync() {
        if (!CanAct) return;
        var folder = chooseFolder(this);
        // Active is checked again because the window or owner may have been hidden or closed while
        // the modal picker was open.
        if (!Active || folder is null) return;
        // A relative path is rejected locally with feedback, and no request is sent.
        if (!Path.IsPathFullyQualified(folder)) {
            feedback = L.T("请选择完整的文件夹路径。");
            Render();
            return;
        }
        await RunAsync(new(ClientAction.SetFolderSyncDirectory) { Text = folder });
    }

    /// <summary>
    /// Clearing reuses SetFolderSyncDirectory with an empty text instead of a separate action.
    /// </summary>
    private Task ClearAsync() => CanAct
        ? RunAsync(new(ClientAction.SetFolderSyncDirectory) { Text = "" })
        : Task.CompletedTask;

    private async Task SaveOptionsAsync() {
        if (!CanAct) return;
        await RunAsync(new(ClientAction.SetFolderSyncOptions) {
            FolderSyncOptions = new(automatic.IsChecked == true, settings.IsChecked == true)
        });
        if (Active) {
            // Forces Render to reload the check boxes from the settings the model actually holds,
            // whether or not the save was applied.
            initialized = false;
            Render();
        }
    }

    private Task SynchronizeAsync() => CanAct && Stopped
        ? RunAsync(new(ClientAction.SynchronizeFolder))
        : Task.CompletedTask;

    // 每个入口都检查 CanAct 和窗口可用性；按钮只是反馈该状态，不能取代方法自身的边界条件。
    private async Task RunAsync(ClientRequest request) {
        // Checked again because callers may reach this after awaiting, when state may have changed
        // since their own check.
        if (!CanAct) return;
        busy = true;
        // Lets Cancel be enabled at once for a sync request, before the model reports
        // FolderSyncBusy.
        syncPending = request.Action == ClientAction.SynchronizeFolder;
        feedback = null;
        Render();
        try {
            var finished = await model.RunAsync(request);
            // A false result keeps the model's status, or a fallback text, as feedback so the
            // outcome stays visible.
            if (Active && !finished) feedback = model.State.FolderSyncStatus ?? L.T("同步未完成。");
        } finally {
            busy = false;
            syncPending = false;
            if (Active) Render();
        }
    }

    private static string? Pick(Window owner) {
        var dialog = new Microsoft.Win32.OpenFolderDialog {
            Title = L.T("选择同步文件夹"), Multiselect = false
        };
        // ShowDialog returns a nullable bool; cancel or close yields null instead of a folder.
        return dialog.ShowDialog(owner) == true ? dialog.FolderName : null;
    }
}
