using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Oracle;

/// <summary>
/// Nombres de Oracle: siempre entre comillas dobles y en mayúsculas, que es como Oracle guarda
/// los identificadores sin comillas.
/// </summary>
public sealed class OracleDialect : IDialect
{
    /// <summary>128 from Oracle 12.2 on; earlier versions allow only 30.</summary>
    public int MaxIdentifierLength => 128;

    /// <summary>
    /// Upper case, so the tables keep working from SQL written without quotes. The invariant
    /// culture gives the same name on every machine.
    /// </summary>
    public string NormalizeIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return name.ToUpperInvariant();
    }

    /// <summary>Quoted identifier: embedded double quotes are doubled, so a"b becomes "a""b".</summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Literal de texto entre comillas simples, con las comillas internas duplicadas (<c>'O''Brien'</c>).</summary>
    public static string Literal(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
