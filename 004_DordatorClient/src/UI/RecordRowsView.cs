/*
 * Vertically scrolling list of records, each a row of equal-width label/value columns followed by
 * a divider. A styled skeleton shares the same grid cell and covers the rows only while loading
 * with nothing listed. Both setters end with UpdateSkeleton, so IsLoading and ItemsSource can be
 * set in either order.
 */
using System.Windows;
using System.Windows.Controls;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

sealed class RecordRowsView : ScrollViewer
{
    readonly StackPanel rows = new();
    readonly Control skeleton = new() { Visibility = Visibility.Collapsed };
    bool loading;
    internal RecordRowsView()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // No horizontal scrolling, so star columns share the viewport width and text wraps.
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        skeleton.SetResourceReference(StyleProperty, baa.dli.EH());
        Grid root = new();
        root.Children.Add(rows);
        root.Children.Add(skeleton);
        Content = root;
    }
    internal bool IsLoading
    {
        set { loading = value; UpdateSkeleton(); }
    }
    /// <summary>
    /// Children also counts dividers, but each record adds a row and a divider, so zero children
    /// means zero records.
    /// </summary>
    void UpdateSkeleton() => skeleton.Visibility = loading && rows.Children.Count == 0
        ? Visibility.Visible : Visibility.Collapsed;
    internal IEnumerable<RecordRow> ItemsSource
    {
        set
        {
            rows.Children.Clear();
            // Null is treated as empty; each assignment rebuilds every row from scratch.
            foreach (RecordRow record in value ?? Array.Empty<RecordRow>())
            {
                Grid line = new() { DataContext = record, Margin = new(0, 0, 0, 1) };
                for (int i = 0; i < record.Details.Count; i++)
                {
                    // One star column per detail, so three details get a third of the width each.
                    // A record with no details still adds an empty row and a divider.
                    line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                    DetailItem detail = record.Details[i];
                    // Only the first cell has no left gap; the others sit 12 apart.
                    StackPanel cell = new() { Margin = new(i == 0 ? 0 : 12, 10, 0, 10) };
                    TextBlock label = L.WithText(new TextBlock
                    {
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap
                    }, TextBlock.TextProperty, detail.Label);
                    label.SetResourceReference(TextBlock.ForegroundProperty, baa.dli.aC());
                    cell.Children.Add(label);
                    cell.Children.Add(new TextBlock
                    {
                        Text = detail.Value,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new(0, 5, 0, 0)
                    });
                    Grid.SetColumn(cell, i);
                    line.Children.Add(cell);
                }
                rows.Children.Add(line);
                // A divider follows every record, including the last.
                Border divider = new() { Height = 1, Opacity = .5 };
                divider.SetResourceReference(Border.BackgroundProperty, baa.dli.EK());
                rows.Children.Add(divider);
            }
            UpdateSkeleton();
        }
    }
}
