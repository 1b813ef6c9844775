/*
 * Turns ConnectionSettings into a Pervasive ODBC connection string, used when ActianZenProvider
 * tests a connection.
 */
using System.Data.Odbc;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.ActianZen;

/// <summary>Builds Pervasive ODBC connection strings.</summary>
internal static class ZenConnectionFactory
{
    public const string SchemaLabel = "zen";

    /// <summary>
    /// Precedence: explicit "driver" setting, then a detected driver, then DefaultName.
    /// </summary>
    public static string Driver(ConnectionSettings s) => s.Get("driver") ?? ZenDrivers.Detect()?.Name ?? ZenDrivers.DefaultName;

    public static string BuildConnectionString(ConnectionSettings s)
    {
        // A raw "ConnectionString" setting bypasses every other field.
        string? raw = s.Get("ConnectionString");
        if (raw is not null)
            return raw;

        OdbcConnectionStringBuilder builder = new()
        {
            Driver = Driver(s),
            ["ServerName"] = s.Get("server") ?? "localhost",
            ["DBQ"] = s.Require("database", "Base de datos"),
        };

        string? login = s.Get("user");
        // Credentials are sent only when a user is set; a missing password becomes empty.
        if (login is not null)
        {
            builder["UID"] = login;
            builder["PWD"] = s.Get("password") ?? string.Empty;
        }

        return builder.ConnectionString;
    }
}
