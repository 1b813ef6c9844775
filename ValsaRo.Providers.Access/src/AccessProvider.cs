using System.Data.Odbc;
using System.Runtime.InteropServices;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Access;

/// <summary>Microsoft Access (.accdb/.mdb), vía el driver ODBC del motor ACE.</summary>
public sealed class AccessProvider : IDbProvider
{
    public const string ProviderId = "access";

    // Shared, stateless helpers: one instance serves every connection.
    private static readonly AccessTypeMapper Mapper = new();
    private static readonly AccessDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "Access";
    public LicenseTier RequiredTier => LicenseTier.Standard;
    /// <summary>
    /// The ACE driver exists only for Windows. Linux is listed so that a run there reaches the
    /// driver check and reports the missing driver; the desktop keeps the tile Windows-only.
    /// </summary>
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
    {
        // Without a driver manager no driver can be found; both failures show the same guidance.
        if (!OdbcDriverCatalog.IsDriverManagerAvailable())
            return Task.FromResult(new DriverCheckResult(false, "Falta unixODBC, el administrador de drivers ODBC.",
                AccessConnectionFactory.InstallInstructions()));

        OdbcDriverInfo? driver = AccessConnectionFactory.DetectDriver();
        return Task.FromResult(driver is null
            ? new DriverCheckResult(false, "No se encontró el driver ODBC de Microsoft Access.",
                AccessConnectionFactory.InstallInstructions())
            : new DriverCheckResult(true, $"Driver detectado: {driver.Name}."));
    }

    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        // A missing file is a success with zero tables, because a target file is created when
        // migrating; as a source the schema read then fails with the driver's message.
        if (s.Get(ConnectionSettings.ConnectionStringKey) is null && s.Get("path") is { } path && !File.Exists(path))
            return new ConnectionTestResult(true,
                $"El archivo {Path.GetFileName(path)} no existe todavía: se creará al migrar hacia él (como origen no sirve).",
                null, 0);

        // Settings, driver-manager and ODBC errors become a failed result. Cancellation and other
        // exceptions still propagate to the caller.
        try
        {
            await using OdbcConnection connection = await OdbcSupport.OpenAsync(AccessConnectionFactory.BuildConnectionString(s), ct);
            ct.ThrowIfCancellationRequested();
            // Task.Run keeps the blocking metadata call off the caller's thread.
            int tables = await Task.Run(() => AccessSchemaReader.UserTables(connection).Count, ct);
            return new ConnectionTestResult(true, $"Conexión exitosa · Access {connection.ServerVersion} · {tables} tablas",
                connection.ServerVersion, tables);
        }
        catch (OdbcException ex) when (OdbcSupport.IsDriverMissing(ex))
        {
            return new ConnectionTestResult(false, $"{OdbcSupport.Describe(ex)} {AccessConnectionFactory.InstallInstructions()}");
        }
        catch (OdbcException ex) { return new ConnectionTestResult(false, OdbcSupport.Describe(ex)); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return new ConnectionTestResult(false, ex.Message); }
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new AccessSchemaReader(s, Mapper);
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new AccessSchemaWriter(s, SqlDialect, Mapper);
    public IRowReader CreateRowReader(ConnectionSettings s) => new AccessRowReader(s, SqlDialect);
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new AccessBulkWriter(s, SqlDialect);

    /// <summary>These keys are the ones AccessConnectionFactory reads.</summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("path", "Archivo de Access", ConnectionFieldKind.FilePath, Required: true,
            Help: "Si es el destino y el archivo no existe, se crea al migrar (.accdb o .mdb según la extensión).",
            FileFilter: "Access|*.accdb;*.mdb"),
        new ConnectionField("password", "Contraseña de la base", ConnectionFieldKind.Password),
        new ConnectionField("driver", "Driver ODBC", ConnectionFieldKind.Text,
            Help: "Vacío = detectar el driver de Access (motor ACE de 64 bits)."),
    ];
}
