using Npgsql;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

internal static class PostgreSqlConnectionFactory
{
    /// <summary>
    /// SQLSTATE invalid_catalog_name: the server reports it when the database named in the
    /// connection does not exist.
    /// </summary>
    public const string InvalidCatalog = "3D000";

    public static string BuildConnectionString(ConnectionSettings s)
    {
        var cs = s.Get("ConnectionString");
        NpgsqlConnectionStringBuilder b;
        // A full connection string takes precedence. The separate keys are then ignored, and
        // server, database and user are required only when it is absent.
        if (cs is null)
        {
            // Port defaults to 5432 and is parsed with the invariant culture. sslMode matches
            // SslMode names in any case, and an unknown name throws.
            b = new NpgsqlConnectionStringBuilder
            {
                Host = s.Require("server", "Servidor"),
                Port = int.Parse(s.Get("port") ?? "5432",
                    System.Globalization.CultureInfo.InvariantCulture),
                Database = s.Require("database", "Base de datos"),
                Username = s.Require("user", "Usuario"),
                Password = s.Get("password") ?? string.Empty,
                SslMode = Enum.Parse<SslMode>(s.Get("sslMode") ?? "Prefer",
                    ignoreCase: true),
            };
        }
        else
        {
            b = new NpgsqlConnectionStringBuilder(cs);
        }
        // These are set after both branches, so they override any value in a supplied connection
        // string.
        b.ApplicationName = "ValsaRo";
        // 0 = sin timeout en comandos: un backfill grande de una tabla de
        // millones de filas no debe cortarse por el límite por defecto.
        b.CommandTimeout = 0;
        return b.ConnectionString;
    }

    public static NpgsqlConnection Create(ConnectionSettings s)
        => new(BuildConnectionString(s));

    public static string DatabaseName(ConnectionSettings s)
        => new NpgsqlConnectionStringBuilder(BuildConnectionString(s)).Database ?? string.Empty;

    /// <summary>
    /// Creation is never enabled with a raw connection string. Only the text "false", in any case,
    /// disables it; a missing or other value enables it.
    /// </summary>
    public static bool CreateDatabaseEnabled(ConnectionSettings s)
        => s.Get("ConnectionString") is null
           && !string.Equals(s.Get("createDatabase"), "false",
               StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// CREATE DATABASE must run from a connection to an existing database, so this targets postgres
    /// with the same credentials. The caller owns the returned connection.
    /// </summary>
    public static async Task<NpgsqlConnection> OpenMaintenanceAsync(ConnectionSettings s,
        CancellationToken ct)
    {
        var builder = new NpgsqlConnectionStringBuilder(BuildConnectionString(s))
        {
            Database = "postgres",
        };
        var connection = new NpgsqlConnection(builder.ConnectionString);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Conectar para lectura: si la base de datos es nueva y la creación está
    /// habilitada, se informa de que no hay nada todavía (null) y la orden se
    /// encarga de crearla al arrancar.
    /// </summary>
    public static async Task<NpgsqlConnection?> OpenForReadAsync(ConnectionSettings s,
        CancellationToken ct)
    {
        var connection = Create(s);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch (PostgresException ex) when (ex.SqlState == InvalidCatalog
                                           && CreateDatabaseEnabled(s))
        {
            await connection.DisposeAsync();
            return null;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    public static async Task<NpgsqlConnection> OpenForWriteAsync(ConnectionSettings s,
        CancellationToken ct)
    {
        var connection = Create(s);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch (PostgresException ex) when (ex.SqlState == InvalidCatalog
                                           && CreateDatabaseEnabled(s))
        {
            // There is no return here: control falls through to create the database and reconnect.
            await connection.DisposeAsync();
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }

        await CreateDatabaseAsync(s, ct);
        var created = Create(s);
        await created.OpenAsync(ct);
        return created;
    }

    /// <summary>
    /// The name is quoted with inner quotes doubled, which keeps its case: My"Db becomes "My""Db".
    /// template0 lets UTF8 be set whatever template1's encoding is.
    /// </summary>
    public static string CreateDatabaseSql(string database)
        => $"CREATE DATABASE \"{database.Replace("\"", "\"\"", StringComparison.Ordinal)}\" "
           + "ENCODING 'UTF8' TEMPLATE template0;";

    /// <summary>
    /// CREATE DATABASE no se puede ejecutar con parámetros y no es transaccional,
    /// así que se necesita un comando propio fuera de cualquier transacción. Si ya
    /// existe, tratarlo como éxito: dos órdenes pueden arrancar casi a la vez.
    /// </summary>
    private static async Task CreateDatabaseAsync(ConnectionSettings s, CancellationToken ct)
    {
        await using var maintenance = await OpenMaintenanceAsync(s, ct);
        await using var command = maintenance.CreateCommand();
        command.CommandText = CreateDatabaseSql(DatabaseName(s));
        try
        {
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (PostgresException ex) when (ex.SqlState == "42P04") // duplicate_database
        {
        }
    }
}
