using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sybase;

/// <summary>Sybase ASE naming dialect: bracketed identifiers, as in T-SQL.</summary>
public sealed class SybaseDialect : IDialect
{
    // ASE 15.0 and later accept names of up to 255 bytes.
    public int MaxIdentifierLength => 255;

    /// <summary>Quotes identifiers using brackets and doubles internal brackets.</summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // A name such as a]b becomes [a]]b], so its bracket does not end the identifier early.
        return "[" + name.Replace("]", "]]", StringComparison.Ordinal) + "]";
    }

    /// <summary>Builds a single-quoted string literal, doubling inner quotes ('O''Brien').</summary>
    public static string Literal(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
