using System.Data.Common;
using System.Globalization;
using AdoNetCore.AseClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sybase;

/// <summary>
/// Construye y abre conexiones a Sybase ASE (AdoNetCore.AseClient) a partir de
/// <see cref="ConnectionSettings"/>.
/// </summary>
internal static class SybaseConnectionFactory
{
    public static string BuildConnectionString(ConnectionSettings s)
    {
        // A raw ConnectionString wins, and the form fields are then neither read nor checked.
        if (s.Get(ConnectionSettings.ConnectionStringKey) is { } raw)
        {
            return raw;
        }

        // NumberStyles.None accepts digits only, so "+5000" or " 5000" throws FormatException.
        var builder = new DbConnectionStringBuilder
        {
            ["Data Source"] = s.Require("server", "Servidor"),
            ["Port"] = int.Parse(s.Get("port") ?? "5000", NumberStyles.None, CultureInfo.InvariantCulture),
            ["Database"] = s.Require("database", "Base de datos"),
            ["Uid"] = s.Require("user", "Usuario"),
            ["Pwd"] = s.Get("password") ?? string.Empty,
        };
        // Without a charset the client takes the server's.
        if (s.Get("charset") is { } charset)
        {
            builder["Charset"] = charset;
        }
        return builder.ConnectionString;
    }

    /// <summary>The caller owns and disposes the returned connection.</summary>
    public static async Task<AseConnection> OpenAsync(ConnectionSettings s, CancellationToken ct)
    {
        var connection = new AseConnection(BuildConnectionString(s));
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

    /// <summary>The owner read when no schema is given: the "owner" field, otherwise dbo.</summary>
    public static string DefaultOwner(ConnectionSettings s) => s.Get("owner")?.Trim() ?? "dbo";
}
