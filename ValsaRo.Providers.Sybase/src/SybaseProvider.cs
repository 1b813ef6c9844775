using System.Globalization;
using System.Runtime.InteropServices;
using AdoNetCore.AseClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sybase;

/// <summary>
/// Entrada del plugin: cataloga Sybase ASE, describe su formulario de conexión y fabrica sus
/// clases. Las conexiones se construyen con <see cref="SybaseConnectionFactory"/>.
/// </summary>
public sealed class SybaseProvider : IDbProvider
{
    public const string ProviderId = "sybase";

    /// <summary>
    /// Shared by the readers. Only the schema writer builds its own mapper, from the "unicode" field.
    /// </summary>
    private static readonly SybaseTypeMapper Mapper = new(unicode: false);
    private static readonly SybaseDialect SqlDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "Sybase ASE";
    public LicenseTier RequiredTier => LicenseTier.Pro;
    public SupportLevel SupportLevel => SupportLevel.Beta;
    public IReadOnlySet<OSPlatform> Platforms { get; } = new HashSet<OSPlatform>
    {
        OSPlatform.Windows, OSPlatform.Linux
    };
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => SqlDialect;

    // AdoNetCore.AseClient es código administrado que habla el protocolo de ASE: no hay
    // cliente nativo que instalar.
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct)
        => Task.FromResult(new DriverCheckResult(true, "Driver integrado (AdoNetCore.AseClient)."));

    /// <summary>
    /// Client, server and settings errors become a failed result. Cancellation and any other
    /// exception propagate.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            await using var connection = await SybaseConnectionFactory.OpenAsync(s, ct);
            await using var command = connection.CreateCommand();
            // Every owner's user tables are counted, as an empty owner reads them all.
            command.CommandText = "SELECT @@version, db_name(), (SELECT COUNT(*) FROM sysobjects WHERE type = 'U')";
            await using var reader = await command.ExecuteReaderAsync(ct);
            await reader.ReadAsync(ct);
            // @@version reads "Adaptive Server Enterprise/16.0 SP04 PL04/EBF .../..."; the
            // second part is the version.
            var full = reader.IsDBNull(0) ? "?" : reader.GetString(0);
            var version = full.Split('/') is { Length: > 1 } parts ? parts[1] : full;
            var database = reader.IsDBNull(1) ? "?" : reader.GetString(1);
            var tableCount = Convert.ToInt32(reader.GetValue(2), CultureInfo.InvariantCulture);
            return new ConnectionTestResult(
                Success: true,
                Message: $"Conexión exitosa · Sybase ASE {version} · base {database} · {tableCount} tablas",
                ServerVersion: version,
                TableCount: tableCount);
        }
        catch (AseException ex)
        {
            return new ConnectionTestResult(false,
                $"Error de Sybase ASE: {ex.Message} Verifique servidor, puerto, base de datos, usuario y contraseña.");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException)
        {
            return new ConnectionTestResult(false, $"Configuración de conexión inválida: {ex.Message}");
        }
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new SybaseSchemaReader(s, Mapper);

    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) =>
        new SybaseSchemaWriter(s, SqlDialect, new SybaseTypeMapper(s.GetFlag("unicode", false)));

    public IRowReader CreateRowReader(ConnectionSettings s) => new SybaseRowReader(s, SqlDialect);

    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new SybaseBulkWriter(s, SqlDialect);

    /// <summary>
    /// Claves que lee <see cref="SybaseConnectionFactory"/>, más "unicode" para crear tablas.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new ConnectionField("server", "Servidor", ConnectionFieldKind.Text, Required: true,
            Help: "Nombre o dirección IP del equipo."),
        new ConnectionField("port", "Puerto", ConnectionFieldKind.Number, DefaultValue: "5000"),
        new ConnectionField("database", "Base de datos", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("user", "Usuario", ConnectionFieldKind.Text, Required: true),
        new ConnectionField("password", "Contraseña", ConnectionFieldKind.Password),
        new ConnectionField("owner", "Dueño de las tablas", ConnectionFieldKind.Text,
            Help: "Hace de esquema. Vacío = todos los dueños que tienen tablas."),
        new ConnectionField("charset", "Juego de caracteres del cliente", ConnectionFieldKind.Select,
            DefaultValue: "", Options: ["", "utf8", "iso_1", "cp850", "cp1252"],
            Help: "Predeterminado usa el del servidor. utf8 requiere que el servidor tenga instalada esa conversión.",
            OptionLabels: ["Predeterminado", "utf8", "iso_1", "cp850", "cp1252"]),
        new ConnectionField("unicode", "Texto Unicode al crear tablas (univarchar/unichar)", ConnectionFieldKind.Boolean,
            DefaultValue: "false"),
    ];
}
