/*
 * Shows a dialog that checks the proxy recovery state when it loads. It displays the result and
 * lets the user either check again or commit an end action with the ticket from the last check.
 * Both actions go through RunAsync, which sets the busy and committing flags, awaits the injected
 * inspect or end delegate with the window's linked token, and keeps the returned ProxyRecoveryInfo
 * only while the window is still usable. Render then rebuilds every label and button state from
 * those flags and info. A close during a commit is vetoed unless an application exit has cancelled
 * the token and forced it.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

internal sealed class ProxyRecoveryWindow : Window
{
    /// <summary>
    /// Check delegate, awaited on load and on each refresh click; its result replaces info.
    /// </summary>
    private readonly Func<CancellationToken, Task<ProxyRecoveryInfo>> inspect;
    /// <summary>
    /// Commit delegate, given the ticket captured from the latest info whose CanEnd was true.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<ProxyRecoveryInfo>> end;
    /// <summary>
    /// Extra liveness test read by Current; once it returns false, the next RunAsync closes the
    /// window instead of calling a delegate.
    /// </summary>
    private readonly Func<bool> canUse;
    /// <summary>
    /// Linked to the caller's lifetime token, so pending delegate calls are cancelled by
    /// application shutdown or by this window closing.
    /// </summary>
    private readonly CancellationTokenSource cancellation;
    /// <summary>
    /// Cached because the Token property of a CancellationTokenSource throws after disposal, and
    /// Closed disposes the source while a run may still be awaiting.
    /// </summary>
    private readonly CancellationToken token;
    private readonly CancellationTokenRegistration applicationEnding;
    private readonly TextBlock heading;
    private readonly TextBlock message;
    private readonly TextBlock outcome;
    private readonly Button refresh;
    private readonly Button confirm;
    private readonly Button close;
    private readonly Control progress;
    private ProxyRecoveryInfo? info;
    /// <summary>
    /// busy blocks re-entry, committing also blocks closing, started stops a repeated Loaded from
    /// re-running the check, and applicationClosing lets OnClosing allow a close mid-commit.
    /// </summary>
    private bool busy, committing, closed, applicationClosing, started;

    internal ProxyRecoveryWindow(Window? owner, Func<CancellationToken, Task<ProxyRecoveryInfo>> inspect,
        Func<string, CancellationToken, Task<ProxyRecoveryInfo>> end, Func<bool> canUse,
        CancellationToken lifetime = default)
    {
        heading = new TextBlock { Name = "RecoveryHeading", FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        message = new TextBlock { Name = "RecoveryMessage", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        outcome = new TextBlock { Name = "RecoveryOutcome", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        refresh = L.WithText(new Button { Name = "RecoveryRefresh", Content = L.T("重新诊断"), Margin = new Thickness(0, 0, 8, 8) }, ContentControl.ContentProperty, "重新诊断");
        confirm = L.WithText(new Button { Name = "RecoveryEnd", Content = L.T("结束代理"), Margin = new Thickness(0, 0, 8, 8) }, ContentControl.ContentProperty, "结束代理");
        close = L.WithText(new Button { Name = "RecoveryClose", Content = L.T("关闭"), Margin = new Thickness(0, 0, 0, 8) }, ContentControl.ContentProperty, "关闭");
        progress = new Control { Name = "RecoveryProgress", Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        this.inspect = inspect;
        this.end = end;
        this.canUse = canUse;
        cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        token = cancellation.Token;
        if (owner is not null) Owner = owner;
        Title = L.T("代理恢复");
        Width = 570; Height = 390; MinWidth = 420; MinHeight = 310;
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        ShowInTaskbar = owner is null;
        Background = (Brush)FindResource(ClientToken.BackgroundPrimary);
        DialogFrame.StyleToolWindow(this);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(L.WithText(new TextBlock
        {
            Text = "修复会话代理开关；清理故障退出标记；结束托管进程或恢复设置快照",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource(ClientToken.ForegroundSecondary),
            Margin = new Thickness(0, 0, 0, 12),
        }, TextBlock.TextProperty, "修复会话代理开关；清理故障退出标记；结束托管进程或恢复设置快照"));
        // SetResourceReference resolves the style dynamically, so the indicator follows resource
        // changes.
        progress.SetResourceReference(StyleProperty, nameof(ClientProgressStyle.ProxyRecoveryIndicator));
        var header = new DockPanel();
        DockPanel.SetDock(progress, Dock.Left);
        header.Children.Add(progress);
        heading.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(heading);
        var box = new StackPanel();
        box.Children.Add(header);
        box.Children.Add(message);
        box.Children.Add(outcome);
        panel.Children.Add(new Border { Style = (Style)FindResource(ClientToken.ContentSurface), Child = box });
        var buttons = new WrapPanel();
        confirm.Style = (Style)FindResource(ClientToken.ButtonDanger);
        buttons.Children.Add(refresh); buttons.Children.Add(confirm); buttons.Children.Add(close);
        panel.Children.Add(buttons);
        Content = new ScrollViewer { Name = "ProxyRecoveryScrollHost", Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // RunAsync's own busy check drops clicks that arrive while a run is still awaiting.
        refresh.Click += async (_, _) => await RunAsync(false);
        confirm.Click += async (_, _) => await RunAsync(true);
        // Close and Escape are both ignored while committing, so the end request cannot be
        // abandoned halfway.
        close.Click += (_, _) => { if (!committing) Close(); };
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; if (!committing) Close(); } };
        Loaded += async (_, _) => { if (started) return; started = true; close.Focus(); await RunAsync(false); };
        Closing += OnClosing;
        // The registration is disposed before cancelling, so this window's own cancellation does
        // not queue a second close.
        Closed += (_, _) =>
        {
            closed = true;
            info = null;
            applicationEnding.Dispose();
            cancellation.Cancel();
            cancellation.Dispose();
        };
        // The callback may run on whichever thread cancels lifetime, so the close is marshalled to
        // the dispatcher. If lifetime is already cancelled, Register runs it at once and the close
        // is queued from inside the constructor.
        applicationEnding = lifetime.Register(() =>
        {
            if (Dispatcher.HasShutdownStarted) return;
            Dispatcher.BeginInvoke(new Action(CloseForApplicationExit));
        });
        // With info null and busy false, the first paint shows the fallback heading, an empty
        // message and a collapsed confirm button.
        Render();
    }

    /// <summary>
    /// applicationClosing is set before Close so that OnClosing will not veto even while a commit
    /// is in flight. A second call after Closed does nothing.
    /// </summary>
    internal void CloseForApplicationExit()
    {
        if (closed) return;
        applicationClosing = true;
        cancellation.Cancel();
        Close();
    }

    /// <summary>
    /// Checked before and after every await, so a result that arrives after close, cancellation or
    /// shutdown is discarded rather than rendered.
    /// </summary>
    private bool Current => !closed && !token.IsCancellationRequested
        && !Dispatcher.HasShutdownStarted && canUse();

    private async Task RunAsync(bool commit)
    {
        if (closed || busy) return;
        if (!Current) { CloseForApplicationExit(); return; }
        // 快速双击同步进入时 info 尚未由首次诊断填充，必须在 await 前重新验证。
        if (commit && info?.CanEnd != true) return;
        // The ticket is captured before awaiting, so a later change to info cannot alter which
        // ticket is sent.
        var ticket = commit ? info!.Ticket : null;
        busy = true; committing = commit; Render();
        try
        {
            var next = commit
                ? await end(ticket!, token)
                : await inspect(token);
            // Results are dropped if the window became unusable during the await.
            if (Current) info = next;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception)
        {
            if (Current)
            {
                info = new ProxyRecoveryInfo(ProxyRecoveryKind.Blocked,
                    commit ? L.T("代理恢复失败；自动代理归属已取消登记") : L.T("代理恢复诊断失败；自动代理归属已取消登记"));
            }
        }
        finally
        {
            // The flags are always cleared. After that the window either re-renders or closes
            // itself if it is no longer usable.
            busy = false; committing = false;
            if (Current) Render();
            else if (!closed) CloseForApplicationExit();
        }
    }

    private void Render()
    {
        if (closed) return;
        // Progress states take precedence over info. For example, a finished check returning Ready
        // with CanEnd true shows the ready heading with confirm visible and enabled.
        heading.Text = committing ? L.T("正在结束代理") : busy ? L.T("正在诊断")
            : info?.Kind switch
            {
                ProxyRecoveryKind.None => L.T("当前会话没有可恢复的代理"),
                ProxyRecoveryKind.Restorable => L.T("可以修复本会话代理"),
                ProxyRecoveryKind.Ready => L.T("可以结束托管代理"),
                ProxyRecoveryKind.Archived => L.T("已经结束托管代理"),
                ProxyRecoveryKind.PartialFailure => L.T("无法完全恢复"),
                ProxyRecoveryKind.Blocked => L.T("无法恢复代理"),
                _ => L.T("代理恢复"),
            };
        // While idle the message comes from info, or is empty when info is null.
        message.Text = !busy ? info?.Message ?? ""
            : committing ? L.T("正在请求用户授权并提交恢复或结束操作；自动取代归属已取消登记;完成后再关闭")
            : L.T("正在诊断本会话是否拥有需要恢复的系统或 Dordator 代理状态");
        outcome.Text = !busy && info?.Kind == ProxyRecoveryKind.PartialFailure
            ? L.T("部分步骤已完成；详细故障和所有最后凭据已写入脱敏诊断报告")
            : "";
        outcome.Foreground = ClientTheme.Brush("ForegroundSecondary", Brushes.DarkOrange);
        progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        refresh.IsEnabled = !busy;
        // Confirm stays visible but disabled during its own commit, even though info still holds
        // the previous result.
        confirm.Visibility = committing || info?.CanEnd == true ? Visibility.Visible : Visibility.Collapsed;
        confirm.IsEnabled = !busy && info?.CanEnd == true;
        close.IsEnabled = !committing;
        // A finished None or Archived state relabels Close as done.
        close.Content = info?.Kind is ProxyRecoveryKind.None or ProxyRecoveryKind.Archived
            ? L.T("完成") : L.T("关闭");
    }

    private void OnClosing(object? sender, CancelEventArgs args)
    {
        // The veto applies only to a user-initiated close during a commit. An application exit, a
        // cancelled token or dispatcher shutdown always lets the close proceed.
        if (committing && !applicationClosing && !token.IsCancellationRequested
            && !Dispatcher.HasShutdownStarted) args.Cancel = true;
    }
}
