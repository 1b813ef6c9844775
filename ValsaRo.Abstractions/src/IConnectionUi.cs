namespace ValsaRo.Abstractions;

/// <summary>
/// Campo del formulario de conexiones. El panel lo renderiza según <see cref="Kind"/>.
/// La clave NO lleva prefijo de plugin: cada proveedor tiene sus propias claves y
/// solo edita uno a la vez, así que no pueden colisionar.
/// </summary>
public sealed record ConnectionField(
    string Key,
    string Label,
    ConnectionFieldKind Kind,
    bool Required = false,
    string? DefaultValue = null,
    IReadOnlyList<string>? Options = null,
    string? Help = null,
    string? FileFilter = null,
    /// <summary>
    /// Etiquetas para mostrar en el desplegable, alineadas por posición con
    /// <see cref="Options"/>. El valor guardado sigue siendo el de <see cref="Options"/>.
    /// </summary>
    IReadOnlyList<string>? OptionLabels = null);

/// <summary>Configuración de conexión de un proveedor: pares clave/valor.</summary>
public sealed class ConnectionSettings
{
    public const string ConnectionStringKey = "ConnectionString";

    public ConnectionSettings(string providerId,
        IReadOnlyDictionary<string, string> values)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentNullException.ThrowIfNull(values);

        ProviderId = providerId;
        // Copied into a new dictionary that ignores key case, so later changes to the caller's
        // dictionary do not show here and "connectionstring" still finds ConnectionStringKey.
        // Input keys that differ only in case make this constructor throw.
        Values = new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
    }

    public string ProviderId { get; }
    public IReadOnlyDictionary<string, string> Values { get; }

    /// <summary>
    /// Blank or whitespace values count as missing, so Require throws and GetFlag falls back to its
    /// default for them.
    /// </summary>
    public string? Get(string key)
        => Values.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

    /// <summary>
    /// The label only appears in the message; the key is reported as the parameter name.
    /// </summary>
    public string Require(string key, string label)
        => Get(key) ?? throw new ArgumentException($"Falta el valor de '{label}'.", key);

    /// <summary>Lee un booleano (true/false, si/no, 1/0), con valor por defecto si falta.</summary>
    public bool GetFlag(string key, bool defaultValue)
        => Get(key)?.Trim().ToLowerInvariant() switch
        {
            "true" or "si" or "sí" or "yes" or "1" or "s" or "y" => true,
            "false" or "no" or "0" or "n" => false,
            _ => defaultValue
        };

    /// <summary>Construye una configuración a partir de una cadena de conexión ya construida.</summary>
    public static ConnectionSettings FromConnectionString(string providerId, string connectionString)
        => new(providerId, new Dictionary<string, string> { [ConnectionStringKey] = connectionString });
}
