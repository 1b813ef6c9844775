using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace ValsaRo.Desktop;

/// <summary>
/// Marcado de localización para XAML: {loc:Tr Texto}. OneWay a la propiedad de un LocEntry: al cambiar el
/// idioma la propiedad avisa y la pantalla se redibuja sola.
/// </summary>
public sealed class TrExtension
{
    public string Text { get; set; } = string.Empty;

    public TrExtension() { }
    public TrExtension(string text) => Text = text;

    /// <summary>
    /// Every use of the same text binds to one shared LocEntry, so a single notification updates
    /// all of them.
    /// </summary>
    public Binding ProvideValue(IServiceProvider serviceProvider)
        => new("Value", BindingMode.OneWay) { Source = Loc.Entry(Text) };
}
