using System;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.ActianZen;

/// <summary>SQL dialect used by Actian Zen / Pervasive.</summary>
public sealed class ActianZenDialect : IDialect
{
    /// <summary>Identifiers are delimited by plain double quotes; double quotes inside the name are dropped.</summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Embedded quotes are removed rather than doubled. For example, a"b becomes "ab", so names
        // that differ only by quotes collide.
        return $"\"{name.Replace("\"", string.Empty, StringComparison.Ordinal)}\"";
    }
    /// <summary>Longest identifier this dialect accepts.</summary>
    public int MaxIdentifierLength => 20;
}
