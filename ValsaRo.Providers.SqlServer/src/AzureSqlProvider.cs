/*
 * Presents Azure SQL as its own provider built from the SQL Server pieces. The shared SQL Server
 * type mapper and dialect go to the SQL Server schema reader, schema writer and row reader, and
 * loads go through AzureSqlBulkWriter. TestConnectionAsync opens a connection, reads the version,
 * engine edition, database name and user table count in one query, and records the edition against
 * the settings. Hint turns a SqlException into advice. CheckTargetAsync returns the DDL review
 * messages only when AzureSqlConnection.IsSqlDatabase reports the target as Azure SQL Database,
 * and an empty list otherwise.
 */
using System.Runtime.InteropServices;
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;
using ValsaRo.Providers.SqlServer.Azure;

namespace ValsaRo.Providers.SqlServer;

/// <summary>
/// Azure SQL Database and Managed Instance: the SQL Server readers and schema writer over
/// <see cref="AzureSqlConnection"/> (Entra sign-in, forced encryption, retries), with
/// <see cref="AzureSqlBulkWriter"/> for the load (always free).
/// </summary>
public sealed class AzureSqlProvider : IDbProvider, ITargetPreflight
{
    /// <summary>Registry id; <see cref="SqlServerConnectionFactory.IsAzure"/> keys on it.</summary>
    public const string ProviderId = "azuresql";

    /// <summary>
    /// Static and shared by every instance. The schema reader gets only the mapper, while the
    /// schema writer, row reader and bulk writer get only the dialect.
    /// </summary>
    private static readonly SqlServerTypeMapper Mapper = new();
    private static readonly SqlServerDialect SqlDialect = new();

    /// <inheritdoc />
    public string Id => ProviderId;
    /// <inheritdoc />
    public string DisplayName => "Azure SQL";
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
        new("server", "Servidor", ConnectionFieldKind.Text, true,
            Help: "Por ejemplo miservidor.database.windows.net (Managed Instance: miinstancia.xxxx.database.windows.net)."),
        new("port", "Puerto", ConnectionFieldKind.Number, false, "1433",
            Help: "1433 por omisión. El punto de conexión público de Managed Instance usa 3342."),
        new(AzureSqlConnection.VariantDatabase, "Base de datos", ConnectionFieldKind.Text, true),
        new("variant", "Variante", ConnectionFieldKind.Select, false, AzureSqlConnection.VariantDatabase,
            [AzureSqlConnection.VariantDatabase, AzureSqlConnection.VariantManagedInstance],
            Help: "Al probar la conexión se detecta la variante real del servidor y manda esa.",
            OptionLabels: ["Azure SQL Database", "Azure SQL Managed Instance"]),
        new("authentication", "Autenticación", ConnectionFieldKind.Select, false, AzureSqlConnection.AuthSql,
            [AzureSqlConnection.AuthSql, AzureSqlConnection.AuthEntraPassword,
             AzureSqlConnection.AuthEntraInteractive, AzureSqlConnection.AuthEntraServicePrincipal],
            OptionLabels:
            [
                AzureSqlConnection.MethodText(AzureSqlConnection.AuthSql),
                AzureSqlConnection.MethodText(AzureSqlConnection.AuthEntraPassword),
                AzureSqlConnection.MethodText(AzureSqlConnection.AuthEntraInteractive),
                AzureSqlConnection.MethodText(AzureSqlConnection.AuthEntraServicePrincipal),
            ]),
        new("user", AzureSqlText.Get("Field_User"), ConnectionFieldKind.Text, false,
            Help: "Autenticación SQL y Entra ID – Contraseña: obligatorio. Interactivo: opcional (sugiere la cuenta)."),
        new("password", AzureSqlText.Get("Field_Password"), ConnectionFieldKind.Password, false),
        new("clientId", AzureSqlText.Get("Field_ClientId"), ConnectionFieldKind.Text, false, Help: "Solo para Service Principal."),
        new("clientSecret", AzureSqlText.Get("Field_ClientSecret"), ConnectionFieldKind.Password, false, Help: "Solo para Service Principal."),
    ];

    /// <inheritdoc />
    public ITypeMapper TypeMapper => Mapper;
    /// <inheritdoc />
    public IDialect Dialect => SqlDialect;

    /// <inheritdoc />
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct) =>
        Task.FromResult(new DriverCheckResult(true, "Driver integrado (Microsoft.Data.SqlClient)."));

    /// <summary>
    /// Remembers the engine edition the server reports, so the DDL follows the real variant
    /// rather than the declared one.
    /// </summary>
    public async Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        // Outside the try, so a null argument throws rather than falling into the
        // ArgumentException filter below.
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            // The connection is created and opened inside the try, so creation errors from bad
            // settings are caught too, and await using disposes it on every exit, failures
            // included.
            await using var connection = AzureSqlConnection.Create(s);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            AzureSqlConnection.Configure(command);
            // Returns one row of four columns; the table count leaves out objects flagged
            // is_ms_shipped, so system tables do not inflate it.
            command.CommandText = """
                SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
                       CAST(SERVERPROPERTY('EngineEdition') AS int),
                       DB_NAME(),
                       (SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0);
                """;
            await using var reader = await command.ExecuteReaderAsync(ct);
            await reader.ReadAsync(ct);
            // SERVERPROPERTY and DB_NAME can return NULL, so the first three columns fall back to
            // "?", 0 and "?"; COUNT(*) always yields an int, so the fourth is read directly.
            var version = reader.IsDBNull(0) ? "?" : reader.GetString(0);
            var edition = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
            var database = reader.IsDBNull(2) ? "?" : reader.GetString(2);
            var tables = reader.GetInt32(3);
            // Recorded before the message is built and only on this success path, even when the
            // edition fell back to 0; a failed test records nothing.
            AzureSqlConnection.RememberEdition(s, edition);
            // Only the two Azure edition constants get Azure names; any other value, such as 0
            // from a NULL, shows as "SQL Server (edición 0)".
            var variant = edition switch
            {
                AzureSqlConnection.EngineEditionDatabase => "Azure SQL Database",
                AzureSqlConnection.EngineEditionManagedInstance => "Azure SQL Managed Instance",
                _ => $"SQL Server (edición {edition})",
            };
            // The variant label comes from the edition the server reported, not from the declared
            // variant field.
            return new ConnectionTestResult(true,
                $"Conexión exitosa · {variant} {version} · base {database} · {tables} tablas",
                ServerVersion: version, TableCount: tables);
        }
        catch (SqlException ex)
        {
            // The hint always adds text, since Hint ends in a generic fallback.
            return new ConnectionTestResult(false,
                $"Azure SQL respondió con error {ex.Number}: {ex.Message} {Hint(ex)}");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // This filter runs before the authentication one, so an exception matching both
            // reports as a settings error.
            return new ConnectionTestResult(false, "Configuración de conexión inválida: " + ex.Message);
        }
        catch (Exception ex) when (AzureSqlErrors.IsAuthentication(ex))
        {
            // Entra sign-in failures can arrive as the identity library's own exceptions.
            return new ConnectionTestResult(false, $"Microsoft Entra ID rechazó el inicio de sesión: {ex.Message}");
        }
    }

    /// <summary>What to do about the errors users hit against Azure SQL.</summary>
    internal static string Hint(SqlException ex)
    {
        var numbers = AzureSqlErrors.Numbers(ex);
        // The checks run in order and the first match wins, so an error that is both a firewall
        // block and an authentication failure gets the firewall advice.
        if (numbers.Contains(AzureSqlErrors.Firewall))
        {
            // When FirewallIp finds no address in the message, the advice names "this computer"
            // instead of an IP.
            return AzureSqlErrors.FirewallIp(ex.Message) is { } ip
                ? $"El firewall del servidor no deja entrar a la IP {ip}: agregue una regla para ella en el portal de Azure (Redes del servidor)."
                : "El firewall del servidor no deja entrar a este equipo: agregue una regla para su IP en el portal de Azure (Redes del servidor).";
        }
        if (numbers.Contains(AzureSqlErrors.NotAvailable))
            return "La base no está disponible en este momento (por ejemplo, una base serverless que se está reanudando). Espere un minuto y pruebe de nuevo.";
        if (AzureSqlErrors.IsAuthentication(ex))
            return "Inicio de sesión rechazado: revise el método de autenticación, el usuario y la contraseña, y que la cuenta tenga acceso a esa base.";
        // Reached for any SqlException that none of the three checks matches.
        return "Verifique servidor, puerto, base de datos y credenciales, y que la red permita salir hacia ese puerto.";
    }

    /// <summary>
    /// Against Azure SQL Database, lists what the DDL has to leave out (cross-database defaults,
    /// FILESTREAM); a managed instance keeps them.
    /// </summary>
    public Task<IReadOnlyList<string>> CheckTargetAsync(ConnectionSettings target, IReadOnlyList<TableModel> tables, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<string>>(
            AzureSqlConnection.IsSqlDatabase(target) ? [.. tables.SelectMany(AzureDdl.Review)] : []);

    /// <inheritdoc />
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new SqlServerSchemaReader(s, Mapper);
    /// <inheritdoc />
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new SqlServerSchemaWriter(s, SqlDialect);
    /// <inheritdoc />
    public IRowReader CreateRowReader(ConnectionSettings s) => new SqlServerRowReader(s, SqlDialect);
    /// <inheritdoc />
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new AzureSqlBulkWriter(s, SqlDialect);
}
