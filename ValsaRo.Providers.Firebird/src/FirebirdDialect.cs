using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Firebird;

/// <summary>
/// Convenciones de SQL de Firebird: identificadores entre comillas dobles
/// (<c>"TABLA"</c>), que conservan mayúsculas y minúsculas.
/// </summary>
public sealed class FirebirdDialect : IDialect
{
    // Firebird 3 admite 31 caracteres por identificador (Firebird 4+ admite 63);
    // con 31 los nombres caben en cualquiera de los dos.
    public int MaxIdentifierLength => 31;

    /// <summary>
    /// Inner double quotes are doubled, so the name a"b becomes "a""b". A null name throws.
    /// </summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Literal de cadena entre comillas simples: O'Brien da 'O''Brien'.</summary>
    public static string Literal(string value)
        => "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
}
