/*
 * Builds WPF controls that show account details, and turns announcement text into plain text plus
 * a list of links. AccountValueView splits a multi-line value into plain lines and label/value
 * rows, using the read-only, borderless AccountDisplayText for each value. AccountNavigationPanel
 * places a WrapPanel of tabs and its sibling link elements in one row, and switches to an
 * equal-width grid when the row does not fit. Its MeasureOverride stores the column count and row
 * height that ArrangeOverride reuses, so arranging relies on a measure pass having run first.
 * AnnouncementContent.Parse reads plain text or HTML with HtmlAgilityPack and passes every anchor
 * target through SafeLink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Dordator.Client.Localization;
using System.Windows.Controls;
using System.Windows.Automation;
using HtmlAgilityPack;

namespace Dordator.Client.UI;
using Control = System.Windows.Controls.Control;

// Borderless text display control suited for WPF
internal sealed class AccountDisplayText : TextBox
{
    internal AccountDisplayText()
    {
        MinHeight = 0;
        MinWidth = 0;
        IsReadOnly = true;
        AcceptsReturn = true;
        TextWrapping = TextWrapping.Wrap;
        BorderThickness = new Thickness(0);
        Padding = new Thickness(0);
        Background = Brushes.Transparent;
        FocusVisualStyle = null;
        VerticalContentAlignment = VerticalAlignment.Center;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;

        // The template is only a ScrollViewer named PART_ContentHost, which TextBox uses to host
        // its text, so no border or chrome is drawn; making it non-focusable keeps the host out of
        // keyboard focus.
        var scroll = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        scroll.SetValue(UIElement.FocusableProperty, false);
        Template = new ControlTemplate(typeof(TextBox)) { VisualTree = scroll };
    }
}

public sealed class AccountNavigationPanel : Panel
{
    /// <summary>
    /// The key is private, so only MeasureOverride can change IsCompact; outside code can only read
    /// it.
    /// </summary>
    private static readonly DependencyPropertyKey IsCompactPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(IsCompact), typeof(bool), typeof(AccountNavigationPanel), new FrameworkPropertyMetadata(false));
    public static readonly DependencyProperty IsCompactProperty = IsCompactPropertyKey.DependencyProperty;
    public bool IsCompact => (bool)GetValue(IsCompactProperty);
    /// <summary>
    /// TabWidth is the least width one tab counts for in the single-row total, and CompactMinimum
    /// is the least cell width in compact mode.
    /// </summary>
    private const double Gap = 8, TabWidth = 86, CompactMinimum = 120;
    /// <summary>
    /// Both fields are written in MeasureOverride and read back in ArrangeOverride.
    /// </summary>
    private int columns = 1;
    private double rowStride;

    protected override Size MeasureOverride(Size availableSize)
    {
        // The first WrapPanel child hosts the tabs, and all other visible children are links; with
        // no WrapPanel the panel measures as zero size.
        var host = Children.OfType<WrapPanel>().FirstOrDefault();
        if (host is null) return default;
        var tabs = host.Children.Cast<UIElement>().Where(Participates).ToArray();
        var links = Children.Cast<UIElement>().Where(item => item != host && Participates(item)).ToArray();
        int count = tabs.Length + links.Length;
        // Clearing ItemWidth and ItemHeight lets tabs measure at their natural size, which undoes
        // the fixed cell size left by an earlier compact pass.
        host.ItemWidth = double.NaN;
        host.ItemHeight = double.NaN;
        foreach (var tab in tabs) tab.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        foreach (var link in links) link.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        // Each tab counts at least TabWidth+Gap (94), links count at their desired width, and one
        // trailing Gap is taken off; tabs of 60 and 100 plus a 50-wide link give 94+100+50-8 =
        // 236.
        double total = Math.Max(0, tabs.Sum(tab => Math.Max(TabWidth + Gap, tab.DesiredSize.Width)) + links.Sum(link => link.DesiredSize.Width) - (count > 0 ? Gap : 0));
        // An infinite available width never turns on compact mode, so the panel stays in one row
        // when the parent does not limit its width.
        SetValue(IsCompactPropertyKey, double.IsFinite(availableSize.Width) && availableSize.Width < total);
        if (!IsCompact)
        {
            host.ItemWidth = double.NaN;
            host.ItemHeight = double.NaN;
            host.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            // The row height is the tallest of the tab host and the links, and it is kept in
            // rowStride for arranging.
            rowStride = Math.Max(host.DesiredSize.Height, links.Select(link => link.DesiredSize.Height).DefaultIfEmpty().Max());
            return new(total, Math.Max(0, rowStride - (count > 0 ? Gap : 0)));
        }
        // Columns = floor((W+Gap)/(CompactMinimum+Gap)), limited to at most the item count and at
        // least 1; with W=400 this gives floor(408/128) = 3.
        columns = Math.Max(1, Math.Min(count, (int)Math.Floor((availableSize.Width + Gap) / (CompactMinimum + Gap))));
        // Each cell gets an equal share of the width plus one Gap: (400+8)/3 = 136.
        double itemWidth = (availableSize.Width + Gap) / columns;
        foreach (var item in tabs.Concat(links)) item.Measure(new(itemWidth, double.PositiveInfinity));
        rowStride = tabs.Concat(links).Select(item => item.DesiredSize.Height).DefaultIfEmpty().Max();
        host.ItemWidth = itemWidth;
        host.ItemHeight = rowStride;
        // Measuring the host at W+Gap lets exactly `columns` cells of itemWidth fit in each row.
        host.Measure(new(availableSize.Width + Gap, double.PositiveInfinity));
        // Height = rows × rowStride − Gap; 5 items in 3 columns with rowStride 40 give 2×40−8 =
        // 72.
        return new(availableSize.Width, Math.Max(0, Math.Ceiling(count / (double)columns) * rowStride - Gap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var host = Children.OfType<WrapPanel>().FirstOrDefault();
        if (host is null) return finalSize;
        // Here count covers tabs only, so links continue the grid numbering after the last tab.
        int count = host.Children.Cast<UIElement>().Count(Participates);
        var links = Children.Cast<UIElement>().Where(item => item != host && Participates(item)).ToArray();
        if (!IsCompact)
        {
            // In single-row mode the host takes its desired width and links follow it left to
            // right, each rowStride tall.
            double x = host.DesiredSize.Width;
            host.Arrange(new(0, 0, x, rowStride));
            foreach (var link in links)
            {
                link.Arrange(new(x, 0, link.DesiredSize.Width, rowStride));
                x += link.DesiredSize.Width;
            }
            return finalSize;
        }
        double itemWidth = (finalSize.Width + Gap) / columns;
        host.Arrange(new(0, 0, finalSize.Width + Gap, Math.Ceiling(count / (double)columns) * rowStride));
        for (int i = 0; i < links.Length; i++)
        {
            int index = count + i;
            // With 4 tabs and 3 columns, the first link gets index 4 and lands in column 1 of row
            // 1.
            links[i].Arrange(new(index % columns * itemWidth, index / columns * rowStride, itemWidth, rowStride));
        }
        return finalSize;
    }

    /// <summary>
    /// Only Collapsed items are left out; Hidden items still take a slot.
    /// </summary>
    private static bool Participates(UIElement item) => item.Visibility != Visibility.Collapsed;
}

internal sealed class AccountValueView : ContentControl
{
    private string value = string.Empty;

    /// <summary>
    /// Assigning an equal string does nothing; any change rebuilds the whole content in Render.
    /// </summary>
    internal string Value
    {
        get => value;
        set
        {
            if (this.value == value) return;
            this.value = value;
            Render();
        }
    }

    private void Render()
    {
        var panel = new StackPanel();
        // Blank lines are skipped, and each other line is split at its first full-width colon,
        // U+FF1A; a line without one is shown as plain text.
        foreach (var line in value.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            int split = line.IndexOf('：');
            if (split < 0)
                panel.Children.Add(new AccountDisplayText { Text = line, FontSize = 15, Margin = new(0, 5, 0, 5) });
            else
            {
                // A row has a fixed 120-wide label column with muted text and a star-sized value
                // column with right-aligned text.
                var row = new Grid { Margin = new(0, 7, 0, 7) };
                row.ColumnDefinitions.Add(new() { Width = new(120) });
                row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                var key = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 20, 0), VerticalAlignment = VerticalAlignment.Center }.WithText(TextBlock.TextProperty, line[..split]);
                key.SetResourceReference(TextBlock.ForegroundProperty, ThemeTokens.Muted);
                var input = new AccountDisplayText { Text = line[(split + 1)..], TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                // For these four labels the literal Text is replaced by a binding built from
                // LocalTextExtension over a DetailItem of the label and value.
                if (line[..split] is "当前余额" or "可用余额" or "用币金额" or "冻结余额")
                    BindingOperations.SetBinding(input, TextBox.TextProperty, new LocalTextExtension { Value = new Binding { Source = new DetailItem(line[..split], line[(split + 1)..]) }, IsDetail = true }.CreateBinding());
                // This label's value is shown larger, in semibold and in the accent colour.
                if (line.StartsWith("账户代号", StringComparison.Ordinal))
                {
                    input.FontSize = 24; input.FontWeight = FontWeights.SemiBold;
                    input.SetResourceReference(Control.ForegroundProperty, ThemeTokens.Accent);
                }
                Grid.SetColumn(input, 1);
                row.Children.Add(key); row.Children.Add(input); panel.Children.Add(row);
            }
        }
        var border = new Border { Padding = new(16), CornerRadius = new(12), Child = panel, Margin = new(0, 4, 0, 8) };
        // Resource references, not fixed brushes, so the colours follow changes to the theme
        // resources.
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceAltBrush");
        Content = border;
        // Assistive technology gets the raw value string as the control's name.
        AutomationProperties.SetName(this, value);
    }
}

// Structured notice text and HTML converted to text, with recursive filtering of tags such as scripts/styles/iframes, DOM node limits, and length limits.
public sealed record AnnouncementContent(string Text, IReadOnlyList<AnnouncementLink> Links)
{
    /// <summary>
    /// Hidden elements are skipped together with their whole subtree; Blocks elements get line
    /// breaks before and after their content.
    /// </summary>
    private static readonly HashSet<string> Hidden = new(StringComparer.OrdinalIgnoreCase) { "script", "style", "iframe", "object", "embed", "noscript", "template", "head", "title", "meta", "link", "canvas", "svg", "form", "input", "button", "select", "textarea", "audio", "video", "source" };
    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase) { "address", "article", "aside", "blockquote", "div", "dl", "dt", "dd", "figcaption", "figure", "footer", "header", "li", "main", "nav", "ol", "p", "pre", "section", "table", "tbody", "td", "tfoot", "th", "thead", "tr", "ul" };

    /// <summary>
    /// Returns null for blank input or input with control characters; otherwise it returns what
    /// SupportDestination.Https gives for the trimmed string.
    /// </summary>
    public static Uri SafeUrl(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        // Reject links that carry control characters.
        if (value.Any(char.IsControl)) return null;
        return SupportDestination.Https(value);
    }

    public static Uri SafeLink(string? value, Uri website)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        value = value.Trim();
        if (value.Any(char.IsControl)) return null;
        // A value that SafeUrl accepts as it is gets returned at once; only the other values are
        // tried as relative paths.
        if (SafeUrl(value) is { } absolute) return absolute;
        // Other schemes and backslashes are rejected.
        if (Regex.IsMatch(value, @"\A[A-Za-z][A-Za-z0-9+.-]*:") || value.Contains('\\')) return null;
        // Relative addresses are resolved against the announcement's website.
        if (SafeUrl(website?.AbsoluteUri) is not { } baseUri) return null;
        // The resolved address goes through SafeUrl again, so relative links pass the same check
        // as absolute ones.
        return Uri.TryCreate(baseUri, value, out Uri resolved) ? SafeUrl(resolved.AbsoluteUri) : null;
    }

    // Extract visible text, links and paragraph layout:
    // 1. The `<a>` targets go through SafeLink;
    // 2. `script/style/iframe` and other non-text tags are dropped;
    // 3. block tags such as `p/br/div/li/tr` become line breaks to preserve the layout;
    // 4. Link titles are plain text.
    public static AnnouncementContent Parse(string? content, Uri website = null)
    {
        if (string.IsNullOrWhiteSpace(content)) return new(string.Empty, Array.Empty<AnnouncementLink>());
        // Inputs longer than 2,097,152 characters are not parsed and get a localized notice.
        if (content.Length > 2_097_152) return new(L.T("公告内容过长，已跳过显示"), Array.Empty<AnnouncementLink>());
        try
        {
            // When no tag-like text is found, each newline becomes a paragraph boundary, so plain
            // text goes through the same block handling; a regex timeout throws and ends in the
            // catch below.
            string source = Regex.IsMatch(content, @"<\s*[A-Za-z][^>]*>", RegexOptions.None, TimeSpan.FromSeconds(1)) ? content : "<p>" + content.Replace("\r\n", "</p><p>").Replace("\n", "</p><p>") + "</p>";
            // Caps the depth of nested child nodes at 256.
            var doc = new HtmlDocument { OptionMaxNestedChildNodes = 256 };
            doc.LoadHtml(source);
            var text = new StringBuilder();
            var links = new List<AnnouncementLink>();
            void Visit(HtmlNode node)
            {
                // Text nodes are appended after entities are decoded; comments and other node
                // types add nothing.
                if (node.NodeType == HtmlNodeType.Text) { text.Append(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text)); return; }
                if (node.NodeType is not (HtmlNodeType.Document or HtmlNodeType.Element)) return;
                string name = node.Name.ToLowerInvariant();
                if (Hidden.Contains(name)) return;
                if (name == "br") { text.Append('\n'); return; }
                if (name == "hr") { text.Append("\n"); return; }
                if (Blocks.Contains(name)) text.Append("\n");
                if (name == "li") text.Append("• ");
                if (name is "tr" or "work" or "section") text.Append('\n');
                // The position before the children are visited marks where an anchor's own text
                // begins, so its label is only what its children produced.
                int before = text.Length;
                foreach (var child in node.ChildNodes) Visit(child);
                if (name == "a")
                {
                    var safe = SafeLink(HtmlEntity.DeEntitize(node.GetAttributeValue("href", string.Empty)), website);
                    // Links are compared by Url, so a repeated target keeps the label of its first
                    // anchor.
                    if (safe is not null && !links.Any(l => l.Url == safe))
                    {
                        string label = Normalize(text.ToString(before, text.Length - before)).Replace('\n', ' ');
                        // Newlines in the label become spaces; an empty label gets a default
                        // localized title.
                        links.Add(new(label.Length == 0 ? L.T("打开公告链接") : label, safe));
                    }
                }
                // A trailing space keeps adjacent inline runs from merging into one word.
                if (name is "span" or "font") text.Append(' ');
                if (Blocks.Contains(name)) text.Append("\n");
                if (name is "li" or "tr" or "work" or "section") text.Append('\n');
            }
            Visit(doc.DocumentNode);
            return new(Normalize(text.ToString()), links);
        }
        catch (Exception)
        {
            // Any exception during parsing gives the same notice and no links.
            return new(L.T("公告内容过长，已跳过显示"), Array.Empty<AnnouncementLink>());
        }
    }
    /// <summary>
    /// Turns literal backslash-n into newlines, CR into LF and non-breaking spaces into spaces,
    /// then trims each line and collapses blank runs to one empty line, dropping blanks at both
    /// ends; "\n\n a \n\n\n b \n" becomes "a\n\nb".
    /// </summary>
    private static string Normalize(string value)
    {
        var lines = new List<string>();
        // If the remote page writes plain text directly, convert the `\n` escape here.
        if (value.Contains("\\n", StringComparison.Ordinal)) value = value.Replace("\\n", "\n");
        foreach (var one in value.Replace("\r", "\n").Replace("\u00A0", " ").Split('\n')) { var line = one.Trim(); if (line.Length > 0) lines.Add(line); else if (lines.Count > 0 && lines[^1] != string.Empty) lines.Add(string.Empty); }
        if (lines.Count > 0 && lines[^1] == string.Empty) lines.RemoveAt(lines.Count - 1);
        return string.Join('\n', lines);
    }
}

/// <summary>
/// One link found in an announcement: its display title and the absolute address that SafeLink
/// returned.
/// </summary>
public sealed record AnnouncementLink(string Title, Uri Url);
