using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

/// <summary>
/// The node detection dialog of the current profile: a detection script run against one target of
/// the node inventory, with its stage, progress, result and log as NodeDetectionViewModel holds
/// them. The window closes only once a running detection is cancelled and the options are saved.
/// </summary>
internal sealed class NodeDetectionWindow : Window
{
    private readonly NodeDetectionViewModel detection;
    private bool closeAccepted;

    internal NodeDetectionWindow(Window owner, MainViewModel model)
    {
        detection = new NodeDetectionViewModel(model);
        DataContext = detection;
        Owner = owner;
        Width = Math.Min(720, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(680, SystemParameters.WorkArea.Height - 50);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogFrame.StyleToolWindow(this);
        L.Bind(this, TitleProperty, "Node detection");

        var targets = new ComboBox
        {
            DisplayMemberPath = nameof(NodeInventoryTarget.Name),
            SelectedValuePath = nameof(NodeInventoryTarget.Id),
            Margin = new Thickness(0, 0, 0, 8)
        };
        targets.SetBinding(ItemsControl.ItemsSourceProperty, nameof(NodeDetectionViewModel.Targets));
        targets.SetBinding(Selector.SelectedValueProperty,
            new Binding(nameof(NodeDetectionViewModel.SelectedTargetId)) { Mode = BindingMode.OneWay });
        targets.SetBinding(IsEnabledProperty, nameof(NodeDetectionViewModel.CanEdit));
        targets.SelectionChanged += async (_, _) =>
        {
            if (targets.SelectedValue is string id && id != detection.SelectedTargetId)
                await detection.SelectTargetAsync(id);
        };
        var script = Input(nameof(NodeDetectionViewModel.Script), 140);
        var argument = Input(nameof(NodeDetectionViewModel.Argument), 0);
        var shorter = new Button { Content = "−", MinWidth = 32 };
        var longer = new Button { Content = "+", MinWidth = 32, Margin = new Thickness(6, 0, 6, 0) };
        shorter.Click += (_, _) => detection.StepTimeout(-1);
        longer.Click += (_, _) => detection.StepTimeout(1);
        shorter.SetBinding(IsEnabledProperty, nameof(NodeDetectionViewModel.CanEdit));
        longer.SetBinding(IsEnabledProperty, nameof(NodeDetectionViewModel.CanEdit));
        var timeout = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        timeout.Children.Add(shorter);
        timeout.Children.Add(longer);
        timeout.Children.Add(Output(nameof(NodeDetectionViewModel.TimeoutLabel)));
        var start = new Button { MinWidth = 88, Margin = new Thickness(0, 0, 8, 0) }
            .WithText(ContentControl.ContentProperty, "Start");
        var cancel = new Button { MinWidth = 88, Margin = new Thickness(0, 0, 8, 0) }
            .WithText(ContentControl.ContentProperty, "Cancel");
        var close = new Button { MinWidth = 88, IsCancel = true }.WithText(ContentControl.ContentProperty, "Close");
        start.SetBinding(IsEnabledProperty, nameof(NodeDetectionViewModel.CanStart));
        cancel.SetBinding(IsEnabledProperty, nameof(NodeDetectionViewModel.CanCancel));
        start.Click += async (_, _) => await detection.StartAsync();
        cancel.Click += async (_, _) => await detection.CancelAsync();
        close.Click += (_, _) => Close();
        var commands = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
        commands.Children.Add(start);
        commands.Children.Add(cancel);
        commands.Children.Add(close);
        var error = Output(nameof(NodeDetectionViewModel.Error));
        error.Foreground = ClientTheme.Brush(ClientTheme.Error, System.Windows.Media.Brushes.Firebrick);
        var logs = Input(nameof(NodeDetectionViewModel.Logs), 120, false);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock().WithText(TextBlock.TextProperty, "Target"));
        panel.Children.Add(targets);
        panel.Children.Add(new TextBlock().WithText(TextBlock.TextProperty, "Detection script"));
        panel.Children.Add(script);
        panel.Children.Add(new TextBlock().WithText(TextBlock.TextProperty, "Argument"));
        panel.Children.Add(argument);
        panel.Children.Add(timeout);
        panel.Children.Add(commands);
        panel.Children.Add(Output(nameof(NodeDetectionViewModel.TargetLabel)));
        panel.Children.Add(Output(nameof(NodeDetectionViewModel.Stage)));
        panel.Children.Add(Output(nameof(NodeDetectionViewModel.Progress)));
        panel.Children.Add(Output(nameof(NodeDetectionViewModel.Result)));
        panel.Children.Add(error);
        panel.Children.Add(logs);
        DialogFrame.SetContent(this, new ScrollViewer
        {
            Content = panel,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        }, new Thickness(22, 18, 22, 18));
        WindowWorkArea.SetConstrain(this, true);

        Closing += async (_, e) =>
        {
            if (closeAccepted) return;
            e.Cancel = true;
            if (detection.IsClosing || !await detection.CloseAsync()) return;
            closeAccepted = true;
            Close();
        };
        Closed += (_, _) => detection.Dispose();
    }

    /// <summary>A text box bound to the path; an editable one follows CanEdit, the log is read-only.</summary>
    private static TextBox Input(string path, double height, bool editable = true)
    {
        var box = new TextBox { Margin = new Thickness(0, 0, 0, 8), IsReadOnly = !editable };
        if (height > 0)
        {
            box.Height = height;
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        box.SetBinding(TextBox.TextProperty, new Binding(path)
        {
            Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        if (editable) box.SetBinding(IsEnabledProperty, nameof(NodeDetectionViewModel.CanEdit));
        return box;
    }

    private static TextBlock Output(string path)
    {
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        text.SetBinding(TextBlock.TextProperty, path);
        return text;
    }
}
