using System.Diagnostics;
using System.Windows.Documents;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

/// <summary>
/// The announcements of the signed-in account, as the presentation holds them: each with its
/// title, its text and its safe links. The list follows the presentation while the window is open.
/// </summary>
internal sealed class AnnouncementWindow : Window
{
    private readonly AnnouncementPresentation presentation;
    private readonly StackPanel notices = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };

    internal AnnouncementWindow(Window owner, AnnouncementPresentation presentation)
    {
        this.presentation = presentation;
        DialogFrame.StyleToolWindow(this);
        Owner = owner;
        Width = 560;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        L.Bind(this, TitleProperty, "Announcements");
        var close = new Button { MinWidth = 88, HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true, Margin = new Thickness(0, 12, 0, 0) }
            .WithText(ContentControl.ContentProperty, "Close");
        close.Click += (_, _) => Close();
        var root = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        DockPanel.SetDock(status, Dock.Top);
        root.Children.Add(close);
        root.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = notices, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        DialogFrame.SetContent(this, root, new Thickness(22, 18, 22, 18));
        WindowWorkArea.SetConstrain(this, true);
        presentation.Changed += Changed;
        Closed += (_, _) => presentation.Changed -= Changed;
        Render();
    }

    private void Changed(object? sender, EventArgs e)
    {
        if (Dispatcher.CheckAccess()) Render();
        else Dispatcher.BeginInvoke(Render);
    }

    private void Render()
    {
        status.Text = presentation.IsLoading ? L.T("Loading announcements…") : presentation.Error ?? string.Empty;
        notices.Children.Clear();
        if (!presentation.IsLoading && presentation.Notices.Count == 0)
            notices.Children.Add(new TextBlock().WithText(TextBlock.TextProperty, "No announcements."));
        foreach (var notice in presentation.Notices)
        {
            var content = AnnouncementContent.Parse(notice.Content);
            var card = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            card.Children.Add(new TextBlock { Text = notice.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            card.Children.Add(new TextBlock { Text = content.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
            var links = content.Links.ToList();
            if (AnnouncementContent.SafeUrl(notice.Url?.AbsoluteUri) is { } url && links.All(link => link.Url != url))
                links.Add(new AnnouncementLink(url.AbsoluteUri, url));
            foreach (var link in links)
            {
                var hyperlink = new Hyperlink(new Run(link.Title)) { NavigateUri = link.Url };
                hyperlink.RequestNavigate += (_, e) =>
                {
                    e.Handled = true;
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
                };
                card.Children.Add(new TextBlock(hyperlink) { Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            }
            notices.Children.Add(card);
        }
    }
}
