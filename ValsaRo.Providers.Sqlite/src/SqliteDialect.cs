/*
 * Wraps an identifier in double quotes and doubles any quote inside it, so a"b becomes "a""b".
 */
using System;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sqlite;

public sealed class SqliteDialect : IDialect
{
    public int MaxIdentifierLength => 1024;

    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
