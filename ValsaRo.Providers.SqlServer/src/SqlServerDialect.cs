using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer;

/// <summary>Microsoft SQL Server naming dialect.</summary>
public sealed class SqlServerDialect : IDialect
{
    public int MaxIdentifierLength => 128;

    /// <summary>Quotes identifiers using brackets and doubles internal brackets.</summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Doubling the closing bracket keeps a name such as a]b from ending the identifier early:
        // it becomes [a]]b].
        return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>Escapes strings for inclusion in N'...' strings.</summary>
    public static string EscapeLiteral(string value) => value.Replace("'", "''", StringComparison.Ordinal);
}
