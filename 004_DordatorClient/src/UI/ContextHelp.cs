/*
 * Builds small help-tip controls whose accessible name is the translated title put through the
 * localized "{0} explanation" pattern. That name is recomputed whenever the localization revision
 * changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Globalization;
using Dordator.Client.Localization;

namespace Dordator.Client.UI;

internal static class ContextHelp {
  internal static InfoTip Create(string title, string explanation) {
    var tip = new InfoTip { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
      .WithText(InfoTip.TextProperty, explanation);
    // The converter never reads the Revision value. Binding to it only makes Convert run again
    // when Revision changes, so the name is retranslated.
    BindingOperations.SetBinding(tip, AutomationProperties.NameProperty, new MultiBinding {
      Converter = HelpNameConverter.Instance,
      Bindings = { new Binding { Source = title }, new Binding(nameof(L.BindingSource.Revision)) { Source = L.BindingSource } }
    });
    return tip;
  }

  /// <summary>
  /// Pairs the title text with the help tip for the same title in a horizontal row.
  /// </summary>
  internal static StackPanel Label(string title, string explanation) => new() {
    Orientation = Orientation.Horizontal,
    Margin = new Thickness(0, 4, 0, 8),
    Children = { new TextBlock { VerticalAlignment = VerticalAlignment.Center }.WithText(TextBlock.TextProperty, title), Create(title, explanation) }
  };

  private sealed class HelpNameConverter : IMultiValueConverter {
    internal static HelpNameConverter Instance { get; } = new();
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
      => L.F("{0} explanation", L.T((string)values[0]));
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) => throw new NotSupportedException();
  }
}
