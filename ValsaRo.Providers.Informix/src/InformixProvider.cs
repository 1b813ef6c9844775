using System.Data.Odbc;
using System.Runtime.InteropServices;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Informix;

/// <summary>IBM/HCL Informix, vía el driver ODBC del Informix Client SDK.</summary>
public sealed class InformixProvider : IDbProvider
{
    public const string ProviderId = "informix";

    // Shared, stateless helpers: one instance serves every connection.
    private static readonly InformixTypeMapper Mapper = new();
    private static readonly InformixDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "Informix";
    public LicenseTier RequiredTier => LicenseTier.Pro;
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };
    public SupportLevel SupportLevel => SupportLevel.Beta;
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
    {
        // Without a driver manager no driver can be found; both failures show the same guidance.
        if (!OdbcDriverCatalog.IsDriverManagerAvailable())
            return Task.FromResult(new DriverCheckResult(false, "Falta unixODBC, el administrador de drivers ODBC.",
                InformixConnectionFactory.InstallInstructions()));

        OdbcDriverInfo? driver = InformixConnectionFactory.Detect();
        return Task.FromResult(driver is null
            ? new DriverCheckResult(false, "No se encontró el driver ODBC de Informix.",
                InformixConnectionFactory.InstallInstructions())
            : new DriverCheckResult(true, $"Driver detectado: {driver.Name}."));
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        // Settings, driver-manager and ODBC errors become a failed result. Cancellation and other
        // exceptions still propagate to the caller.
        try
        {
            await using OdbcConnection connection = await OdbcSupport.OpenAsync(InformixConnectionFactory.BuildConnectionString(s), ct);
            await using OdbcCommand command = connection.CreateCommand();
            // The owner is the table-owner field, else the user, else the session's USER.
            command.CommandText = "SELECT COUNT(*) FROM systables WHERE tabtype = 'T' AND tabid >= 100 AND LOWER(owner) = LOWER(NVL(?, USER))";
            command.Parameters.Add("owner", OdbcType.VarChar).Value = (object?)(s.Get("schema") ?? s.Get("user"))?.Trim() ?? DBNull.Value;
            int tables = Convert.ToInt32(await command.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture);
            return new ConnectionTestResult(true, $"Conexión exitosa · Informix {connection.ServerVersion} · {tables} tablas",
                connection.ServerVersion, tables);
        }
        catch (OdbcException ex) when (OdbcSupport.IsDriverMissing(ex))
        {
            return new ConnectionTestResult(false, $"{OdbcSupport.Describe(ex)} {InformixConnectionFactory.InstallInstructions()}");
        }
        catch (OdbcException ex) when (OdbcSupport.HasNativeError(ex, -23197))
        {
            return new ConnectionTestResult(false, $"{OdbcSupport.Describe(ex)} Revise DB_LOCALE: debe coincidir con el de la base.");
        }
        catch (OdbcException ex) { return new ConnectionTestResult(false, OdbcSupport.Describe(ex)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return new ConnectionTestResult(false, ex.Message); }
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new InformixSchemaReader(s, Mapper);
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new InformixSchemaWriter(s, SqlDialect, Mapper);
    public IRowReader CreateRowReader(ConnectionSettings s) => new InformixRowReader(s, SqlDialect);
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new InformixBulkWriter(s, SqlDialect);

    /// <summary>These keys are the ones InformixConnectionFactory reads, plus the owner the test counts tables for.</summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("host", "Servidor", ConnectionFieldKind.Text, Required: true,
            Help: "Nombre o dirección IP del equipo."),
        new ConnectionField("port", "Puerto", ConnectionFieldKind.Number, DefaultValue: "9088"),
        new ConnectionField("instance", "Instancia (INFORMIXSERVER)", ConnectionFieldKind.Text, Required: true,
            Help: "Nombre del servidor Informix, p. ej. ol_informix1410."),
        new ConnectionField("database", "Base de datos", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text),
        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password),
        new ConnectionField("schema", "Dueño de las tablas", ConnectionFieldKind.Text,
            Help: "Hace de esquema. Vacío = el usuario."),
        new ConnectionField("protocol", "Protocolo", ConnectionFieldKind.Select, DefaultValue: "onsoctcp",
            Options: ["onsoctcp", "onsocssl"]),
        new ConnectionField("dbLocale", "DB_LOCALE", ConnectionFieldKind.Text,
            Help: "Debe coincidir con el de la base (error -23197 si no). Ej.: en_US.819, es_ES.8859-1, en_US.utf8. Vacío = valor del cliente."),
        new ConnectionField("clientLocale", "CLIENT_LOCALE", ConnectionFieldKind.Text,
            Help: "Vacío = valor del cliente."),
        new ConnectionField("driver", "Driver ODBC", ConnectionFieldKind.Text,
            Help: "Vacío = detectar automáticamente el driver de Informix."),
    ];
}
