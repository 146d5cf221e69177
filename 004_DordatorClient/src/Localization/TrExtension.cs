/*
 * XAML markup extension that shows the fixed Text in the UI language through L's revision binding,
 * so it changes whenever the language does.
 */
using System.Windows;
using System.Windows.Markup;

namespace Dordator.Client.Localization;

[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension : MarkupExtension
{
    private string text = "";

    public TrExtension() { }

    public TrExtension(string text) => Text = text;

    [ConstructorArgument("text")]
    public string Text { get => text; set => text = value; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        L.CreateBinding(Text).ProvideValue(serviceProvider);
}
