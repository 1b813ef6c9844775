/*
 * Registers Firebird with the host and builds its working objects. One type mapper and one dialect
 * are shared by every reader and writer it creates, and each of those gets the caller's settings.
 * The connection test opens through FirebirdConnectionFactory and runs one query for the engine
 * version and the number of user tables. Server and settings errors come back as results instead
 * of exceptions.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using FirebirdSql.Data.FirebirdClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Firebird;

/// <summary>
/// Entrada del plugin: cataloga Firebird, describe su formulario de conexión y fabrica sus
/// clases. Las conexiones se construyen con <see cref="FirebirdConnectionFactory"/>.
/// </summary>
public sealed class FirebirdProvider : IDbProvider
{
    public const string ProviderId = "firebird";

    /// <summary>
    /// Static, so every provider instance and every object it creates shares these two. The schema
    /// reader and the schema writer map types with the same mapper.
    /// </summary>
    private static readonly FirebirdTypeMapper Mapper = new();
    private static readonly FirebirdDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "Firebird";
    public LicenseTier RequiredTier => LicenseTier.Standard;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform>
    {
        OSPlatform.Windows, OSPlatform.Linux
    };
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    // FirebirdClient es código administrado y habla el protocolo de red: no hay
    // cliente nativo que instalar.
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
        => Task.FromResult(new DriverCheckResult(true, "Driver integrado (FirebirdSql.Data.FirebirdClient)."));

    /// <summary>
    /// Server errors and bad settings become a failed result; a missing database that will be
    /// created counts as success.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            // With requireWrite false, the factory never creates the database here. A missing file
            // arrives as the IoError exception handled below.
            await using var connection = await FirebirdConnectionFactory.OpenAsync(s, requireWrite: false, ct);
            await using var command = connection.CreateCommand();
            // Counts relations that are neither system relations (a null flag counts as 0) nor
            // views (views have a view BLR). For example, a base with three tables and two views
            // reports 3.
            command.CommandText = """
                SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION'),
                       (SELECT COUNT(*) FROM RDB$RELATIONS
                        WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0 AND RDB$VIEW_BLR IS NULL)
                FROM RDB$DATABASE
                """;
            await using var reader = await command.ExecuteReaderAsync(ct);
            // RDB$DATABASE has a single row, so one read reaches both values.
            await reader.ReadAsync(ct);
            // A null engine version shows as "?" in the message.
            var version = reader.IsDBNull(0) ? "?" : reader.GetString(0);
            // Convert.ToInt32 takes whatever integer type the client returns for COUNT(*), which
            // GetInt32 might not.
            var tableCount = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
            return new ConnectionTestResult(
                Success: true,
                Message: $"Conexión exitosa · Firebird {version} · {tableCount} tablas",
                ServerVersion: version,
                TableCount: tableCount);
        }
        catch (FbException ex) when (ex.ErrorCode == FirebirdConnectionFactory.IoError
                                      && FirebirdConnectionFactory.CreateDatabaseEnabled(s))
        {
            // This filter comes before the general FbException catch and uses the condition under
            // which the factory would create the file. A missing database that will be created
            // therefore reports success with zero tables.
            return new ConnectionTestResult(
                Success: true,
                Message: "Conexión exitosa · la base no existe todavía: se creará al migrar hacia ella.",
                TableCount: 0);
        }
        catch (FbException ex)
        {
            // Any other server error fails the test and shows Firebird's error code with its
            // message.
            return new ConnectionTestResult(
                Success: false,
                Message: $"Firebird respondió con error {ex.ErrorCode}: {ex.Message} Verifique servidor, puerto, ruta de la base, usuario y contraseña.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            // Catches bad settings, such as a non-numeric port that int.Parse rejects with
            // FormatException. Exceptions of other types still propagate to the caller.
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    /// <summary>
    /// Each Create method returns a new object bound to the given settings, and none of them opens
    /// a connection here.
    /// </summary>
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new FirebirdSchemaReader(s, Mapper);

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new FirebirdSchemaWriter(s, SqlDialect, Mapper);

    public IRowReader CreateRowReader(ConnectionSettings s) => new FirebirdRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new FirebirdBulkWriter(s, SqlDialect);

    /// <summary>
    /// Claves que lee <see cref="FirebirdConnectionFactory.BuildConnectionString"/>.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("server", "Servidor", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("port", "Puerto", ConnectionFieldKind.Number, DefaultValue: "3050"),
        new ConnectionField(
            "database", "Base de datos", ConnectionFieldKind.Text, Required: true,
            Help: "Ruta del archivo .fdb en el servidor (p. ej. C:\\datos\\EMPRESA.FDB) o su alias."),
        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text, Required: true, DefaultValue: "SYSDBA"),
        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password),
        new ConnectionField(
            "charset", "Juego de caracteres", ConnectionFieldKind.Select,
            DefaultValue: "UTF8", Options: ["UTF8", "WIN1252", "NONE"],
            Help: "Con qué se convierten los textos al leer. En bases viejas sin juego de caracteres (NONE) use WIN1252."),
        new ConnectionField(
            "createDatabase", "Crear la base si no existe (destino)", ConnectionFieldKind.Boolean,
            DefaultValue: "true"),
    ];
}
