using System.Globalization;
using System.Resources;

namespace ValsaRo.Desktop;

/// <summary>
/// Acceso a los textos de Resources/Strings según el idioma activo.
/// </summary>
public static class Strings
{
    private static readonly ResourceManager Resources =
        new("ValsaRo.Desktop.Resources.Strings", typeof(Strings).Assembly);

    // En inglés se lee la cultura inglesa; en español, el recurso neutro. Sin texto, devuelve la clave.
    public static string Get(string key)
        => Resources.GetString(key, Loc.IsEnglish ? English : CultureInfo.InvariantCulture) ?? key;

    /// <summary>
    /// This is the neutral "en" culture. A key without an English text falls back to the neutral
    /// resource.
    /// </summary>
    private static readonly CultureInfo English = CultureInfo.GetCultureInfo("en");
}
