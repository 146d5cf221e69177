using System.ComponentModel;
using Dordator.Client.Localization;
using Dordator.Client.ViewModels;
using Microsoft.Win32;

namespace Dordator.Client.UI;

/// <summary>
/// The diagnostic journal: one row for each recorded event, and buttons to reload, clear, export
/// and copy it. The journal loads once the view is shown; the confirmation, file choice and copy
/// steps can be replaced by the caller.
/// </summary>
internal sealed class DiagnosticsView : StackPanel
{
    private readonly Window? owner;
    private readonly Window? host;
    private readonly MainViewModel model;
    private readonly Func<Window, bool>? confirmClear;
    private readonly Func<Window, string?>? chooseFile;
    private readonly Action<string>? copyText;
    private readonly TextBlock notice = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly StackPanel rows = new();
    private readonly Button reload, clear, export, copy;
    private bool busy, loaded;

    internal DiagnosticsView(Window? owner, MainViewModel model, Func<Window, bool>? confirmClear = null,
        Func<Window, string?>? chooseFile = null, Action<string>? copyText = null, Window? host = null)
    {
        this.owner = owner;
        this.host = host;
        this.model = model;
        this.confirmClear = confirmClear;
        this.chooseFile = chooseFile;
        this.copyText = copyText;
        reload = Action("WPF_Diagnostics_Reload", ReloadAsync);
        clear = Action("WPF_Diagnostics_Clear", ClearAsync);
        export = Action("WPF_Diagnostics_Export", ExportAsync);
        copy = Action("WPF_Diagnostics_Copy", () => { Copy(); return Task.CompletedTask; });
        var buttons = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
        foreach (var button in new[] { reload, clear, export, copy }) buttons.Children.Add(button);
        Children.Add(notice);
        Children.Add(buttons);
        Children.Add(rows);
        Children.Add(status);
        Loaded += async (_, _) =>
        {
            model.PropertyChanged += Changed;
            Render();
            if (loaded) return;
            loaded = true;
            await ReloadAsync();
        };
        Unloaded += (_, _) => model.PropertyChanged -= Changed;
    }

    private Window Dialogs => Window.GetWindow(this) ?? host ?? owner ?? Application.Current.MainWindow;

    internal async Task ReloadAsync() => await Run(new ClientRequest(ClientAction.LoadDiagnostics));

    internal async Task ClearAsync()
    {
        var window = Dialogs;
        var confirmed = confirmClear?.Invoke(window) ?? AppDialog.Show(window, L.T("WPF_Diagnostics_ClearConfirm"),
            L.T("WPF_Diagnostics"), MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, null) == MessageBoxResult.OK;
        if (confirmed) await Run(new ClientRequest(ClientAction.ClearDiagnostics));
    }

    internal async Task ExportAsync()
    {
        var window = Dialogs;
        var destination = chooseFile is not null ? chooseFile(window) : ChooseFile(window);
        if (string.IsNullOrWhiteSpace(destination)) return;
        if (await Run(new ClientRequest(ClientAction.ExportDiagnostics) { Text = destination }))
            L.Bind(status, TextBlock.TextProperty, "WPF_Diagnostics_Exported");
    }

    private static string? ChooseFile(Window owner)
    {
        var dialog = new SaveFileDialog { FileName = "dordator-diagnostics.json", Filter = "JSON|*.json", AddExtension = true };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    private void Copy()
    {
        var text = string.Join(Environment.NewLine, Rows().Select(row => row.Detail));
        if (copyText is not null) copyText(text);
        else Clipboard.SetText(text);
        L.Bind(status, TextBlock.TextProperty, "WPF_Diagnostics_Copied");
    }

    private async Task<bool> Run(ClientRequest request)
    {
        if (busy) return false;
        busy = true;
        Render();
        status.Text = "";
        try
        {
            var done = await model.RunAsync(request);
            if (!done) status.Text = model.Error ?? L.T("WPF_Diagnostics_Failed");
            return done;
        }
        finally
        {
            busy = false;
            Render();
        }
    }

    private IEnumerable<DiagnosticRow> Rows() => model.State.Diagnostics.Events
        .OrderByDescending(item => item.Utc).Select(DiagnosticRow.From);

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is null or "" or nameof(MainViewModel.State)) Render();
    }

    private void Render()
    {
        var journal = model.State.Diagnostics;
        L.Bind(notice, TextBlock.TextProperty, !journal.JournalAvailable ? "WPF_Diagnostics_Unavailable"
            : journal.PreviousSessionIncomplete ? "WPF_Diagnostics_PreviousSessionIncomplete" : "WPF_Diagnostics_Description");
        rows.Children.Clear();
        foreach (var row in Rows())
            rows.Children.Add(new TextBlock { Text = row.Detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
        if (rows.Children.Count == 0)
            rows.Children.Add(new TextBlock().WithText(TextBlock.TextProperty, "WPF_Diagnostics_Empty"));
        foreach (var button in new[] { reload, clear, export }) button.IsEnabled = !busy && !model.IsBusy;
        copy.IsEnabled = rows.Children.Count > 0 && model.State.Diagnostics.Events.Count > 0;
    }

    private static Button Action(string label, Func<Task> run)
    {
        var button = new Button { MinWidth = 88, Margin = new Thickness(0, 0, 10, 0) }.WithText(ContentControl.ContentProperty, label);
        button.Click += async (_, _) => await run();
        return button;
    }
}
