/*
 * Turns the wizard's ConnectionSettings into an IBM.Data.Db2 connection string and opens
 * DB2Connection objects from it. BuildConnectionString either passes a custom string through or
 * assembles escaped key pairs. OpenAsync hands back only a connection that opened. AddParameter
 * fills the positional '?' markers in commands.
 */
using System.Data.Common;
using System.Globalization;
using System.Text;
using IBM.Data.Db2;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Db2Common;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>
/// Builds DB2 connection strings from the wizard settings and opens
/// connections through the IBM.Data.Db2 driver.
/// </summary>
internal static class Db2LuwConnectionFactory
{
    /// <summary>
    /// A "ConnectionString" setting wins outright, and every other field, SSL included, is ignored.
    /// </summary>
    public static string BuildConnectionString(ConnectionSettings s)
    {
        if (s.Get("ConnectionString") is { } custom)
        {
            return custom;
        }

        var server = s.Require("server", "Servidor");
        // NumberStyles.None accepts digits only, so "+50000" or " 50000" throws FormatException;
        // with no port the server pair becomes "Server=host:50000".
        var port = int.Parse(s.Get("port") ?? "50000", NumberStyles.None, CultureInfo.InvariantCulture);
        var parts = new List<string>
        {
            Pair("Server", $"{server}:{port}"),
            Pair("Database", s.Require("database", "Base de datos")),
            Pair("UID", s.Require("user", "Usuario")),
            Pair("PWD", s.Get("password") ?? string.Empty),
        };

        if (s.GetFlag("ssl", false))
        {
            parts.Add("Security=SSL");
        }

        return string.Join(';', parts) + ';';
    }

    /// <summary>
    /// AppendKeyValuePair quotes a value when needed, so a password holding ';' or '=' stays one
    /// value instead of adding keys.
    /// </summary>
    private static string Pair(string key, string value)
    {
        var sb = new StringBuilder();
        DbConnectionStringBuilder.AppendKeyValuePair(sb, key, value);
        return sb.ToString();
    }

    public static string DefaultSchema(ConnectionSettings s)
    {
        return Db2Names.NormalizeSchema(
            s.Get("schema") ?? s.Get("user") ?? "DB2INST1");
    }

    /// <summary>
    /// If opening fails, the connection is disposed before the exception is rethrown, so callers
    /// own only opened connections.
    /// </summary>
    public static async Task<DB2Connection> OpenAsync(ConnectionSettings s, CancellationToken ct)
    {
        var connection = new DB2Connection(BuildConnectionString(s));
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
    /// Parameters carry no name and bind to the '?' markers in the order of these calls.
    /// </summary>
    public static void AddParameter(DbCommand command, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.Value = value;
        command.Parameters.Add(parameter);
    }
}
