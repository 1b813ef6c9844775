using System.Data.Odbc;
using System.Globalization;
using System.Runtime.InteropServices;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Db2Common;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// IBM DB2 for i (AS/400) provider, reached over ODBC with IBM i Access.
/// </summary>
public sealed class Db2iProvider : IDbProvider
{
    public const string ProviderId = "db2i";

    public string Id => ProviderId;
    public string DisplayName => "DB2 for i (AS/400)";
    public LicenseTier RequiredTier => LicenseTier.Pro;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public IReadOnlySet<OSPlatform> Platforms { get; } =
        new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };

    /// <summary>
    /// This shared mapper reflects only the field defaults (convert 65535 on, CCSID 284). Readers
    /// and writers build their own mapper from each connection's settings instead.
    /// </summary>
    private static readonly Db2iTypeMapper Mapper = new(true, Db2iOptions.DefaultCcsid);
    private static readonly Db2Dialect SqlDialect = new(8);

    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    /// <summary>
    /// Runs synchronously and returns an already completed task. The driver manager is checked
    /// first, then the driver, and the first failure is reported.
    /// </summary>
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
    {
        // The driver manager has to be in place before a driver can even be
        // looked for.
        if (!OdbcDriverCatalog.IsDriverManagerAvailable())
        {
            // Both failures return the same install text. Outside Windows that text also covers
            // unixODBC, so one set of steps fixes either case.
            return Task.FromResult(new DriverCheckResult(
                false,
                "Falta unixODBC, el administrador de drivers ODBC.",
                Db2iDrivers.InstallInstructions()));
        }

        var driver = Db2iDrivers.Detect();
        if (driver is null)
        {
            return Task.FromResult(new DriverCheckResult(
                false,
                "No se encontró el driver ODBC de IBM i Access.",
                Db2iDrivers.InstallInstructions()));
        }

        // Instructions are null only when a driver was found.
        return Task.FromResult(new DriverCheckResult(true, $"Driver detectado: {driver.Name}.", null));
    }

    /// <summary>
    /// Settings, driver-manager and ODBC errors come back as a failed result; cancellation and any
    /// other exception propagate. A missing driver returns its install steps to copy.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            await using var connection = await OdbcSupport.OpenAsync(Db2iConnectionFactory.BuildConnectionString(s), ct);
            await using var command = connection.CreateCommand();
            // With SQL naming the library given in DBQ is the current schema; without one it is
            // the user's. Only physical tables are counted, as the schema reader lists them.
            command.CommandText =
                "SELECT CURRENT SCHEMA, (SELECT COUNT(*) FROM QSYS2.SYSTABLES WHERE TABLE_SCHEMA = CURRENT SCHEMA " +
                "AND TABLE_TYPE IN ('T', 'P') AND FILE_TYPE = 'D') FROM SYSIBM.SYSDUMMY1";
            await using var reader = await command.ExecuteReaderAsync(ct);
            await reader.ReadAsync(ct);
            var library = reader.GetString(0).Trim();
            var tables = Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
            var version = FormatVersion(connection.ServerVersion);
            return new ConnectionTestResult(true,
                $"Conexión exitosa · IBM i {version} · biblioteca {library} · {tables} tablas",
                ServerVersion: version, TableCount: tables);
        }
        // With no driver named, the factory falls back to IBM's name; unixODBC reports that
        // missing driver as a library it can't open (01000), which IsDriverMissing also takes.
        catch (OdbcException ex) when (OdbcSupport.IsDriverMissing(ex))
        {
            return DriverMissing($"No se encontró el driver ODBC de IBM i Access ({OdbcSupport.Describe(ex)}).");
        }
        catch (OdbcException ex)
        {
            // The port is probed only now, to tell a system that can't be reached apart from one
            // that answered with an error.
            var unreachable = s.Get("server") is { } server
                ? await OdbcSupport.CheckTcpAsync(server, Port(s), TimeSpan.FromSeconds(5), ct)
                : null;
            return new ConnectionTestResult(false, unreachable is null
                ? $"IBM i respondió con error: {OdbcSupport.Describe(ex)} Verifique usuario, contraseña y biblioteca."
                : $"{unreachable} ({OdbcSupport.Describe(ex)})");
        }
        catch (InvalidOperationException ex)
        {
            // OdbcSupport.OpenAsync reports a missing driver manager this way.
            return DriverMissing(ex.Message);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException)
        {
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    /// <summary>The driver doctor: a failed test whose install steps can be copied.</summary>
    private static ConnectionTestResult DriverMissing(string message) =>
        new(false, message + " Instálelo y vuelva a probar.",
            CopyText: Db2iDrivers.InstallInstructions(), CopyLabel: "Copiar instrucciones de instalación");

    /// <summary>The port field, 8471 when blank; only the reachability probe uses it.</summary>
    private static int Port(ConnectionSettings s) =>
        int.Parse(s.Get("port") ?? "8471", NumberStyles.None, CultureInfo.InvariantCulture);

    public ISchemaReader CreateSchemaReader(ConnectionSettings s)
    {
        var opts = Db2iOptions.From(s);
        var mapper = new Db2iTypeMapper(opts.Convert65535);
        return new Db2iSchemaReader(s, mapper);
    }

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s)
    {
        var opts = Db2iOptions.From(s);
        // Unicode text takes precedence over the target CCSID.
        var targetCcsid = opts.UnicodeText ? null : (int?)opts.Ccsid;
        // The reader's mapper gets no CCSID. Only the writer needs one, because it decides the
        // text type of created columns.
        var mapper = new Db2iTypeMapper(opts.Convert65535, targetCcsid);
        return new Db2iSchemaWriter(s, SqlDialect, mapper);
    }

    public IRowReader CreateRowReader(ConnectionSettings s) =>
        new Db2iRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) =>
        new Db2iBulkWriter(s, SqlDialect);

    /// <summary>
    /// "7.5" from "07.05.0000". Falls back to the raw value on anything
    /// unexpected.
    /// </summary>
    internal static string FormatVersion(string serverVersion)
    {
        // Null, empty or blank input gives "?". Any other unparsable input is returned as it came.
        if (string.IsNullOrWhiteSpace(serverVersion))
        {
            return "?";
        }
        // "07.05.0000" splits into 07, 05 and 0000. The first two parse to 7 and 5, giving "7.5".
        // NumberStyles.None rejects signs and spaces, so " 7.5" or "7" alone are returned raw.
        var parts = serverVersion.Split('.');
        return parts.Length >= 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var r)
            ? string.Create(CultureInfo.InvariantCulture, $"{v}.{r}")
            : serverVersion;
    }

    /// <summary>
    /// These keys must match the names read by Db2iOptions.From and the connection factory. The
    /// boolean defaults here must also agree with the GetFlag defaults in From, or a blank form and
    /// a missing key would behave differently. The port is never put into the connection string.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("server", "Servidor (IBM i)", ConnectionFieldKind.Text, Required: true,
            Help: "Nombre o dirección IP del sistema IBM i."),

        new ConnectionField("port", "Puerto", ConnectionFieldKind.Number, Required: false, DefaultValue: "8471",
            Help: "Puerto del servidor de base de datos (8471, o 9471 con SSL). Solo se usa para verificar que el sistema responda."),

        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text, Required: true),

        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password),

        new ConnectionField("library", "Biblioteca", ConnectionFieldKind.Text,
            Help: "La biblioteca hace de esquema (p. ej. VENTAS)."),

        new ConnectionField("ccsid", "CCSID", ConnectionFieldKind.Text, DefaultValue: "284",
            Help: "CCSID con que se convierten a texto las columnas sin etiqueta (65535). 284 = español, 37 = EE. UU., 1145 = español con euro."),

        new ConnectionField("unicodeText", "Crear el texto en Unicode (NVARCHAR, CCSID 1200)", ConnectionFieldKind.Boolean, DefaultValue: "false",
            Help: "Al migrar HACIA el AS/400. Desmarcado, el texto se crea en CHAR/VARCHAR con el CCSID de arriba, que es lo que leen RPG, Query/400 y DSPPFM. Unicode guarda cualquier carácter, pero esas herramientas lo muestran como basura."),

        new ConnectionField("convert65535", "Convertir columnas CCSID 65535 a texto", ConnectionFieldKind.Boolean, DefaultValue: "true"),

        new ConnectionField("trimChar", "Recortar espacios a la derecha en CHAR", ConnectionFieldKind.Boolean, DefaultValue: "true"),

        new ConnectionField("zeroDateNull", "Tratar 0001-01-01 como fecha vacía (NULL)", ConnectionFieldKind.Boolean, DefaultValue: "true"),

        new ConnectionField("rawDecimal", "Leer DECIMAL/NUMERIC en crudo", ConnectionFieldKind.Boolean, DefaultValue: "false",
            Help: "Decodifica packed y zoned en el cliente: un valor con datos decimales no válidos queda en NULL en lugar de detener la lectura."),

        new ConnectionField("driver", "Driver ODBC", ConnectionFieldKind.Text,
            Help: "Vacío = detectar automáticamente el driver de IBM i Access."),

    ];
}

/// <summary>
/// The settings that shape how this provider talks to a given connection.
/// Read once, from the stored string map, so every call site agrees.
/// </summary>
internal sealed record Db2iOptions(
    /// <summary>CCSID used when a CCSID 65535 column has to be turned back into text (284 = Spanish EBCDIC).</summary>
    int Ccsid,
    /// <summary>Convert CCSID 65535 columns to text.</summary>
    bool Convert65535,
    /// <summary>Right-trim CHAR values.</summary>
    bool TrimChar,
    /// <summary>Treat the DB2 date 0001-01-01 as NULL.</summary>
    bool ZeroDateAsNull,
    /// <summary>Read DECIMAL/NUMERIC as raw packed/zoned bytes and decode them on the client.</summary>
    bool RawDecimal,
    /// <summary>When migrating TO the AS/400, create the text columns as Unicode (NVARCHAR, CCSID 1200). false creates them as CHAR/VARCHAR in the configured CCSID.</summary>
    bool UnicodeText = false)
{
    public const int DefaultCcsid = 284;

    /// <summary>
    /// A missing "ccsid" falls back to 284. A present value with a sign, spaces or any non-digit
    /// throws FormatException, and one beyond int range throws OverflowException.
    /// </summary>
    public static Db2iOptions From(ConnectionSettings s) => new(
        Ccsid: int.Parse(s.Get("ccsid") ?? DefaultCcsid.ToString(CultureInfo.InvariantCulture), NumberStyles.None, CultureInfo.InvariantCulture),
        Convert65535: s.GetFlag("convert65535", true),
        TrimChar: s.GetFlag("trimChar", true),
        ZeroDateAsNull: s.GetFlag("zeroDateNull", true),
        RawDecimal: s.GetFlag("rawDecimal", false),
        UnicodeText: s.GetFlag("unicodeText", false));
}
