using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

/// <summary>
/// Exports the profiles and settings to a portable archive (or a full backup), reads one back as a
/// preview, and applies or discards that preview; after a failed portable start it retries the
/// recovery. The controller does the work (ClientController.PortableAndRewriteRequests.cs); this window only asks for it.
/// </summary>
internal sealed class PortableSettingsWindow : Window
{
    private readonly Window mainOwner;
    private readonly MainViewModel model;
    private readonly Func<Window, string?> chooseExport;
    private readonly Func<Window, string?> chooseImport;
    private readonly CheckBox backup;
    private readonly Button export;
    private readonly Button import;
    private readonly Button apply;
    private readonly Button discard;
    private readonly Button retry;
    private readonly TextBlock preview;
    private readonly TextBlock status;
    private bool closed;
    private bool busy;
    private string? feedback;

    internal PortableSettingsWindow(Window owner, MainViewModel model,
        Func<Window, string?>? chooseExport = null, Func<Window, string?>? chooseImport = null)
    {
        mainOwner = owner;
        this.model = model;
        this.chooseExport = chooseExport ?? PickExport;
        this.chooseImport = chooseImport ?? PickImport;
        backup = new CheckBox { Margin = new Thickness(0, 0, 0, 12) }
            .WithText(ContentControl.ContentProperty, "Full backup (all profiles and settings)");
        export = new Button { Margin = new Thickness(0, 0, 8, 0) }.WithText(ContentControl.ContentProperty, "Export…");
        import = new Button { Margin = new Thickness(0, 0, 8, 0) }.WithText(ContentControl.ContentProperty, "Import…");
        apply = new Button { Margin = new Thickness(0, 0, 8, 0) }.WithText(ContentControl.ContentProperty, "Apply import");
        discard = new Button { Margin = new Thickness(0, 0, 8, 0) }.WithText(ContentControl.ContentProperty, "Discard");
        retry = new Button { Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }
            .WithText(ContentControl.ContentProperty, "Retry portable recovery");
        preview = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
        Owner = owner;
        L.Bind(this, TitleProperty, "Portable profiles");
        Width = Math.Min(620, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(560, SystemParameters.WorkArea.Height - 50);
        MinWidth = Math.Min(420, Width);
        MinHeight = Math.Min(380, Height);
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DialogFrame.StyleToolWindow(this);

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) }
            .WithText(TextBlock.TextProperty, "Export the profiles to a file, or import them from one. An import is shown first and applied only when you confirm it; it needs the connection stopped."));
        panel.Children.Add(backup);
        var transfer = new WrapPanel();
        transfer.Children.Add(export);
        transfer.Children.Add(import);
        panel.Children.Add(transfer);
        panel.Children.Add(preview);
        var decision = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        decision.Children.Add(apply);
        decision.Children.Add(discard);
        panel.Children.Add(decision);
        panel.Children.Add(retry);
        panel.Children.Add(status);
        export.Click += async (_, _) => await ExportAsync();
        import.Click += async (_, _) => await PreviewAsync();
        apply.Click += async (_, _) =>
        {
            if (model.State.PortablePreview is { } current)
                await RunAsync(new(ClientAction.ApplyPortableImport) { Id = current.Ticket });
        };
        discard.Click += async (_, _) => await RunAsync(new(ClientAction.CancelPortableImport));
        retry.Click += async (_, _) => await RunAsync(new(ClientAction.RetryPortableRecovery));

        var root = new DockPanel();
        var close = new Button { IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) }
            .WithText(ContentControl.ContentProperty, "Close");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        DialogFrame.SetContent(this, root, new Thickness(24));
        model.PropertyChanged += Changed;
        owner.IsVisibleChanged += OwnerVisibilityChanged;
        Closed += (_, _) =>
        {
            closed = true;
            model.PropertyChanged -= Changed;
            owner.IsVisibleChanged -= OwnerVisibilityChanged;
        };
        Loaded += (_, _) => Render();
        Render();
    }

    private bool Active => !closed && IsVisible && IsEnabled && mainOwner.IsVisible;

    private bool CanAct => Active && !busy && !model.IsBusy && !model.State.FolderSyncBusy;

    /// <summary>Reading and applying an import need a stopped connection, as the controller requires.</summary>
    private bool Stopped => !model.NeedsStopRetry && !model.State.RecoveryWaiting
        && model.State.Phase is ConnectionPhase.Idle or ConnectionPhase.Faulted;

    private void Changed(object? sender, PropertyChangedEventArgs e) => Render();

    private void OwnerVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e) => Render();

    private void Render()
    {
        if (closed) return;
        var state = model.State;
        bool recovery = state.PortableRecoveryRequired;
        export.IsEnabled = CanAct && !recovery;
        import.IsEnabled = CanAct && !recovery && Stopped;
        backup.IsEnabled = CanAct && !recovery;
        apply.IsEnabled = CanAct && Stopped && state.PortablePreview is not null;
        discard.IsEnabled = CanAct && state.PortablePreview is not null;
        retry.Visibility = recovery ? Visibility.Visible : Visibility.Collapsed;
        retry.IsEnabled = CanAct && recovery;
        preview.Text = state.PortablePreview is { } current
            ? string.Join(Environment.NewLine, new[]
              {
                  L.F("{0}: {1} added, {2} replaced, {3} managed left out", current.FileName,
                      current.AddedCount, current.ConflictCount, current.ExcludedManagedCount),
                  string.Join(", ", current.ProfileNames)
              }.Concat(current.Warnings))
            : string.Empty;
        status.Text = feedback ?? model.Error ?? state.Notice ?? string.Empty;
    }

    private async Task ExportAsync()
    {
        if (!CanAct) return;
        var path = chooseExport(this);
        if (!Active || path is null) return;
        await RunAsync(new(backup.IsChecked == true ? ClientAction.ExportBackup : ClientAction.ExportPortable) { Text = path });
    }

    private async Task PreviewAsync()
    {
        if (!CanAct || !Stopped) return;
        var path = chooseImport(this);
        if (!Active || path is null) return;
        await RunAsync(new(backup.IsChecked == true ? ClientAction.PreviewBackup : ClientAction.PreviewPortable) { Text = path });
    }

    private async Task RunAsync(ClientRequest request)
    {
        if (!CanAct) return;
        busy = true;
        feedback = null;
        Render();
        try
        {
            if (!await model.RunAsync(request) && Active)
                feedback = model.Error ?? L.T("The operation did not finish.");
        }
        finally
        {
            busy = false;
            if (Active) Render();
        }
    }

    private static string? PickExport(Window owner)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = L.T("Export profiles"),
            Filter = L.T("Archives") + " (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    private static string? PickImport(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = L.T("Import profiles"),
            Filter = L.T("Archives") + " (*.zip)|*.zip",
            CheckFileExists = true
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }
}
