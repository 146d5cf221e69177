using System.Windows;

namespace Dordator.Client.UI;

/// <summary>
/// Keeps a window inside the work area of the screen: it is never larger than the work area, and
/// a window that moves or grows past an edge is moved back inside.
/// </summary>
internal static class WindowWorkArea
{
    internal static void SetConstrain(Window window, bool constrain)
    {
        window.SizeChanged -= Fit;
        window.LocationChanged -= Fit;
        if (!constrain) return;
        window.SizeChanged += Fit;
        window.LocationChanged += Fit;
        Fit(window, EventArgs.Empty);
    }

    private static void Fit(object? sender, EventArgs e)
    {
        if (sender is not Window window || window.WindowState != WindowState.Normal) return;
        var area = SystemParameters.WorkArea;
        window.MaxWidth = area.Width;
        window.MaxHeight = area.Height;
        if (!window.IsLoaded) return;
        var fitted = FitPosition(new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight), area);
        if (fitted.X != window.Left) window.Left = fitted.X;
        if (fitted.Y != window.Top) window.Top = fitted.Y;
    }

    /// <summary>
    /// The top-left corner that keeps the bounds inside the work area; bounds larger than the area
    /// keep to its top-left corner.
    /// </summary>
    internal static Point FitPosition(Rect bounds, Rect workArea) => new(
        Math.Max(workArea.Left, Math.Min(bounds.Left, workArea.Right - bounds.Width)),
        Math.Max(workArea.Top, Math.Min(bounds.Top, workArea.Bottom - bounds.Height)));
}
