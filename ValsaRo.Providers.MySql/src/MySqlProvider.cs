/*
 * Implements the MySQL provider: it reports the plugin's fixed metadata, tests connections and
 * hands out the schema reader and writer, row reader and bulk writer. Those workers share one type
 * mapper and one dialect held in static fields. A connection test opens a connection through the
 * factory and reads the server version, current database and table count. If the server answers
 * "Unknown database" (1049), a second test connects without a database. MySQL errors and bad
 * setting values come back as a failed result rather than as an exception.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

/// <summary>
/// Entrada del plugin: cataloga MySQL, describe su formulario de conexión y fabrica sus
/// clases. Las conexiones se construyen con <see cref="MySqlConnectionFactory"/>.
/// </summary>
public sealed class MySqlProvider : IDbProvider
{
    public const string ProviderId = "mysql";

    /// <summary>
    /// Static, so every provider instance and every reader or writer it creates shares this mapper
    /// and the dialect below.
    /// </summary>
    private static readonly MySqlTypeMapper Mapper = new();
    private static readonly MySqlDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "MySQL / MariaDB / TiDB";
    public LicenseTier RequiredTier => LicenseTier.Standard;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    /// <summary>
    /// Windows and Linux are the only platforms listed; a host checking this set would not offer
    /// the provider elsewhere.
    /// </summary>
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform>
    {
        OSPlatform.Windows, OSPlatform.Linux
    };
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    // El driver MySqlConnector es un paquete «normal»: viaja integrado en estas dlls
    // (sin cliente nativo ni paquete por separado). El comprobador se conserva por la
    // interfaz IDbProvider, pero para MySQL no hay nada que instalar.
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
        => Task.FromResult(new DriverCheckResult(true, "Driver integrado (MySqlConnector)."));

    /// <summary>
    /// Uses Create rather than MySqlConnectionFactory.OpenAsync, so a test never runs CREATE
    /// DATABASE; a missing database is reported through the 1049 branch instead.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            await using var connection = MySqlConnectionFactory.Create(s);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            // base = DATABASE() devuelve NULL si la conexión no eligió base.
            command.CommandText = """
                SELECT VERSION(), DATABASE(),
                       (SELECT COUNT(*) FROM information_schema.TABLES
                        WHERE TABLE_TYPE = 'BASE TABLE'
                          AND TABLE_SCHEMA NOT IN ('mysql', 'sys', 'information_schema', 'performance_schema'));
                """;
            await using var reader = await command.ExecuteReaderAsync(ct);
            // The result of ReadAsync is not checked because a SELECT without FROM always returns
            // exactly one row.
            await reader.ReadAsync(ct);

            var version = reader.IsDBNull(0) ? "?" : reader.GetString(0);
            var database = reader.IsDBNull(1) ? "(ninguna)" : reader.GetString(1);
            // The subquery counts base tables in every schema the user can see, except the four
            // system schemas, not just the current database. For example, two user databases with
            // 3 and 5 tables give 8. COUNT(*) comes back as an integer object, and Convert turns
            // it into int.
            var tableCount = Convert.ToInt32(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture);
            return new ConnectionTestResult(
                Success: true,
                Message: $"Conexión exitosa · MySQL {version} · base {database} · {tableCount} tablas",
                ServerVersion: version,
                TableCount: tableCount);
        }
        catch (MySqlException ex) when (ex.Number == MySqlConnectionFactory.UnknownDatabase)
        {
            // The database named in the settings does not exist, but the credentials may still be
            // valid, so the server is tried again without a database.
            return await TestWithoutDatabaseAsync(s, ct);
        }
        catch (MySqlException ex)
        {
            return new ConnectionTestResult(
                Success: false,
                Message: $"MySQL respondió con error {ex.Number}: {ex.Message} Verifique servidor, puerto, usuario y contraseña, " +
                         "y que el usuario tenga permiso desde este equipo.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            // Catches setting values that fail to parse before any connection is made. A port of
            // "abc" fails uint.Parse with a FormatException, and an sslMode such as "x" fails
            // Enum.Parse with an ArgumentException.
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    private static async Task<ConnectionTestResult> TestWithoutDatabaseAsync(ConnectionSettings s, CancellationToken ct)
    {
        // The name is taken from the built connection string, so it comes from the full
        // ConnectionString when one is given and from the "database" field otherwise.
        var database = MySqlConnectionFactory.DatabaseName(s);
        try
        {
            await using var connection = new MySqlConnection(
                MySqlConnectionFactory.BuildConnectionString(s, withDatabase: false));
            // The connection string has Database cleared, so the login succeeds even though the
            // target database is absent.
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT VERSION();";
            // ExecuteScalarAsync returns an object; a null result turns into "?".
            var version = Convert.ToString(await command.ExecuteScalarAsync(ct),
                System.Globalization.CultureInfo.InvariantCulture) ?? "?";

            // The outcome depends on the create setting. CreateDatabaseEnabled is false when a
            // full ConnectionString is given or when createDatabase is "false" in any letter case.
            // When it is true, the result is a success with zero tables, because
            // MySqlConnectionFactory.OpenAsync will create the database empty (utf8mb4) on first
            // open.
            return MySqlConnectionFactory.CreateDatabaseEnabled(s)
                ? new ConnectionTestResult(
                    Success: true, Message: $"Conexión exitosa · MySQL {version} · la base {database} no existe todavía: se creará al migrar hacia ella.",
                    ServerVersion: version, TableCount: 0)
                : new ConnectionTestResult(
                    Success: false,
                    Message: $"La base {database} no existe en ese servidor (el usuario y la contraseña sí son correctos). Créela vacía, o marque «Crear la base si no existe (destino)» para que se cree al migrar.");
        }
        catch (MySqlException ex)
        {
            // Same message as the main handler, so a login or permission failure reads the same on
            // either path.
            return new ConnectionTestResult(
                Success: false,
                Message: $"MySQL respondió con error {ex.Number}: {ex.Message} Verifique servidor, puerto, usuario y contraseña, " +
                         "y que el usuario tenga permiso desde este equipo.");
        }
    }

    /// <summary>
    /// Each factory method only builds the worker from the settings and the shared instances; no
    /// connection is opened here.
    /// </summary>
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new MySqlSchemaReader(s, Mapper);

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new MySqlSchemaWriter(s, SqlDialect, Mapper);

    public IRowReader CreateRowReader(ConnectionSettings s) => new MySqlRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new MySqlBulkWriter(s, SqlDialect);

    /// <summary>
    /// El host arma el formulario desde aquí. La clave "ConnectionString" es una salida de
    /// escape: si llega, el usuario ya dio su cadena de conexión y lo de debajo se ignora
    /// (<see cref="MySqlConnectionFactory.BuildConnectionString"/>).
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("server", "Servidor", ConnectionFieldKind.Text, Required: true),
        new ConnectionField(
            "port", "Puerto", ConnectionFieldKind.Number, Required: false, DefaultValue: "3306"),
        new ConnectionField(
            "database", "Base de datos", ConnectionFieldKind.Text,
            Help: "En MySQL el esquema es la base de datos."),
        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password),
        new ConnectionField(
            "sslMode", "SSL", ConnectionFieldKind.Select, Required: false,
            DefaultValue: "Preferred", Options: ["None", "Preferred", "Required"]),
        // Crear la base del destino al migrar si no existe. Viaja en los ajustes
        // (no como flag del comando de dominio).
        new ConnectionField(
            "createDatabase", "Crear la base si no existe (destino)", ConnectionFieldKind.Boolean,
            DefaultValue: "true",
            Help: "Si la base no existe, se crea al migrar (utf8mb4). Requiere permiso CREATE."),
    ];
}
