using System.Data.Odbc;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Db2Common;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Connection setup for the IBM i ODBC (I-Access) path: system naming off
/// (NAM=0), the full 63-digit decimal precision and scale, TRANSLATE=0 and
/// block fetch on.
/// </summary>
internal static class Db2iConnectionFactory
{
    /// <summary>
    /// Driver name actually installed on the host, falling back to the default
    /// IBM i Access name so the connection string is always something the
    /// driver manager can resolve.
    /// </summary>
    public static string ResolveDriver(ConnectionSettings s) =>
        s.Get("driver") ?? Db2iDrivers.Detect()?.Name ?? Db2iDrivers.DefaultName;

    public static string BuildConnectionString(ConnectionSettings s)
    {
        // A full ConnectionString setting is used verbatim. Server and user are then not required,
        // and none of the fixed keywords below are added.
        if (s.Get("ConnectionString") is { } raw)
        {
            return raw;
        }

        var builder = new OdbcConnectionStringBuilder
        {
            Driver = ResolveDriver(s),
        };

        builder["SYSTEM"] = s.Require("server", "Servidor");
        builder["UID"] = s.Require("user", "Usuario");
        // With no password, PWD is still sent, empty.
        builder["PWD"] = s.Get("password") ?? string.Empty;

        // A library maps to a schema. Setting DBQ makes unqualified object
        // references resolve there.
        if (s.Get("library") is { } library)
        {
            builder["DBQ"] = Db2Names.NormalizeSchema(library);
        }

        // These keywords are never read from settings, so every string built here carries the same
        // values.
        builder["NAM"] = "0";
        builder["MAXDECPREC"] = "63";
        builder["MAXDECSCALE"] = "63";
        builder["TRANSLATE"] = "0";
        builder["BLOCKFETCH"] = "1";

        return builder.ConnectionString;
    }
}
