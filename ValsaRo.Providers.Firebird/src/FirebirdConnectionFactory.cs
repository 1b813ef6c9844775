using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Firebird;

/// <summary>
/// Construye conexiones Firebird a partir de <see cref="ConnectionSettings"/>.
/// </summary>
internal static class FirebirdConnectionFactory
{
    // isc_io_error: el servidor no pudo abrir el archivo de la base (no existe).
    public const int IoError = 335544344;

    public static string BuildConnectionString(ConnectionSettings s)
    {
        // Escape hatch: connection string completa gana sobre los campos del formulario.
        // Defaults are port 3050, user SYSDBA and charset UTF8.
        var given = s.Get(ConnectionSettings.ConnectionStringKey);
        var builder = given is null
            ? new FbConnectionStringBuilder
            {
                DataSource = s.Require("server", "Servidor"),
                Port = int.Parse(s.Get("port") ?? "3050", CultureInfo.InvariantCulture),
                Database = s.Require("database", "Base de datos"),
                UserID = s.Get("user") ?? "SYSDBA",
                Password = s.Get("password") ?? string.Empty,
                Charset = s.Get("charset") ?? "UTF8",
            }
            : new FbConnectionStringBuilder(given);

        // Sin pool: una conexión ociosa que usó una tabla la deja «in use» y Firebird
        // rechaza su DROP TABLE (tablas existentes, reintento de una tabla).
        builder.Pooling = false;
        return builder.ConnectionString;
    }

    /// <summary>
    /// A raw connection string disables creation; otherwise it is on unless createDatabase says no.
    /// </summary>
    public static bool CreateDatabaseEnabled(ConnectionSettings s)
        => s.Get(ConnectionSettings.ConnectionStringKey) is null && s.GetFlag("createDatabase", true);

    /// <summary>
    /// The caller owns and disposes the returned connection. With <paramref name="requireWrite"/>
    /// and creation enabled, a database file that does not exist is created empty and reopened.
    /// </summary>
    public static async Task<FbConnection> OpenAsync(ConnectionSettings s, bool requireWrite, CancellationToken ct)
    {
        var connectionString = BuildConnectionString(s);
        var connection = new FbConnection(connectionString);
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            return connection;
        }
        catch (FbException ex) when (requireWrite && ex.ErrorCode == IoError && CreateDatabaseEnabled(s))
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // La base toma como juego de caracteres por defecto el de la conexión.
        await FbConnection.CreateDatabaseAsync(connectionString, cancellationToken: ct).ConfigureAwait(false);
        var created = new FbConnection(connectionString);
        try
        {
            await created.OpenAsync(ct).ConfigureAwait(false);
            return created;
        }
        catch
        {
            await created.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
