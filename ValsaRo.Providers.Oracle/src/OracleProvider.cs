/*
 * Plugs Oracle into the host. It declares the connection form, reports the bundled driver as
 * present, and hands one static type mapper and dialect to every reader and writer it creates.
 * TestConnectionAsync opens a connection through OracleConnectionFactory, counts the resolved
 * owner's tables in ALL_TABLES, and reports the server version with that count. An OracleException
 * becomes a failed result carrying the factory's hint for its error number.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Oracle.ManagedDataAccess.Client;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Oracle;

/// <summary>
/// Entrada del plugin de Oracle: describe su formulario de conexión y fabrica sus clases. Usa el
/// driver administrado de Oracle, que viaja con la aplicación (sin Instant Client).
/// </summary>
public sealed class OracleProvider : IDbProvider
{
    public const string ProviderId = "oracle";

    private static readonly OracleTypeMapper Mapper = new();
    private static readonly OracleDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "Oracle";
    public LicenseTier RequiredTier => LicenseTier.Pro;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public IReadOnlySet<OSPlatform> Platforms { get; } =
        new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    /// <summary>
    /// These keys must match the ones OracleConnectionFactory and OracleBulkWriter read.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new("host", "Servidor", ConnectionFieldKind.Text, Required: true, Help: "Nombre o dirección IP del equipo."),
        new("port", "Puerto", ConnectionFieldKind.Number, DefaultValue: "1521"),
        new("connectBy", "Identificar la base por", ConnectionFieldKind.Select, DefaultValue: "service", Options: ["service", "sid"]),
        new("service", "Servicio o SID", ConnectionFieldKind.Text, Required: true,
            Help: "Las versiones 12c en adelante usan nombre de servicio (p. ej. ORCLPDB1); las bases viejas, SID (p. ej. ORCL)."),
        new("schema", "Esquema (dueño)", ConnectionFieldKind.Text,
            Help: "Usuario dueño de las tablas. Si se deja vacío se usa el usuario de la conexión."),
        new("user", "Usuario", ConnectionFieldKind.Text, Required: true),
        new("password", "Contraseña", ConnectionFieldKind.Password),
        new("emptyStrings", "Textos vacíos en columnas NOT NULL", ConnectionFieldKind.Select, DefaultValue: "Espacio",
            Options: ["Espacio", "Error"],
            Help: "Oracle guarda el texto vacío como NULL. Con «Espacio» se guarda un espacio en las columnas que no admiten NULL."),
    ];

    // El driver administrado es un paquete normal, integrado en estas dlls: no hay nada que instalar.
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
        => Task.FromResult(new DriverCheckResult(true, "Driver integrado (Oracle.ManagedDataAccess)."));

    /// <summary>
    /// Server and settings errors come back as a failed result; any other exception type, such
    /// as cancellation, propagates.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        // Checked outside the try, so a null argument throws instead of being caught by the
        // ArgumentException filter below and turned into a failed result.
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            // OpenAsync disposes the connection itself when opening fails; after success, await
            // using disposes it on every exit, the catch paths included.
            await using OracleConnection connection = await OracleConnectionFactory.OpenAsync(s, ct);
            // Resolved after the connection opens, so unreachable servers and bad credentials are
            // reported before the owner is looked at; with neither a schema nor a user field, the
            // owner comes from the User Id of the built connection string.
            string owner = OracleConnectionFactory.Schema(s);
            await using OracleCommand command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM ALL_TABLES WHERE OWNER = :owner";
            // The driver binds by position unless told otherwise; with a single placeholder, the
            // parameter's name and position agree.
            command.Parameters.Add(new OracleParameter("owner", OracleDbType.Varchar2, owner, System.Data.ParameterDirection.Input));
            // ExecuteScalarAsync returns the count boxed as whatever numeric type the driver
            // chooses, so Convert.ToInt32 converts it rather than a cast.
            int tables = Convert.ToInt32(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
            string version = connection.ServerVersion;
            return new ConnectionTestResult(true,
                $"Conexión exitosa · Oracle {version} · esquema {owner} · {tables} tablas",
                ServerVersion: version, TableCount: tables);
        }
        catch (OracleException ex)
        {
            // Hint is empty for error numbers it does not list, and then the generic checklist is
            // appended instead.
            string hint = OracleConnectionFactory.Hint(ex);
            return new ConnectionTestResult(false,
                $"Oracle respondió con error: {ex.Message} "
                + (hint.Length > 0 ? hint : "Verifique servidor, puerto, servicio o SID, usuario y contraseña."));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            // Settings problems end here, such as a port like "+1521" that int.Parse rejects with
            // FormatException.
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    /// <summary>
    /// The schema reader gets only the mapper, the schema writer gets both shared objects, and the
    /// row reader and bulk writer get only the dialect.
    /// </summary>
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new OracleSchemaReader(s, Mapper);

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new OracleSchemaWriter(s, SqlDialect, Mapper);

    public IRowReader CreateRowReader(ConnectionSettings s) => new OracleRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new OracleBulkWriter(s, SqlDialect);
}
