using System.Runtime.InteropServices;
using Npgsql;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

/// <summary>
/// Entrada del plugin: cataloga PostgreSQL, describe su formulario de conexión y fabrica sus
/// clases. Las conexiones se construyen con <see cref="PostgreSqlConnectionFactory"/>.
/// </summary>
public sealed class PostgreSqlProvider : IDbProvider
{
    public const string ProviderId = "postgresql";

    /// <summary>
    /// Shared by every reader and writer this provider creates. Only the settings differ per
    /// instance.
    /// </summary>
    private static readonly PostgreSqlTypeMapper Mapper = new();
    private static readonly PostgreSqlDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "PostgreSQL";
    public LicenseTier RequiredTier => LicenseTier.Standard;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform>
    {
        OSPlatform.Windows, OSPlatform.Linux
    };
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    // Npgsql es un paquete administrado que viaja con estas dlls: no hay nada que instalar.
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
        => Task.FromResult(new DriverCheckResult(true, "Driver integrado (Npgsql)."));

    /// <summary>
    /// Never throws for server errors or bad settings and returns a failed result instead. A
    /// missing database that may be created counts as success; cancellation propagates.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            await using var connection = await PostgreSqlConnectionFactory.OpenForReadAsync(s, ct);
            if (connection is null)
            {
                return new ConnectionTestResult(true,
                    $"Conexión exitosa · la base {PostgreSqlConnectionFactory.DatabaseName(s)} no existe todavía: " +
                    "se creará al migrar hacia ella.", null, 0);
            }

            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT current_setting('server_version'),
                       (SELECT COUNT(*)::int FROM information_schema.tables
                        WHERE table_type = 'BASE TABLE'
                          AND table_schema NOT IN ('pg_catalog', 'information_schema'));
                """;
            await using var reader = await command.ExecuteReaderAsync(ct);
            // The query always yields exactly one row, so the result of ReadAsync is not checked.
            await reader.ReadAsync(ct);
            var version = reader.GetString(0);
            var tables = reader.GetInt32(1);
            return new ConnectionTestResult(true,
                $"Conexión exitosa · PostgreSQL {version} · base {connection.Database} · {tables} tablas",
                version, tables);
        }
        catch (NpgsqlException ex)
        {
            // PostgresException (a server error such as a wrong password) is an NpgsqlException
            // too; the rest are network errors such as a closed port.
            return new ConnectionTestResult(false,
                $"No se pudo conectar a PostgreSQL: {ex.Message} Verifique servidor, puerto, usuario y contraseña.");
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            // These come from building the connection string, for example a missing required field
            // or an unparsable port or SSL mode.
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new PostgreSqlSchemaReader(s, Mapper);

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new PostgreSqlSchemaWriter(s, SqlDialect, Mapper);

    public IRowReader CreateRowReader(ConnectionSettings s) => new PostgreSqlRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new PostgreSqlBulkWriter(s, SqlDialect);

    /// <summary>
    /// El host arma el formulario desde aquí; las claves son las que lee
    /// <see cref="PostgreSqlConnectionFactory.BuildConnectionString"/>.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("server", "Servidor", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("port", "Puerto", ConnectionFieldKind.Number, DefaultValue: "5432"),
        new ConnectionField("database", "Base de datos", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password),
        new ConnectionField(
            "sslMode", "SSL", ConnectionFieldKind.Select,
            DefaultValue: "Prefer", Options: Enum.GetNames<SslMode>()),
        new ConnectionField(
            "createDatabase", "Crear la base si no existe (destino)", ConnectionFieldKind.Boolean,
            DefaultValue: "true",
            Help: "Si la base no existe, se crea al migrar (UTF8). Requiere permiso CREATEDB."),
    ];
}
