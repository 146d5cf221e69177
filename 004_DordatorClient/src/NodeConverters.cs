/*
 * WPF one-way binding converters for node rows: whether a row can be edited, whether manual-only
 * parts are shown, and a brush chosen by measured delay. Every ConvertBack throws.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Dordator.Client.UI;
using Dordator.Client.ViewModels;

namespace Dordator.Client;

public sealed class NodeEditAvailabilityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Yields false if fewer than two values arrive or either value has the wrong type;
        // otherwise the view model decides.
        return values.Length > 1
            && values[0] is NodeItem node
            && values[1] is MainViewModel viewModel
            && viewModel.CanEditNodeRow(node);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class NodeManualVisibilityConverter : IValueConverter
{
    internal static bool IsManual(string? type)
    {
        // Case-insensitive; null or any other type is not manual.
        return string.Equals(type, "manual", StringComparison.OrdinalIgnoreCase)
            || string.Equals(type, "custom", StringComparison.OrdinalIgnoreCase);
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var visible = IsManual(value as string);
        // With "invert", a manual node is collapsed and any other is visible.
        if (parameter is string option && option == "invert") visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public sealed class NodeDelayBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A node that is testing or has no delay gets the muted brush.
        if (value is not NodeItem node || node.IsTesting || node.DelayMs is not { } delay)
            return Application.Current.TryFindResource("MutedTextBrush") as Brush ?? Brushes.Gray;
        // For example, 80 ms is success, 150 ms is warning, and 700 ms is danger; zero or negative
        // delays also fall through to danger.
        if (delay > 0 && delay < 150)
            return Application.Current.TryFindResource("SuccessBrush") as Brush ?? Brushes.Teal;
        if (delay >= 150 && delay < 700)
            return ClientTheme.Brush("WarningBrush", Brushes.DarkOrange);
        return ClientTheme.Brush("DangerBrush", Brushes.Firebrick);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
