using System.Globalization;
using MySqlConnector;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

/// <summary>
/// Construye conexiones MySQL a partir de <see cref="ConnectionSettings"/>.
/// </summary>
internal static class MySqlConnectionFactory
{
    // Error de MySQL «Unknown database»: la base indicada no existe en el servidor.
    public const int UnknownDatabase = 1049;

    /// <summary>
    /// Parses the built string back, so it works for both form fields and a raw connection string.
    /// The result is empty when no database was given.
    /// </summary>
    public static string DatabaseName(ConnectionSettings s)
        => new MySqlConnectionStringBuilder(BuildConnectionString(s)).Database;

    /// <summary>
    /// A raw connection string disables creation. Any other value except "false" (in any case),
    /// including a missing key, enables it, which matches the form default "true".
    /// </summary>
    public static bool CreateDatabaseEnabled(ConnectionSettings s)
        => s.Get("ConnectionString") is null
           && !string.Equals(s.Get("createDatabase"), "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The caller owns and disposes the returned connection.
    /// </summary>
    public static async Task<MySqlConnection> OpenAsync(ConnectionSettings s, CancellationToken ct)
    {
        try
        {
            var connection = Create(s);
            await connection.OpenAsync(ct);
            return connection;
        }
        catch (MySqlException ex) when (ex.Number == UnknownDatabase
                                        && MySqlConnectionFactory.CreateDatabaseEnabled(s))
        {
            // Si la base no existe y se permite crearla, se crea vacía conectando sin base
            // y se reintenta la apertura.
            await using var sys = new MySqlConnection(BuildConnectionString(s, withDatabase: false));
            // Opens with no database, so the server accepts the login before the database exists.
            await sys.OpenAsync(ct);
            await using var command = sys.CreateCommand();
            var database = DatabaseName(s);
            command.CommandText =
                "CREATE DATABASE " + new MySqlDialect().QuoteIdentifier(database) +
                " CHARACTER SET utf8mb4;";
            await command.ExecuteNonQueryAsync(ct);
            // Retries once the database exists. If CREATE fails, its exception propagates and no
            // retry happens.
            return await OpenAsync(s, ct);
        }
    }

    public static string BuildConnectionString(ConnectionSettings s, bool withDatabase = true)
    {
        // Escape hatch: connection string completa gana sobre los campos del formulario.
        var given = s.Get("ConnectionString");

        // Defaults are port 3306 and SSL mode Preferred, and the mode is matched
        // case-insensitively. An empty database connects without selecting one.
        var builder = given is null
            ? new MySqlConnectionStringBuilder
            {
                Server = s.Require("server", "Servidor"),
                Port = uint.Parse(s.Get("port") ?? "3306", CultureInfo.InvariantCulture),
                UserID = s.Require("user", "Usuario"),
                Password = s.Get("password") ?? string.Empty,
                Database = s.Get("database") ?? string.Empty,
                SslMode = Enum.Parse<MySqlSslMode>(s.Get("sslMode") ?? "Preferred", ignoreCase: true),
            }
            : new MySqlConnectionStringBuilder(given);

        // LOAD DATA LOCAL INFILE requiere AllowLoadLocalInfile del lado del cliente.
        builder.AllowLoadLocalInfile = true;
        // Permite leer columnas datetime con el placeholder '0000-00-00'.
        builder.ConvertZeroDateTime = true;
        // Sin conversión automática a Guid: las columnas se leen con su tipo propio.
        builder.GuidFormat = MySqlGuidFormat.None;
        builder.ApplicationName = "ValsaRo";

        // Applied after both branches, so it also clears a database named in a raw connection
        // string.
        if (!withDatabase)
        {
            builder.Database = string.Empty;  // CREATE/DROP DATABASE y listados previos
        }

        return builder.ConnectionString;
    }

    public static MySqlConnection Create(ConnectionSettings s)
        => new(BuildConnectionString(s));
}
