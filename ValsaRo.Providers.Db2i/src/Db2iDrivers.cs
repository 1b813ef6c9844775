using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Finding the IBM i Access ODBC driver, and telling the user how to install it.
/// </summary>
internal static class Db2iDrivers
{
    /// <summary>
    /// IBM i Access ODBC Driver, the name the driver registers under.
    /// </summary>
    public const string DefaultName = "IBM i Access ODBC Driver";

    /// <summary>
    /// The driver already installed on this host, or <c>null</c>.
    /// </summary>
    public static OdbcDriverInfo? Detect(IReadOnlyList<OdbcDriverInfo>? installed = null)
    {
        // Passing a list skips querying the host, which keeps detection testable.
        var drivers = installed ?? OdbcDriverCatalog.ListInstalled();
        // The exact registered name wins, compared case-insensitively. Otherwise any driver that
        // IsIbmiDriver accepts is used, so older iSeries Access names are found too.
        return OdbcDriverCatalog.Find(d => string.Equals(d.Name, DefaultName, StringComparison.OrdinalIgnoreCase), drivers)
            ?? OdbcDriverCatalog.Find(IsIbmiDriver, drivers);
    }

    public static bool IsIbmiDriver(OdbcDriverInfo driver)
    {
        // This is a case-insensitive substring match, so names with extra words around either
        // phrase still qualify.
        return driver.Name.Contains("IBM i Access ODBC", StringComparison.OrdinalIgnoreCase)
            || driver.Name.Contains("iSeries Access ODBC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Where to get the driver, in a form that suits the host it will run on.
    /// </summary>
    public static string InstallInstructions()
    {
        // On Windows the client package alone is enough. Everywhere else the text also installs
        // unixODBC, which CheckDriverAsync reports with this same message.
        if (OperatingSystem.IsWindows())
        {
            return "Instale «IBM i Access Client Solutions – Windows Application Package» de 64 bits, que incluye el driver «IBM i Access ODBC Driver». Se descarga gratis desde el sitio de IBM i Access Client Solutions (requiere un IBMid). Después reinicie ValsaRo.";
        }
        return "Instale unixODBC y el paquete ibm-iaccess. Debian/Ubuntu: curl https://public.dhe.ibm.com/software/ibmi/products/odbc/debs/dists/1.1.0/ibmi-acs-1.1.0.list | sudo tee /etc/apt/sources.list.d/ibmi-acs-1.1.0.list && sudo apt update && sudo apt install unixodbc ibm-iaccess. RHEL/Fedora: curl https://public.dhe.ibm.com/software/ibmi/products/odbc/rpms/ibmi-acs.repo | sudo tee /etc/yum.repos.d/ibmi-acs.repo && sudo dnf install --refresh ibm-iaccess.";
    }
}
