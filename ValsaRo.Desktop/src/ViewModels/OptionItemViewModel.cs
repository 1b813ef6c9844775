namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Una opción de desplegable que se muestra traducida. El valor no cambia
/// —es el que se guarda y el que entiende el conector— así que traducirla
/// no toca la conexión. Solo cambia el texto.
/// </summary>
public sealed class OptionItemViewModel(string value, string label) : LocalizedObject
{
    public string Value { get; } = value;

    /// <summary>
    /// The translation is looked up on each read, never stored.
    /// </summary>
    public string Text => L.T(label);
}
