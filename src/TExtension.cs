using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Launcher;

/// <summary>
/// Markup extension <c>{t:T Text}</c>: binds to the translation of the given text.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    /// <param name="text">The English text used as the lookup key.</param>
    public TExtension(string text) => Text = text;

    /// <summary>The English text used as the lookup key.</summary>
    [ConstructorArgument("text")]
    public string Text { get; set; }

    /// <summary>
    /// Binding to Current rather than to Text makes the converter look up the translation again
    /// whenever Tr.Instance reports that Current changed.
    /// </summary>
    public override object ProvideValue(IServiceProvider services) => new Binding("Current")
    {
        Source = Tr.Instance,
        Converter = Tr.Instance,
        ConverterParameter = Text,
        Mode = BindingMode.OneWay,
    }.ProvideValue(services);
}
