using System.ComponentModel;
using Dordator.Client.Localization;
using Dordator.Client.Runtime;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

/// <summary>
/// The history of script notifications: newest first, each with its title, text, source and
/// time, its actions (copy, open link, view media) and delete; Clear removes the whole history.
/// </summary>
internal static class ScriptNotificationWindow
{
    internal static string SystemDescription(ScriptNotificationSystemState state) => L.T(state switch
    {
        ScriptNotificationSystemState.Enabled => "System notifications are on.",
        ScriptNotificationSystemState.DisabledByUser => "System notifications are turned off in Windows settings.",
        ScriptNotificationSystemState.DisabledByPolicy => "System notifications are turned off by policy.",
        ScriptNotificationSystemState.Unavailable => "System notifications are not available on this computer.",
        _ => "The state of system notifications is not known yet.",
    });

    internal static void Open(Window owner, MainViewModel model)
    {
        var window = new Window
        {
            Owner = owner,
            Width = 560,
            Height = 520,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };
        DialogFrame.StyleToolWindow(window);
        L.Bind(window, Window.TitleProperty, "Notification history");
        var rows = new StackPanel();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var clear = new Button { MinWidth = 88, HorizontalAlignment = HorizontalAlignment.Left }.WithText(ContentControl.ContentProperty, "Clear history");
        var busy = false;
        async Task Run(ClientRequest request)
        {
            if (busy || !model.CanOpenScriptNotifications) return;
            busy = true;
            window.IsEnabled = false;
            try
            {
                if (!await model.RunAsync(request)) status.Text = model.Error ?? L.T("The notification action failed.");
            }
            finally
            {
                busy = false;
                window.IsEnabled = true;
            }
        }
        Button Small(string label, Func<Task> action)
        {
            var button = new Button { Margin = new Thickness(0, 6, 8, 0), Padding = new Thickness(8, 2, 8, 2) }.WithText(ContentControl.ContentProperty, label);
            button.Click += async (_, _) => await action();
            return button;
        }
        void Render()
        {
            var history = model.State.ScriptNotifications;
            rows.Children.Clear();
            status.Text = history.HistoryError ?? string.Empty;
            clear.IsEnabled = history.Records.Count > 0;
            if (history.Records.Count == 0)
                rows.Children.Add(new TextBlock().WithText(TextBlock.TextProperty, "No notifications yet."));
            foreach (var record in history.Records.OrderByDescending(item => item.CreatedAt))
            {
                var item = record.Event;
                var card = new StackPanel();
                card.Children.Add(new TextBlock { Text = item.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
                foreach (var line in new[] { item.Subtitle, item.Body }.Where(text => !string.IsNullOrWhiteSpace(text)))
                    card.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
                card.Children.Add(new TextBlock
                {
                    Text = item.Source + " · " + record.CreatedAt.ToLocalTime().ToString("g") + (record.ActionResult is { Length: > 0 } result ? " · " + result : ""),
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.7,
                });
                var actions = new WrapPanel();
                void Add(string label, ScriptNotificationAction action) => actions.Children.Add(Small(label, () => Run(
                    new ClientRequest(ClientAction.PerformScriptNotificationAction) { Notification = new(record.Id, action) })));
                if (!string.IsNullOrEmpty(item.Text)) Add("Copy", ScriptNotificationAction.Copy);
                if (!string.IsNullOrEmpty(item.Url)) Add("Open link", ScriptNotificationAction.OpenLink);
                if (!string.IsNullOrEmpty(item.MediaUrl)) Add("View media", ScriptNotificationAction.ViewMedia);
                actions.Children.Add(Small("Delete", () => Run(new ClientRequest(ClientAction.DeleteScriptNotification) { Id = record.Id.ToString("D") })));
                card.Children.Add(actions);
                rows.Children.Add(new Border { Child = card, Padding = new Thickness(0, 8, 0, 8), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = SystemColors.ControlLightBrush });
            }
        }
        clear.Click += async (_, _) =>
        {
            if (AppDialog.Show(window, L.T("Delete every notification in the history?"), L.T("Notification history"),
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, null) == MessageBoxResult.OK)
                await Run(new ClientRequest(ClientAction.ClearScriptNotifications));
        };
        void Changed(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is null or "" or nameof(MainViewModel.State)) Render();
        }
        model.PropertyChanged += Changed;
        window.Closed += (_, _) => model.PropertyChanged -= Changed;
        var root = new DockPanel();
        DockPanel.SetDock(clear, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(clear);
        root.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = rows, Margin = new Thickness(0, 10, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        DialogFrame.SetContent(window, root, new Thickness(22, 18, 22, 18));
        Render();
        window.Show();
        _ = Run(new ClientRequest(ClientAction.LoadScriptNotifications));
    }
}
