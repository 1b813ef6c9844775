/*
 * Exposes SQL Server and Azure SQL as a provider: fixed metadata, connection form fields, a
 * connection test, and factories that give each reader and writer the settings plus the shared
 * mapper and dialect. TestConnectionAsync opens a connection through SqlServerConnectionFactory
 * and reads the version, edition, current database and user table count. It turns failures into
 * Spanish messages for the user. Error 4060 triggers a second probe against master, so that a
 * missing database is reported apart from other failures. Hint checks for the certificate case
 * before matching on error numbers, so a certificate failure gets that advice whatever its number.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer;

/// <summary>SQL Server / Azure SQL provider backed by Microsoft.Data.SqlClient and native bulk copy (always free).</summary>
public sealed class SqlServerProvider : IDbProvider
{
    /// <summary>Registry id this provider is registered under.</summary>
    public const string ProviderId = "sqlserver";

    /// <summary>
    /// One instance of each serves every provider instance and every reader or writer it creates.
    /// </summary>
    private static readonly SqlServerTypeMapper Mapper = new();
    private static readonly SqlServerDialect SqlDialect = new();

    /// <inheritdoc />
    public string Id => ProviderId;
    /// <inheritdoc />
    public string DisplayName => "SQL Server / Azure SQL";
    /// <inheritdoc />
    public LicenseTier RequiredTier => LicenseTier.Standard;
    /// <inheritdoc />
    public SupportLevel SupportLevel => SupportLevel.Certified;
    /// <inheritdoc />
    public IReadOnlySet<OSPlatform> Platforms { get; } =
        new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };
    /// <inheritdoc />
    public ConnectionField[] ConnectionFields { get; } =
    [
        new("server", "Servidor", ConnectionFieldKind.Text, true, Help: "Nombre o IP del servidor, con instancia si aplica (SERVIDOR\\INSTANCIA)."),
        new("port", "Puerto", ConnectionFieldKind.Number, false, DefaultValue: "1433"),
        new("database", "Base de datos", ConnectionFieldKind.Text, true),
        new("authentication", "Autenticación", ConnectionFieldKind.Select, false, "sql", ["sql", "windows"]),
        new("user", "Usuario", ConnectionFieldKind.Text, false),
        new("password", "Contraseña", ConnectionFieldKind.Password, false),
        new("encrypt", "Cifrar conexión", ConnectionFieldKind.Boolean, false, "true"),
        new("trustServerCertificate", "Confiar en el certificado del servidor", ConnectionFieldKind.Boolean, false, "false"),
        new("createDatabase", "Crear la base si no existe (destino)", ConnectionFieldKind.Boolean, false, "false",
            Help: "Al migrar, crea la base vacía con la configuración por omisión del servidor. Requiere permiso CREATE DATABASE."),
    ];

    /// <inheritdoc />
    public ITypeMapper TypeMapper => Mapper;
    /// <inheritdoc />
    public IDialect Dialect => SqlDialect;

    /// <inheritdoc />
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct) =>
        Task.FromResult(new DriverCheckResult(true, "Driver integrado (Microsoft.Data.SqlClient)."));

    /// <inheritdoc />
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        // This throws before the try, so null settings raise an exception instead of returning a
        // failed result.
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            await using var connection = SqlServerConnectionFactory.Create(s);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            // The query returns one row of four columns; the subquery counts only non-system
            // tables in the connected database.
            command.CommandText = """
                SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
                       CAST(SERVERPROPERTY('Edition') AS nvarchar(128)),
                       DB_NAME(),
                       (SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0);
                """;
            await using var reader = await command.ExecuteReaderAsync(ct);
            // The scalar-only SELECT always yields one row, so the ReadAsync result is not
            // checked.
            await reader.ReadAsync(ct);
            // SERVERPROPERTY and DB_NAME can return NULL, which is shown as "?"; COUNT(*) is never
            // NULL, so column 3 is read without a check.
            var version = reader.IsDBNull(0) ? "?" : reader.GetString(0);
            var edition = reader.IsDBNull(1) ? "?" : reader.GetString(1);
            var database = reader.IsDBNull(2) ? "?" : reader.GetString(2);
            var tables = reader.GetInt32(3);
            return new ConnectionTestResult(true,
                $"Conexión exitosa · SQL Server {version} ({edition}) · base {database} · {tables} tablas",
                ServerVersion: version, TableCount: tables);
        }
        catch (SqlException ex)
        {
            // Error 4060 means the login could not open the requested database. Only a definite
            // false from the master probe takes this branch; true, or null when the probe itself
            // failed, falls through to the generic error message.
            if (ex.Number == 4060
                && await SqlServerConnectionFactory.DatabaseExistsAsync(s, ct) == false)
            {
                // Server is healthy and the login works, but the target database
                // does not exist yet. On the DESTINATION this is fine when the
                // operator opted into auto-creation; on the source it stays a problem.
                var database = s.Get("database") ?? "?";
                // This succeeds only when createDatabase is true and no raw ConnectionString is
                // set, matching when EnsureDatabaseAsync would create the database; otherwise it
                // returns a failure that tells the user how to proceed.
                return SqlServerConnectionFactory.CreateDatabaseEnabled(s)
                    ? new ConnectionTestResult(true,
                        $"El usuario y el servidor responden bien. La base {database} no existe: se creará al migrar hacia ella.",
                        TableCount: 0)
                    : new ConnectionTestResult(false,
                        $"La base {database} no existe en ese servidor (el usuario y la contraseña sí son correctos). "
                        + "Créela vacía, o marque «Crear la base si no existe (destino)» para que se cree al migrar.");
            }
            // For example, error 18456 gives the server's message followed by the
            // wrong-credentials hint.
            return new ConnectionTestResult(false,
                $"SQL Server respondió con error {ex.Number}: {ex.Message} {Hint(ex)}");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // These types cover settings that cannot form a connection, such as an unparsable
            // connection string. Other exceptions, including OperationCanceledException from ct,
            // propagate to the caller.
            return new ConnectionTestResult(false, "Configuración de conexión inválida: " + ex.Message);
        }
    }

    /// <summary>Practical explanation for the errors users actually hit, beyond the raw message.</summary>
    internal static string Hint(SqlException ex) => ex switch
    {
        _ when IsUntrustedCertificate(ex) => "El servidor usa un certificado que este equipo no reconoce (por ejemplo, el autofirmado que SQL Server crea al instalarse). "
                                             + "Marque «Confiar en el certificado del servidor» si confía en ese servidor, o instale en este equipo el certificado de la CA que lo emitió.",
        { Number: 18456 } => "Usuario o contraseña incorrectos, o el inicio de sesión no tiene acceso a esa base.",
        { Number: 4060 } => "La base de datos no existe o el usuario no tiene permiso para abrirla.",
        _ => "Verifique servidor, puerto, base de datos y credenciales, y que el servicio acepte conexiones TCP.",
    };

    /// <summary>True when the server certificate could not be validated against the local trust store.</summary>
    internal static bool IsUntrustedCertificate(SqlException ex) =>
        ex.Number == -2146893019 // SEC_E_UNTRUSTED_ROOT, whether localized or not
        || ex.Message.Contains("certificate chain", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("cadena de certificación", StringComparison.OrdinalIgnoreCase)
        || ex.Message.Contains("RemoteCertificateChainErrors", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new SqlServerSchemaReader(s, Mapper);
    /// <inheritdoc />
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new SqlServerSchemaWriter(s, SqlDialect);
    /// <inheritdoc />
    public IRowReader CreateRowReader(ConnectionSettings s) => new SqlServerRowReader(s, SqlDialect);
    /// <inheritdoc />
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new SqlServerBulkWriter(s, SqlDialect);
}
