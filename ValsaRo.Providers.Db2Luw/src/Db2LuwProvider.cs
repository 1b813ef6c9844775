/*
 * Plugs DB2 for LUW into the provider model. It reports identity, tier and platforms, checks that
 * the bundled clidriver can load, and tests a connection. It also creates schema, row and bulk
 * components for given settings. One type mapper and one dialect are static, so every provider
 * instance and every component it creates shares them. For the failures they recognize,
 * CheckDriverAsync and TestConnectionAsync return result objects with user-facing messages instead
 * of throwing. ConnectionFields lists the setting keys that Db2LuwConnectionFactory reads.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.InteropServices;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Db2Common;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>
/// IBM DB2 for LUW connector: driver check, connection test and the schema,
/// row and bulk components. The IBM clidriver ships alongside the application.
/// </summary>
public sealed class Db2LuwProvider : IDbProvider
{
    public const string ProviderId = "db2luw";

    /// <summary>
    /// Created once per process and handed to every schema reader and writer this provider builds.
    /// </summary>
    private static readonly Db2LuwTypeMapper Mapper = new();
    private static readonly Db2Dialect SqlDialect = new(128);

    public string Id => ProviderId;

    public string DisplayName => "DB2 LUW";

    public LicenseTier RequiredTier => LicenseTier.Pro;

    public SupportLevel SupportLevel => SupportLevel.Beta;

    public ITypeMapper TypeMapper => Mapper;

    public IDialect Dialect => SqlDialect;

    public IReadOnlySet<OSPlatform> Platforms { get; } =
        new HashSet<OSPlatform> { OSPlatform.Windows, OSPlatform.Linux };

    /// <summary>
    /// The checks run in order and stop at the first failure: on Linux the process architecture,
    /// then the clidriver folder beside the application, then on Linux the library search path. Any
    /// non-x64 process on Linux is refused, not only ARM64.
    /// </summary>
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
    {
        // IBM no publica el driver para Linux ARM64.
        if (OperatingSystem.IsLinux() && RuntimeInformation.ProcessArchitecture != Architecture.X64)
        {
            return Task.FromResult(new DriverCheckResult(
                false,
                "IBM no publica el driver de DB2 LUW para Linux ARM64.",
                "Use ValsaRo en Linux x64 o en Windows para conectarse a DB2 LUW."));
        }

        var clidriver = Path.Combine(AppContext.BaseDirectory, "clidriver");
        if (!Directory.Exists(clidriver))
        {
            return Task.FromResult(new DriverCheckResult(
                false,
                "No se encontró la carpeta clidriver del driver de DB2 junto a la aplicación.",
                "Reinstale ValsaRo: el driver de DB2 LUW se distribuye con la aplicación."));
        }

        var detail = "Driver integrado (IBM Data Server Driver, clidriver).";
        if (OperatingSystem.IsLinux())
        {
            var lib = Path.Combine(clidriver, "lib");
            // An unset variable becomes a single empty entry, which never matches, so the check
            // fails.
            var ldPaths = (Environment.GetEnvironmentVariable("LD_LIBRARY_PATH") ?? string.Empty)
                .Split(':');
            // Entries match only as exact ordinal paths after trailing slashes are trimmed. With
            // BaseDirectory "/opt/valsaro/", the entry "/opt/valsaro/clidriver/lib/" matches, but
            // a relative or symlinked spelling of the same folder does not.
            if (!ldPaths.Any(p => string.Equals(p.TrimEnd('/'), lib, StringComparison.Ordinal)))
            {
                return Task.FromResult(new DriverCheckResult(
                    false,
                    "El driver de DB2 necesita su carpeta de bibliotecas en LD_LIBRARY_PATH.",
                    $"Inicie ValsaRo con: LD_LIBRARY_PATH={lib}:$LD_LIBRARY_PATH"));
            }
        }

        return Task.FromResult(new DriverCheckResult(true, detail));
    }

    /// <summary>
    /// Opens a real connection and counts base tables (TYPE 'T') in the schema DefaultSchema picks.
    /// A success message therefore also shows whether that schema holds any tables.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            await using var connection = await Db2LuwConnectionFactory.OpenAsync(s, ct);
            var schema = Db2LuwConnectionFactory.DefaultSchema(s);
            await using var command = connection.CreateCommand();
            command.CommandText =
                "SELECT COUNT(*) FROM SYSCAT.TABLES WHERE TYPE = 'T' AND TABSCHEMA = ?";
            Db2LuwConnectionFactory.AddParameter(command, schema);
            // COUNT(*) always returns one row, so the scalar is present; it is converted with
            // invariant culture.
            var tableCount = Convert.ToInt32(await command.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture);
            var version = connection.ServerVersion;
            return new ConnectionTestResult(
                Success: true,
                Message: $"Conexión exitosa · DB2 {version} · esquema {schema} · {tableCount} tablas",
                ServerVersion: version,
                TableCount: tableCount);
        }
        catch (DbException ex)
        {
            // Errors reported by the driver or the server land here, ahead of the broader filters
            // below.
            return new ConnectionTestResult(
                false,
                $"DB2 respondió con error: {ex.Message} " +
                "Verifique servidor, puerto, base de datos, usuario y contraseña.");
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or BadImageFormatException)
        {
            // These exception types are how a missing or unloadable native driver shows up when
            // the first DB2 type is used.
            return new ConnectionTestResult(false,
                $"No se pudo cargar el driver de DB2 ({ex.Message}). Revise el estado del driver en esta pantalla.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            // Catches bad settings such as a non-numeric port. An OperationCanceledException is in
            // none of these filters, so it propagates to the caller.
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    /// <summary>
    /// Each call builds a fresh component bound to the given settings.
    /// </summary>
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new Db2LuwSchemaReader(s, Mapper);

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new Db2LuwSchemaWriter(s, SqlDialect, Mapper);

    public IRowReader CreateRowReader(ConnectionSettings s) => new Db2LuwRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new Db2LuwBulkWriter(s, SqlDialect);

    /// <summary>
    /// These keys must match the names the factory reads. The port and ssl defaults mirror the
    /// fallbacks in BuildConnectionString.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new("server", "Servidor", ConnectionFieldKind.Text, Required: true),
        new("port", "Puerto", ConnectionFieldKind.Number, DefaultValue: "50000"),
        new("database", "Base de datos", ConnectionFieldKind.Text, Required: true),
        new("user", "Usuario", ConnectionFieldKind.Text, Required: true),
        new("password", "Contraseña", ConnectionFieldKind.Password),
        new("schema", "Esquema", ConnectionFieldKind.Text,
            Help: "Vacío = el del usuario, en mayúsculas."),
        new("ssl", "Usar SSL", ConnectionFieldKind.Boolean, DefaultValue: "false"),
    ];
}
