/*
 * Shows one paged list of records, either traffic or invitations, for the account that was signed
 * in when the window opened. The previous, next and refresh buttons, the page-size box and the
 * Loaded event all call LoadAsync. LoadAsync sends a page request through the view model, then
 * reads the rows, total and page back from the model's state to fill the grid, the page label and
 * the button states. A busy flag stops loads from overlapping. When the model's state changes,
 * ModelChanged clears the window if the user signed out or a different account is now signed in.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dordator.Client;
using Dordator.Client.Localization;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client.UI;

public sealed class RecordsWindow : Window
{
    private readonly MainViewModel model;
    /// <summary>
    /// Chooses whether every request and every state field read in this window is for traffic or
    /// for invitations.
    /// </summary>
    private readonly bool traffic;
    private readonly RecordRowsView grid = new();
    private readonly TextBlock status = new() { Margin = new Thickness(0, 10, 0, 10) };
    private readonly TextBlock pageLabel = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 14, 0) };
    private readonly Button previous = L.WithText(new Button { Content = "zq58DI:GA" }, ContentControl.ContentProperty, "zq58DI:GA");
    private readonly Button next = L.WithText(new Button { Content = "<w<a\"I[FO" }, ContentControl.ContentProperty, "<w<a\"I[FO");
    private readonly Button refresh = L.WithText(new Button { Content = "031xde:+1", HorizontalAlignment = HorizontalAlignment.Left }, ContentControl.ContentProperty, "031xde:+1");
    private readonly ComboBox pageSize = new() { Width = 100, Margin = new Thickness(12,0,0,0), ItemsSource = new[] { 10, 20, 50, 100 }, SelectedItem = 20 };
    /// <summary>
    /// The current page, counted from 1. After each load it is set to the page the model's state
    /// reports, not the page that was requested.
    /// </summary>
    private int current = 1;
    private bool busy;
    /// <summary>
    /// The email captured when the window opens. Loads, and any results that arrive, are ignored
    /// once the state's email differs from it.
    /// </summary>
    private readonly string accountAtOpen;

    public RecordsWindow(Window owner, MainViewModel model, bool traffic)
    {
        this.model = model;
        this.traffic = traffic;
        accountAtOpen = model.State.Email;
        Owner = owner;
        Title = traffic ? L.T("Traffic records") : L.T("Invite records");
        Width = 760; Height = 520; MinWidth = 570; MinHeight = 380; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        DialogFrame.StyleToolWindow(this);
        StackPanel header = new();
        header.Children.Add(new TextBlock { Text = Title, FontSize = 20, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = traffic ? L.T("Recent traffic rows returned by the shared client service.")
            : L.T("Recent invite rows returned by the shared client service."), Style = (Style)FindResource(ThemeResources.CaptionTextBlockStyle) });
        DockPanel.SetDock(header, Dock.Top);
        DockPanel footer = new() { Margin = new Thickness(0, 15, 0, 0) };
        StackPanel controls = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        controls.Children.Add(previous);
        controls.Children.Add(pageLabel);
        controls.Children.Add(next);
        controls.Children.Add(pageSize);
        DockPanel.SetDock(controls, Dock.Right);
        footer.Children.Add(controls);
        footer.Children.Add(refresh);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel content = new();
        content.Children.Add(header);
        content.Children.Add(footer);
        DockPanel.SetDock(status, Dock.Top);
        content.Children.Add(status);
        content.Children.Add(grid);
        Content = new Border { Padding = new Thickness(24), Background = (Brush)FindResource(ThemeResources.WindowBackgroundBrush), Child = content };
        previous.Click += async (_, _) => await LoadAsync(Math.Max(1, current - 1));
        // Staying on the same page at int.MaxValue keeps current + 1 from overflowing.
        next.Click += async (_, _) => await LoadAsync(current < int.MaxValue ? current + 1 : current);
        refresh.Click += async (_, _) => await LoadAsync(current);
        // The IsLoaded check skips selection changes that happen before the window has loaded,
        // since Loaded already does the first load.
        pageSize.SelectionChanged += async (_, _) => { if (IsLoaded) await LoadAsync(1); };
        Loaded += async (_, _) => await LoadAsync(1);
        model.PropertyChanged += ModelChanged;
        // Detaching the handler on close stops the model from keeping the closed window alive or
        // updating its controls.
        Closed += (_, __) => model.PropertyChanged -= ModelChanged;
    }

    private void ModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name means every property changed, so it is handled the same way as a
        // change to State.
        if (e.PropertyName is not null and not nameof(MainViewModel.State))
            return;
        if (model.State.IsAuthenticated && model.State.Email == accountAtOpen)
            return;
        grid.ItemsSource = null;
        status.Text = L.T("XV?0WN என:A");
        previous.IsEnabled = next.IsEnabled = refresh.IsEnabled = pageSize.IsEnabled = false;
    }

    private async Task LoadAsync(int page)
    {
        // The busy flag is a plain bool because all the handlers that call this method run on the
        // UI thread, so a click during a load is simply dropped.
        if (busy || !model.State.IsAuthenticated || model.State.Email != accountAtOpen) return;
        busy = true;
        grid.IsLoading = true;
        previous.IsEnabled = next.IsEnabled = refresh.IsEnabled = pageSize.IsEnabled = false;
        status.Text = L.T("KaO'6>");
        try
        {
            // If the request fails, the status shows the model's error or a fallback text. The
            // finally block still runs and decides whether refresh is enabled again.
            if (!await model.RunAsync(new ClientRequest(traffic ? ClientAction.TrafficRecordsPage : ClientAction.InvitationRecordsPage)
                { Page = page, PageSize = (int)pageSize.SelectedItem! }))
            { status.Text = model.Error ?? L.T("JisHxVfx;EWPwK35V0s");return; }
            // The account can change while the request is awaited. In that case ModelChanged has
            // already cleared the window, so nothing here should overwrite it.
            if (!model.State.IsAuthenticated || model.State.Email != accountAtOpen) return;
            IReadOnlyList<RecordRow> rows = traffic ? model.State.TrafficRecords : model.State.InvitationRecords;
            long total = traffic ? model.State.TrafficTotal : model.State.InvitationTotal;
            current = traffic ? model.State.TrafficPage : model.State.InvitationPage;
            int size = traffic ? model.State.TrafficPageSize : model.State.InvitationPageSize;
            // This is ceiling division. For example, a total of 45 with a size of 20 gives 44 / 20
            // + 1 = 3 pages, and a total of 0 gives 1 page. Math.Max guards against a page size of
            // 0.
            long pages = total > 0 ? (total - 1) / Math.Max(1, size) + 1 : 1;
            grid.ItemsSource = rows;
            status.Text = rows.Count == 0 ? L.T("XVOiO(seWO:~yC") : L.F("V(a#I&O(L[^VO(bo9sNb:#}?8Y6On:Q;8`aAK[sEKO(s|9:NojN:sn?n<w<'IO&r@tO(s|9:()", total);
            pageLabel.Text = L.F("D.P5;9 {0:D} / {1:D}", current, pages);
            previous.IsEnabled = current > 1;
            next.IsEnabled = current < pages;
        }
        finally { busy = false; grid.IsLoading = false; refresh.IsEnabled = model.State.IsAuthenticated && model.State.Email == accountAtOpen; this.pageSize.IsEnabled = refresh.IsEnabled; }
    }
}
