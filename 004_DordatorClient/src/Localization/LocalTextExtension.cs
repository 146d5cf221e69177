/*
 * XAML markup extension that shows a bound value in the UI language and refreshes it when the
 * language changes. It pairs the value with the language revision in a MultiBinding, so the
 * converter re-runs when either changes. Format fills a translated template, IsDetail sends
 * DetailItem values through DetailValueConverter, and any other string is translated directly.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using Dordator.Client.UI;

namespace Dordator.Client.Localization;

public sealed class LocalTextExtension : MarkupExtension
{
    /// <summary>
    /// By default this is a plain Binding with no path, which binds to the DataContext itself.
    /// </summary>
    private BindingBase? value = new Binding();
    private string? format;
    private bool isDetail;

    public BindingBase? Value { get => value; set => this.value = value; }
    public string? Format { get => format; set => format = value; }
    public bool IsDetail { get => isDetail; set => isDetail = value; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        CreateBinding().ProvideValue(serviceProvider);

    internal MultiBinding CreateBinding() => new()
    {
        Mode = BindingMode.OneWay,
        Converter = new DisplayConverter(Format, IsDetail),
        Bindings = { Value, new Binding(nameof(L.BindingSource.Revision)) { Source = L.BindingSource } },
    };

    private sealed class DisplayConverter(string? format, bool detail) : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // An unresolved source shows as empty text instead of the unset marker.
            if (values[0] == DependencyProperty.UnsetValue) return "";
            if (format is not null) return L.F(format, values[0]);

            if (detail && values[0] is DetailItem detailItem) return DetailValueConverter.Value(detailItem);
            // Non-string values pass through unchanged, including a DetailItem when IsDetail is
            // false.
            return values[0] is string text ? L.T(text) : values[0];
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
