using System.Data.Odbc;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Informix;

/// <summary>Cadena de conexión del driver ODBC de Informix (Client SDK) y detección del driver.</summary>
internal static class InformixConnectionFactory
{
    /// <summary>El nombre con que el Client SDK registra el driver.</summary>
    public const string DefaultDriver = "IBM INFORMIX ODBC DRIVER";

    /// <summary>
    /// A name with both "Informix" and "ODBC" wins over any other Informix driver. Callers may pass
    /// a driver list instead of querying this machine.
    /// </summary>
    public static OdbcDriverInfo? Detect(IReadOnlyList<OdbcDriverInfo>? installed = null)
    {
        var drivers = installed ?? OdbcDriverCatalog.ListInstalled();
        return OdbcDriverCatalog.Find(static d => d.Name.Contains("Informix", StringComparison.OrdinalIgnoreCase)
                                                  && d.Name.Contains("ODBC", StringComparison.OrdinalIgnoreCase), drivers)
            ?? OdbcDriverCatalog.Find(static d => d.Name.Contains("Informix", StringComparison.OrdinalIgnoreCase), drivers);
    }

    /// <summary>Lo que se indica al usuario cuando falta el driver en este equipo.</summary>
    public static string InstallInstructions() => OperatingSystem.IsWindows()
        ? "Instale el Informix Client SDK (CSDK) de 64 bits, que incluye el driver «IBM INFORMIX ODBC DRIVER (64-bit)». Después reinicie ValsaRo."
        : "Instale unixODBC y el Informix Client SDK (CSDK) para Linux de 64 bits; registre su driver (lib/cli/iclit09b.so) en /etc/odbcinst.ini y defina INFORMIXDIR antes de iniciar ValsaRo.";

    /// <summary>The explicit setting wins, then the detected driver, then the SDK's name.</summary>
    public static string Driver(ConnectionSettings s) => s.Get("driver") ?? Detect()?.Name ?? DefaultDriver;

    /// <summary>
    /// A raw ConnectionString is used as given, every other field ignored. Either way DELIMIDENT is
    /// turned on unless the string sets it, because every statement quotes its identifiers.
    /// </summary>
    public static string BuildConnectionString(ConnectionSettings s)
    {
        OdbcConnectionStringBuilder builder;
        if (s.Get(ConnectionSettings.ConnectionStringKey) is { } raw)
        {
            builder = new OdbcConnectionStringBuilder(raw);
        }
        else
        {
            builder = new OdbcConnectionStringBuilder { Driver = Driver(s) };
            builder["Host"] = s.Require("host", "Servidor");
            builder["Service"] = s.Get("port") ?? "9088";
            builder["Server"] = s.Require("instance", "Instancia (INFORMIXSERVER)");
            builder["Protocol"] = s.Get("protocol") ?? "onsoctcp";
            builder["Database"] = s.Require("database", "Base de datos");
            if (s.Get("user") is { } user)
            {
                builder["UID"] = user;
                builder["PWD"] = s.Get("password") ?? string.Empty;
            }
            // Empty locales are left out, so the client's own values apply.
            if (s.Get("dbLocale") is { } dbLocale)
                builder["DB_LOCALE"] = dbLocale;
            if (s.Get("clientLocale") is { } clientLocale)
                builder["CLIENT_LOCALE"] = clientLocale;
        }

        if (!builder.ContainsKey("DELIMIDENT"))
            builder["DELIMIDENT"] = "y";
        return builder.ConnectionString;
    }
}
