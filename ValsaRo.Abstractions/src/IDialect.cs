namespace ValsaRo.Abstractions;

public sealed class TargetUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// How each database writes and limits table and column names. NormalizeIdentifier and
/// MaxTableNameLength have default bodies, so implementers must supply only the other two.
/// </summary>
public interface IDialect
{
    string QuoteIdentifier(string name);

    /// <summary>
    /// Devuelve el valor en la forma en que se usa como nombre de tabla. Por defecto
    /// se usa el nombre tal cual.
    /// </summary>
    string? NormalizeIdentifier(string name) => name;

    /// <summary>Longitud máxima del identificador en caracteres.</summary>
    int MaxIdentifierLength { get; }

    /// <summary>
    /// Longitud máxima del nombre de tabla; por defecto, <see cref="MaxIdentifierLength" />.
    /// </summary>
    int MaxTableNameLength => MaxIdentifierLength;
}
