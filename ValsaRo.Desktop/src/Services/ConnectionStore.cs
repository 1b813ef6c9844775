using System.Text.Json;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// Una conexión guardada. Los valores que el motor declara como secretos (contraseña, token…)
/// se guardan cifrados en <see cref="Secrets"/>; el resto, en <see cref="Values"/>.
/// </summary>
public sealed record SavedConnection(
    string Name,
    string EngineKey,
    string ProviderId,
    Dictionary<string, string> Values,
    Dictionary<string, string> Secrets,
    string Schema);

/// <summary>
/// Perfiles de conexión guardados en disco, con las credenciales cifradas.
/// </summary>
public sealed class ConnectionStore
{
    /// <summary>
    /// Indented so the file stays readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string path;
    private CredentialProtector protector;

    public ConnectionStore(string path, CredentialProtector protector)
    {
        this.path = path;
        this.protector = protector;
    }

    public async Task<IReadOnlyList<SavedConnection>> LoadAsync()
    {
        // A missing file, or a JSON null document, means no saved connections.
        if (!File.Exists(path)) return [];
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<List<SavedConnection>>(stream, Json) ?? [];
    }

    /// <summary>
    /// Writes to ".tmp" and then moves it over the target, so an interrupted write leaves the
    /// previous file intact.
    /// </summary>
    public async Task SaveAsync(IReadOnlyList<SavedConnection> connections)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await using (var stream = File.Create(temp))
            await JsonSerializer.SerializeAsync(stream, connections, Json);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Divide un conjunto de valores de conexión en datos públicos y secretos cifrados.</summary>
    public SavedConnection Create(string name, string engineKey, Abstractions.ConnectionSettings settings,
        IEnumerable<string> secretKeys, string schema)
    {
        // Case-insensitive, so secret key names match setting keys regardless of case.
        var secrets = new HashSet<string>(secretKeys, StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var protectedValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, value) in settings.Values)
        {
            // La cadena de conexión cruda también puede llevar la contraseña embebida.
            if (secrets.Contains(key) || key.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                // Null or empty secrets are dropped rather than stored, so the key is absent after
                // Unprotect.
                if (!string.IsNullOrEmpty(value)) protectedValues[key] = protector.Protect(value);
            }
            else
            {
                values[key] = value;
            }
        }

        return new SavedConnection(name, engineKey, settings.ProviderId, values, protectedValues, schema);
    }

    public Dictionary<string, string> Unprotect(SavedConnection connection)
    {
        // Deserialized dictionaries use the default comparer; this copy restores case-insensitive
        // lookup. Secrets overwrite same-named plain values.
        var values = new Dictionary<string, string>(connection.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in connection.Secrets) values[key] = protector.Unprotect(value)!;
        return values;
    }
}
