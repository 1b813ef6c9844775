using System.Text.Json;
using System.Text.Json.Serialization;
using ValsaRo.Abstractions;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Mapping;

namespace ValsaRo.Core.Projects;

/// <summary>
/// Portable snapshot of a migration: source and target connections, the mapping rules, advanced
/// options and the selected tables, in a versioned JSON file (<c>.omproj</c>).
/// </summary>
/// <remarks>
/// <para>A project carries a <i>copy</i> of every connection setting except secrets: the
/// provider's secret keys are dropped and password fields are removed from connection strings.</para>
/// </remarks>
public sealed class MigrationProject
{
    public const string Extension = "omproj";
    public const int CurrentVersion = 1;

    /// <summary>
    /// Enums are written as names, so saved files don't depend on numeric enum values; null
    /// properties are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public int Version { get; set; } = CurrentVersion;
    public string Name { get; set; } = "Proyecto sin título";
    public DateTimeOffset SavedAt { get; set; } = DateTimeOffset.Now;

    public ProjectConnection Source { get; set; } = new();
    public ProjectConnection Target { get; set; } = new();

    public List<TypeRule> GlobalRules { get; set; } = [];
    public Dictionary<string, ColumnRule> ColumnRules { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, TableRule> TableRules { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<string> IncludeTables { get; set; } = [];

    public MigrationOptions Options { get; set; } = new();

    /// <summary>
    /// ColumnRules and TableRules are copied, but the GlobalRules list is shared with this project.
    /// </summary>
    public MappingRules ToRules() => new()
    {
        GlobalRules = GlobalRules,
        ColumnRules = new Dictionary<string, ColumnRule>(ColumnRules, StringComparer.OrdinalIgnoreCase),
        TableRules = new Dictionary<string, TableRule>(TableRules, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>Save to stream (UTF-8 JSON, indented).</summary>
    public async Task SaveAsync(Stream stream, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // Stamped on every save, so the file records the last save, not its creation.
        SavedAt = DateTimeOffset.Now;
        await JsonSerializer.SerializeAsync(stream, this, Json, ct).ConfigureAwait(false);
    }

    /// <summary>Load from file; <see cref="MigrationException"/> if the file isn't a compatible project.</summary>
    public static async Task<MigrationProject> LoadAsync(string path, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            await using var stream = File.OpenRead(path);
            var project = await JsonSerializer.DeserializeAsync<MigrationProject>(stream, Json, ct).ConfigureAwait(false)
                ?? throw new MigrationException("El archivo de proyecto está vacío.");
            // Older formats are accepted; only formats newer than CurrentVersion are rejected.
            if (project.Version > CurrentVersion)
                throw new MigrationException(
                    $"El proyecto se guardó con una versión más nueva de ValsaRo (formato {project.Version}). Actualiza la aplicación para abrirlo.");
            // Both provider ids are required; the other connection values may be empty.
            if (string.IsNullOrWhiteSpace(project.Source.ProviderId) || string.IsNullOrWhiteSpace(project.Target.ProviderId))
                throw new MigrationException("El proyecto no indica el motor de origen o de destino.");
            return project;
        }
        catch (JsonException ex)
        {
            // Only JSON errors are wrapped; a missing or unreadable file surfaces as its own I/O
            // exception.
            throw new MigrationException("El archivo no es un proyecto de ValsaRo válido: " + ex.Message, ex);
        }
    }
}

/// <summary>Connection of a project: the provider id and all its settings except secrets.</summary>
public sealed class ProjectConnection
{
    public string ProviderId { get; set; } = string.Empty;

    /// <summary>Key of the engine list that was selected.</summary>
    public string? EngineKey { get; set; }

    /// <summary>Name of the saved connection the user had selected, if any.</summary>
    public string? SavedConnectionName { get; set; }

    /// <summary>Destination-schema override, if any.</summary>
    public string? Schema { get; set; }

    /// <summary>All settings except the provider's <see cref="IDbProvider.SecretKeys">secret keys</see>.</summary>
    public Dictionary<string, string> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Snapshot of <paramref name="settings"/>, dropping <paramref name="secretKeys"/>.</summary>
    public static ProjectConnection From(ConnectionSettings settings, string? engineKey, string? schema,
        IEnumerable<string> secretKeys, string? savedConnectionName)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Secret keys match case-insensitively, the same way as the settings keys.
        var secrets = new HashSet<string>(secretKeys, StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in settings.Values)
        {
            if (secrets.Contains(key)) continue; // secrets are never copied into project files
            // Only the "ConnectionString" value is scrubbed; every other non-secret value is
            // copied unchanged.
            values[key] = key.Equals("ConnectionString", StringComparison.OrdinalIgnoreCase) ? StripPassword(value) : value;
        }

        // A blank schema becomes null, so WhenWritingNull leaves it out of the file.
        return new ProjectConnection
        {
            ProviderId = settings.ProviderId,
            EngineKey = engineKey,
            SavedConnectionName = savedConnectionName,
            Values = values,
            Schema = string.IsNullOrWhiteSpace(schema) ? null : schema.Trim()
        };
    }

    /// <summary>Removes password fields from a connection string.</summary>
    public static string? StripPassword(string? connectionString)
    {
        // Null, empty or blank input is returned unchanged.
        if (string.IsNullOrWhiteSpace(connectionString)) return connectionString;
        try
        {
            var builder = new System.Data.Common.DbConnectionStringBuilder { ConnectionString = connectionString };
            // Keys are copied to a list first because removing entries while enumerating
            // builder.Keys would invalidate the enumeration.
            foreach (var credential in builder.Keys.Cast<string>().ToList())
            {
                // Spaces are removed and case is ignored, so "User Password", "pwd" and "Password"
                // all match.
                var normalized = credential.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
                if (normalized is "PASSWORD" or "PWD" or "USERPASSWORD") builder.Remove(credential);
            }
            return builder.ConnectionString;
        }
        catch (ArgumentException)
        {
            return null; // Malformed connection string: don't store something unusable.
        }
    }
}
