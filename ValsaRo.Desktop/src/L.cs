namespace ValsaRo.Desktop;

/// <summary>
/// Atajos de traducción para el código y las vistas.
/// </summary>
public static class L
{
    /// <summary>Devuelve el texto dado en el idioma activo.</summary>
    public static string T(string spanish) => Loc.Translate(spanish);

    /// <summary>
    /// Componer con sitio para contar: F("Copiar {0} registros", n). Traducir el resultado ya
    /// compuesto no sirve, así que se traduce la plantilla y se compone aquí.
    /// </summary>
    public static string F(string spanishFormat, params object[] args) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.Translate(spanishFormat), args);
}
