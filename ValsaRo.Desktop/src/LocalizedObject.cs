using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaRo.Desktop;

/// <summary>
/// Base de los modelos de vista cuyos textos dependen del idioma: al cambiarlo se notifica el cambio
/// de todas las propiedades para que se repinten con el idioma actual.
/// </summary>
public abstract class LocalizedObject : ObservableObject
{
    protected LocalizedObject() => Loc.Register(this);

    /// <summary>
    /// An empty property name tells bindings that every property changed, so all are re-read.
    /// </summary>
    internal void Relocalize() => OnPropertyChanged(string.Empty);
}
