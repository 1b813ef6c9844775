using System;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Db2Common;

/// <summary>The shared, platform-independent parts of the Db2-for-IBM-i dialect (identifier folding, literals).</summary>
public sealed class Db2Dialect : IDialect
{
    // DB2 identifiers are max 128 bytes. DB2 folds unquoted identifiers to UPPER CASE, so we
    // must always quote and use a case-stable form — we fold to upper and quote for Db2.
    private readonly int _maxTableNameLength;

    /// <summary>Initializes a new dialect instance.</summary>
    /// <param name="maxTableNameLength">Maximum object-name qualifier length allowed by the specific targeted DB2 version.</param>
    public Db2Dialect(int maxTableNameLength = 128)
    {
        _maxTableNameLength = maxTableNameLength;
    }

    /// <inheritdoc />
    public int MaxIdentifierLength => 128;

    /// <inheritdoc />
    public int MaxTableNameLength => _maxTableNameLength;

    /// <inheritdoc />
    public string NormalizeIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // ToUpperInvariant keeps the folding independent of the current culture, so the same
        // source name always gives the same target name.
        return name.ToUpperInvariant();
    }

    /// <inheritdoc />
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Embedded double quotes are doubled so the name stays one delimited identifier; for
        // example a"b becomes "a""b".
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>Builds a single-quoted, escaped Db2 string literal (`'O''Brien'`); shared by the comment `IS` clauses and the dynamic SQL blocks.</summary>
    /// <param name="value">The literal content. It is escaped by doubling single quotes.</param>
    /// <returns>A single-quoted SQL string literal.</returns>
    public static string Literal(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
    }
}
