/*
 * Canvas that dims its area with a translucent shade and cuts a rounded hole, outlined in white,
 * over the target rect. It also positions an instruction card beside that hole. The guide calls
 * ShowStep to set the card text, Place with the target rect and host size on each layout change,
 * and FocusNext. The card's Previous, Next and Skip buttons raise the Previous, Next and Finish
 * events. Card placement is the static Position method, which prefers the right side, then left,
 * then below, then above, and keeps a 16-pixel margin from the edges.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

sealed class QuickStartOverlay : Canvas
{
    readonly Path shade;
    readonly Border highlight, card;
    readonly TextBlock progress, title, body;
    readonly Button previous, next;
    internal Rect CardBounds { get; private set; }
    internal Rect TargetBounds { get; private set; }
    public event EventHandler? Previous, Next, Finish;
    public QuickStartOverlay()
    {
        // Shade and highlight ignore hit testing, while the overlay's transparent Background is
        // hit-testable, so clicks anywhere outside the card stop at the overlay.
        shade = new() { Fill = new SolidColorBrush(Color.FromArgb(145, 0, 0, 0)), IsHitTestVisible = false };
        highlight = new()
        {
            BorderBrush = Brushes.White, BorderThickness = new(2),
            CornerRadius = new(12), IsHitTestVisible = false,
        };
        progress = new() { FontSize = 12, Foreground = ClientTheme.Brush(baa.dli.aC(), Brushes.DimGray) };
        title = new() { FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new(0, 14, 0, 10) };
        body = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, LineHeight = 23 };
        previous = L.WithText(new Button { Content = baa.dli.wJ(), Margin = new(0, 0, 10, 0) }, ContentControl.ContentProperty, baa.dli.wJ());
        next = L.WithText(new Button { Content = baa.dli.wj(), IsDefault = true }, ContentControl.ContentProperty, baa.dli.wj());
        Background = Brushes.Transparent;
        // Tab and Ctrl+Tab cycle within the overlay so keyboard focus cannot leave the card for
        // the disabled workspace.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(this, KeyboardNavigationMode.Cycle);
        AutomationProperties.SetName(this, L.T(baa.dli.wK()));
        DockPanel content = new();
        DockPanel header = new();
        Button skip = L.WithText(new Button { Content = baa.dli.wk(), Style = (Style)FindResource(baa.dli.ae()), Padding = new(6, 3, 6, 3) }, ContentControl.ContentProperty, baa.dli.wk());
        skip.Click += (_, _) => Finish?.Invoke(this, EventArgs.Empty);
        DockPanel.SetDock(skip, Dock.Right);
        header.Children.Add(skip);
        header.Children.Add(progress);
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(header);

        // With LastChildFill off, Previous is not stretched; Next is docked right and Previous
        // sits at the left.
        DockPanel buttons = new() { LastChildFill = false, Margin = new(0, 18, 0, 0) };
        next.Style = (Style)FindResource(baa.dli.ah());
        previous.Click += (_, _) => Previous?.Invoke(this, EventArgs.Empty);
        next.Click += (_, _) => Next?.Invoke(this, EventArgs.Empty);
        DockPanel.SetDock(next, Dock.Right);
        buttons.Children.Add(next);
        buttons.Children.Add(previous);
        DockPanel.SetDock(buttons, Dock.Bottom);
        content.Children.Add(buttons);
        StackPanel text = new();
        text.Children.Add(title);
        text.Children.Add(body);
        // Fills the space left between header and buttons, so long text scrolls once MaxHeight
        // limits the card.
        content.Children.Add(new ScrollViewer { Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        card = new()
        {
            Background = (Brush)FindResource(baa.dli.fT()), BorderBrush = (Brush)FindResource(baa.dli.EK()),
            BorderThickness = new(1), CornerRadius = new(14), Padding = new(18), Child = content,
        };
        // Later children draw on top: the shade first, then the outline, then the card.
        Children.Add(shade);
        Children.Add(highlight);
        Children.Add(card);
    }
    public void ShowStep(int step)
    {
        // Steps are zero-based internally and shown one-based.
        progress.Text = L.F(baa.dli.wL(), step + 1);
        // Every step above 2 uses the final text.
        title.Text = L.T(step switch { 0 => baa.dli.wl(), 1 => baa.dli.wM(), 2 => baa.dli.wm(), _ => baa.dli.wN() });
        body.Text = L.T(step switch { 0 => baa.dli.wn(), 1 => baa.dli.wO(), 2 => baa.dli.wo(), _ => baa.dli.wP() });
        AutomationProperties.SetName(card, progress.Text + baa.dli.fi() + title.Text + baa.dli.wp() + body.Text);
        previous.Visibility = step == 0 ? Visibility.Collapsed : Visibility.Visible;
        next.Content = L.T(step == 3 ? baa.dli.wQ() : baa.dli.wj());
    }
    public void FocusNext() => next.Focus();
    public void Place(Rect target, Size size)
    {
        // Skipped until the host has a real size, for example before the first layout.
        if (size.Width <= 0 || size.Height <= 0) return;
        TargetBounds = target;
        // With EvenOdd, the target rect inside the full rect becomes an unshaded hole. Its 12
        // radius matches the highlight's CornerRadius.
        GeometryGroup holes = new() { FillRule = FillRule.EvenOdd };
        holes.Children.Add(new RectangleGeometry(new(size)));
        if (!target.IsEmpty) holes.Children.Add(new RectangleGeometry(target, 12, 12));
        shade.Data = holes;
        highlight.Visibility = target.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
        if (!target.IsEmpty)
        {
            SetLeft(highlight, target.Left); SetTop(highlight, target.Top);
            highlight.Width = target.Width; highlight.Height = target.Height;
        }
        // At most 360 wide and 16 short of each side; a 300-wide host gives 268. The minimum of 1
        // keeps the size positive.
        card.Width = Math.Min(360, Math.Max(1, size.Width - 32));
        card.MaxHeight = Math.Max(1, size.Height - 32);
        // Measured at the chosen width so DesiredSize reflects the wrapped text height.
        card.Measure(new(card.Width, card.MaxHeight));
        CardBounds = Position(target, size, card.DesiredSize);
        SetLeft(card, CardBounds.X); SetTop(card, CardBounds.Y);
    }
    internal static Rect Position(Rect target, Size container, Size requested)
    {
        double w = Math.Min(requested.Width, Math.Max(1, container.Width - 32));
        double h = Math.Min(requested.Height, Math.Max(1, container.Height - 32));
        // Fallback when no side fits: horizontally centred above the target with an 18 gap.
        // Clamping may then push it over the target. With no target, the card goes to the top-left
        // corner.
        double x = target.IsEmpty ? 16 : target.Left + (target.Width - w) / 2;
        double y = target.IsEmpty ? 16 : target.Top - h - 18;
        if (!target.IsEmpty)
        {
            // Example with a 1000x700 host, target (100,100,200,50) and a 360x200 card. The right
            // side has 700 free, at least 360+34, so x=318 and y=25, which stays within the clamp
            // range 16 to 484.
            if (container.Width - target.Right >= w + 18 + 16) { x = target.Right + 18; y = target.Top + (target.Height - h) / 2; }
            else if (target.Left >= w + 18 + 16) { x = target.Left - 18 - w; y = target.Top + (target.Height - h) / 2; }
            else if (container.Height - target.Bottom >= h + 18 + 16) y = target.Bottom + 18;
        }
        // Math.Max keeps each clamp's upper bound at least 16, since Math.Clamp throws when the
        // minimum exceeds the maximum.
        return new(Math.Clamp(x, 16, Math.Max(16, container.Width - w - 16)),
            Math.Clamp(y, 16, Math.Max(16, container.Height - h - 16)), w, h);
    }
}
