/*
 * Presents Actian Zen as an ODBC-backed IDbProvider: fixed identity, license tier, platforms and
 * support level, plus a driver check and a connection test. Driver checks look for the ODBC driver
 * manager, then a Zen driver. Connection tests open a connection built by ZenConnectionFactory and
 * count its tables. Readers and the bulk writer share the static dialect, but the schema writer
 * gets a type mapper built from each connection's "unicode" flag.
 */
using System.Data.Odbc;
using System.Globalization;
using System.Runtime.InteropServices;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.ActianZen;

/// <summary>Actian Zen (Pervasive) file-based database, reached through the Pervasive ODBC driver.</summary>
public sealed class ActianZenProvider : IDbProvider
{
    /// <summary>
    /// Returned by Id.
    /// </summary>
    public const string ProviderId = "actianzen";

    // Shared, stateless helpers: one instance serves every connection.
    private static readonly ActianZenTypeMapper Mapper = new(unicode: false);
    private static readonly ActianZenDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "Actian Zen";
    public LicenseTier RequiredTier => LicenseTier.Pro;
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };
    public SupportLevel SupportLevel => SupportLevel.Beta;
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
    {
        // The driver manager is checked first so that its absence gets its own message instead of
        // a generic missing-driver result.
        if (!OdbcDriverCatalog.IsDriverManagerAvailable())
            return Task.FromResult(new DriverCheckResult(false, "Falta unixODBC, el administrador de drivers ODBC.",
                ZenDrivers.InstallInstructions()));

        // Null here means no installed driver matched any Zen or Pervasive pattern, so install
        // instructions go with the failure.
        OdbcDriverInfo? driver = ZenDrivers.Detect();
        return Task.FromResult(driver is null
            ? new DriverCheckResult(false, "No se encontró el driver ODBC de Actian Zen / Pervasive.",
                ZenDrivers.InstallInstructions())
            : new DriverCheckResult(true, $"Driver detectado: {driver.Name}."));
    }

    /// <summary>
    /// Only OdbcException from opening becomes a failed result; other exceptions and later failures
    /// propagate, and the await using disposes the connection on every path.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        await using OdbcConnection connection = new(ZenConnectionFactory.BuildConnectionString(s));
        try { await connection.OpenAsync(ct); }
        catch (OdbcException ex) { return new ConnectionTestResult(false, OdbcSupport.Describe(ex)); }

        OdbcDbVersion version = OdbcDbVersion.Of(connection);

        // Task.Run's token only cancels a task that has not started yet, so a cancellation already
        // requested is raised here first.
        ct.ThrowIfCancellationRequested();
        int tables = await Task.Run(() => OdbcMetadata.Tables(connection).Count, ct);

        // The version text is built with the invariant culture, e.g. Major 13 and Minor 20 give
        // "13.20".
        return new ConnectionTestResult(true, $"{version.Summary} ({tables} tables in '{connection.Database}')", string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}"), tables);
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new ZenSchemaReader(s, Mapper);
    /// <summary>
    /// Reads the "unicode" flag, false by default, so created tables can use NVARCHAR/NCHAR while
    /// reading keeps the shared non-Unicode mapper.
    /// </summary>
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new ZenSchemaWriter(s, SqlDialect, new ActianZenTypeMapper(s.GetFlag("unicode", false)));
    public IRowReader CreateRowReader(ConnectionSettings s) => new ZenRowReader(s, SqlDialect);
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new ZenBulkWriter(s, SqlDialect);

    /// <summary>
    /// Keys must match those read by ZenConnectionFactory and CreateSchemaWriter.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } = new[]
    {
        new ConnectionField("server", "Servidor", ConnectionFieldKind.Text, Required: true, DefaultValue: "localhost"),
        new ConnectionField("database", "Base de datos (nombre en Zen)", ConnectionFieldKind.Text, Required: true,
            Help: "El nombre con que la base aparece en Zen Control Center (p. ej. DEMODATA), no la carpeta de los archivos."),
        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text, Required: false,
            Help: "Solo si la base tiene seguridad activada."),
        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password, Required: false),
        new ConnectionField("unicode", "Texto Unicode al crear tablas (Zen 13 o posterior)", ConnectionFieldKind.Boolean, Required: false, DefaultValue: "false",
            Help: "Crea NVARCHAR/NCHAR. Sin marcar se usa VARCHAR con la página de códigos de la base (compatible con versiones viejas)."),
        new ConnectionField("driver", "Driver ODBC", ConnectionFieldKind.Text, Required: false,
            Help: "Vacío = detectar el driver de Zen o Pervasive."),
    };
}
