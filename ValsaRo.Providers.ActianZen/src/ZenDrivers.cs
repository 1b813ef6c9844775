using System.Collections.Generic;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.ActianZen;

/// <summary>Knows which ODBC driver names can reach an Actian Zen (Pervasive) engine, and how to install it.</summary>
internal static class ZenDrivers
{
    /// <summary>The name the Pervasive ODBC installer registers.</summary>
    public const string DefaultName = "Pervasive ODBC Interface";

    /// <summary>The best Zen driver present on this machine, or null when there is none.</summary>
    public static ValsaRo.Providers.Odbc.OdbcDriverInfo? Detect(IReadOnlyList<ValsaRo.Providers.Odbc.OdbcDriverInfo>? installed = null)
    {
        // Callers may pass a driver list instead of querying this machine.
        IReadOnlyList<ValsaRo.Providers.Odbc.OdbcDriverInfo> drivers = installed ?? OdbcDriverCatalog.ListInstalled();
        // The probe order sets precedence: a name containing both "Zen" and "ODBC", then the exact
        // default name, then "Pervasive" with "Client", then any "Pervasive". When both a Zen ODBC
        // driver and the default-named driver are installed, the Zen one is chosen.
        return OdbcDriverCatalog.Find(static d => d.Name.Contains("Zen", StringComparison.OrdinalIgnoreCase)
                                              && d.Name.Contains("ODBC", StringComparison.OrdinalIgnoreCase), drivers)
            ?? OdbcDriverCatalog.Find(d => string.Equals(d.Name, DefaultName, StringComparison.OrdinalIgnoreCase), drivers)
            ?? OdbcDriverCatalog.Find(static d => d.Name.Contains("Pervasive", StringComparison.OrdinalIgnoreCase)
                                              && d.Name.Contains("Client", StringComparison.OrdinalIgnoreCase), drivers)
            ?? OdbcDriverCatalog.Find(static d => d.Name.Contains("Pervasive", StringComparison.OrdinalIgnoreCase), drivers);
    }

    /// <summary>What missing-driver guidance shows the user on this machine.</summary>
    public static string InstallInstructions()
    {
        // Off Windows, drivers are registered through unixODBC, so it has to be installed as well.
        if (!OperatingSystem.IsWindows())
            return "Instale unixODBC y el cliente de Actian Zen para Linux de 64 bits; el instalador registra el driver en /etc/odbcinst.ini.";

        return "Instale el cliente de Actian Zen de 64 bits (Zen Client o Zen Workgroup/Enterprise), que incluye el driver ODBC."
             + " Después reinicie ValsaRo.";
    }
}
