using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

/// <summary>
/// Convenciones de SQL de MySQL/MariaDB: identificadores con comillas invertidas
/// (<c>`tabla`</c>).
/// </summary>
public sealed class MySqlDialect : IDialect
{
    // MySQL 8 admite hasta 64 caracteres en nombre de tabla/columna/índice.
    public int MaxIdentifierLength => 64;

    /// <summary>
    /// A null name throws.
    /// </summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Inner backticks are doubled, so the name a`b becomes `a``b`.
        return "`" + name.Replace("`", "``", StringComparison.Ordinal) + "`";
    }

    /// <summary>Escapa un valor para un literal de cadena entre comillas simples.</summary>
    public static string EscapeLiteral(string value)
        => value.Replace("\\", "\\\\", StringComparison.Ordinal)
                .Replace("'", "''", StringComparison.Ordinal);
}
