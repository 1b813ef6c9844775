using System;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Dialecto de identificadores de DBF.
/// </summary>
public sealed class DbfDialect : IDialect
{
    /// <summary>Diez. El limite de dBASE.</summary>
    public int MaxIdentifierLength => 10;

    /// <summary>Comillas dobles, duplicadas si el nombre las lleva.</summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name, nameof(name));
        // Embedded quotes are doubled, so a"b becomes "a""b".
        return "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
