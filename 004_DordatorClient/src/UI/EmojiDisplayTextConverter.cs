/*
 * Converts string values for display by replacing each tab with four spaces, and passes any other
 * value through unchanged; it is one-way, because ConvertBack throws.
 */
using System.Globalization;
using System.Windows.Data;

namespace Dordator.Client.UI;

public sealed class EmojiDisplayTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string text
            ? text.Replace("\t", "    ", StringComparison.Ordinal)
            : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
