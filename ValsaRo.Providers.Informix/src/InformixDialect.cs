using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Informix;

/// <summary>
/// SQL de Informix: identificadores entre comillas dobles, válidos porque la conexión activa
/// DELIMIDENT (<see cref="InformixConnectionFactory"/>).
/// </summary>
internal sealed class InformixDialect : IDialect
{
    /// <summary>An embedded double quote is doubled: a"b becomes "a""b".</summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return $"\"{name.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>Informix accepts identifiers of up to 128 bytes.</summary>
    public int MaxIdentifierLength => 128;
}
