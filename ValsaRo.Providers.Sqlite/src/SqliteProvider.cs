/*
 * Describes the built-in SQLite endpoint to the host: its id, tier, support level, supported
 * platforms and single "path" connection field. One SqliteTypeMapper and one SqliteDialect live in
 * static fields and are passed to every schema reader, schema writer, row reader and bulk writer
 * it creates, so all of them share the same type mapping and quoting. The connection test uses
 * SqliteConnectionFactory to resolve the file and open it read-only. The driver check reports
 * success unconditionally.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sqlite;

/// <summary>
/// Proveedor integrado (tier Free): no necesita driver externo. El <c>path</c>
/// es el del ARCHIVO <c>.db</c>; no existe por defecto hasta migrar hacia él.
/// </summary>
public sealed class SqliteProvider : IDbProvider
{
    public const string ProviderId = "sqlite";

    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform>
    {
        OSPlatform.Windows, OSPlatform.Linux,
    };

    private static readonly SqliteTypeMapper Mapper = new();
    private static readonly SqliteDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "SQLite";
    public LicenseTier RequiredTier => LicenseTier.Standard;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    /// <summary>
    /// "path" is the only field; the connection factory reads it only when the settings carry no
    /// raw ConnectionString.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new(
            Key: "path",
            Label: "Archivo de base de datos",
            Kind: ConnectionFieldKind.FilePath,
            Required: true,
            Help: "Si es el destino y el archivo no existe, se crea al migrar.",
            FileFilter: "SQLite|*.db;*.sqlite;*.sqlite3;*.db3"),
    ];

    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
        => Task.FromResult(new DriverCheckResult(true,
            "Driver integrado (Microsoft.Data.Sqlite)."));

    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            // A null result means an in-memory or file: URI source, which skips the existence
            // check and goes straight to opening.
            var file = SqliteConnectionFactory.FilePath(s);
            // A missing file counts as a successful test without opening anything, because a
            // migration target is created later; the message warns that it cannot serve as a
            // source.
            if (file is not null && !File.Exists(file))
            {
                return new ConnectionTestResult(true,
                    $"El archivo {Path.GetFileName(file)} no existe todavía: " +
                    "se creará al migrar hacia él (como origen no sirve).",
                    null, 0);
            }

            // ReadOnly keeps the test from creating anything: the factory creates directories only
            // for ReadWriteCreate, and SQLite does not create a database file when opened
            // read-only.
            await using var connection = SqliteConnectionFactory.Create(s, Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            // sqlite_%: las tablas de sistema (sqlite_master, sqlite_sequence)
            // no son datos del usuario.
            command.CommandText = """
                SELECT sqlite_version(),
                       (SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%');
                """;
            // The SELECT has no top-level FROM, so it yields exactly one row: column 0 is the
            // engine version and column 1 the user table count.
            await using var reader = await command.ExecuteReaderAsync(ct);
            await reader.ReadAsync(ct);
            var version = reader.GetString(0);
            var tables = reader.GetInt32(1);
            return new ConnectionTestResult(true,
                $"Conexión exitosa · SQLite {version} · {tables} tablas",
                version, tables);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            // Failures from the engine, such as a non-SQLite file or a lock, become a failed
            // result with hints instead of an exception.
            return new ConnectionTestResult(false,
                $"SQLite no pudo abrir el archivo: {ex.Message} " +
                "Verifique que sea una base SQLite y que no esté bloqueada por otro programa.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or IOException or UnauthorizedAccessException)
        {
            // Only these four exception types become a configuration error; any other exception,
            // including cancellation through ct, propagates.
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new SqliteSchemaReader(s, Mapper);
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new SqliteSchemaWriter(s, SqlDialect, Mapper);
    public IRowReader CreateRowReader(ConnectionSettings s) => new SqliteRowReader(s, SqlDialect);
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new SqliteBulkWriter(s, SqlDialect);
}
