/*
 * Quotes PostgreSQL identifiers by doubling embedded double quotes and wrapping the name in double
 * quotes.
 */
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

public sealed class PostgreSqlDialect : IDialect
{
    public int MaxIdentifierLength => 63;

    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Only doubles single quotes; the caller must add the surrounding quotes itself.
    /// </summary>
    public static string EscapeLiteral(string value)
        => value.Replace("'", "''", StringComparison.Ordinal);
}
