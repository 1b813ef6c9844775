using System.Data.Odbc;
using System.Runtime.InteropServices;
using System.Text;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Access;

/// <summary>Cadena de conexión ODBC de Access, detección del driver ACE y creación de un archivo vacío.</summary>
internal static class AccessConnectionFactory
{
    /// <summary>El nombre con que se registra el driver ODBC de 64 bits del motor ACE.</summary>
    public const string DefaultDriver = "Microsoft Access Driver (*.mdb, *.accdb)";

    /// <summary>
    /// The ACE driver that also opens .accdb wins over the old Jet one, which only opens .mdb.
    /// Callers may pass a driver list instead of querying this machine.
    /// </summary>
    public static OdbcDriverInfo? DetectDriver(IReadOnlyList<OdbcDriverInfo>? installed = null)
    {
        var drivers = installed ?? OdbcDriverCatalog.ListInstalled();
        return OdbcDriverCatalog.Find(d => d.Name.Contains("Microsoft Access Driver", StringComparison.OrdinalIgnoreCase)
                                           && d.Name.Contains("accdb", StringComparison.OrdinalIgnoreCase), drivers)
            ?? OdbcDriverCatalog.Find(d => d.Name.Contains("Microsoft Access Driver", StringComparison.OrdinalIgnoreCase), drivers);
    }

    /// <summary>Lo que se indica al usuario cuando falta el driver en este equipo.</summary>
    public static string InstallInstructions() => OperatingSystem.IsWindows()
        ? "Instale «Microsoft Access Database Engine 2016 Redistributable» de 64 bits (AccessDatabaseEngine_X64.exe), que incluye el driver ODBC de Access. Después reinicie ValsaRo."
        : "El driver de Microsoft Access (motor ACE) solo existe para Windows: use ValsaRo en Windows con «Microsoft Access Database Engine 2016 Redistributable» de 64 bits.";

    /// <summary>The explicit setting wins, then the detected driver, then the installer's name.</summary>
    public static string Driver(ConnectionSettings s) => s.Get("driver") ?? DetectDriver()?.Name ?? DefaultDriver;

    public static string BuildConnectionString(ConnectionSettings s)
    {
        // A raw ConnectionString is used as is and every other field is ignored.
        if (s.Get(ConnectionSettings.ConnectionStringKey) is { } raw)
            return raw;

        var builder = new OdbcConnectionStringBuilder { Driver = Driver(s) };
        builder["DBQ"] = s.Require("path", "Archivo de Access");
        if (s.Get("password") is { } password)
            builder["PWD"] = password;
        return builder.ConnectionString;
    }

    /// <summary>
    /// Crea el archivo vacío si no existe (.mdb con el formato de Access 2000-2003, cualquier otro con
    /// el de .accdb) mediante el instalador ODBC del driver. Con una cadena de conexión propia no hace nada.
    /// </summary>
    public static void CreateDatabase(ConnectionSettings s)
    {
        if (s.Get(ConnectionSettings.ConnectionStringKey) is not null)
            return;
        var path = Path.GetFullPath(s.Require("path", "Archivo de Access"));
        if (File.Exists(path))
            return;
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException($"No se puede crear {path}: {InstallInstructions()}");

        // CREATE_DBV4 makes an Access 2000 .mdb and CREATE_DBV12 an .accdb; the attribute list ends
        // with a double NUL (one here, one from the marshaller).
        var keyword = string.Equals(Path.GetExtension(path), ".mdb", StringComparison.OrdinalIgnoreCase) ? "CREATE_DBV4" : "CREATE_DBV12";
        if (!SQLConfigDataSourceW(IntPtr.Zero, OdbcAddDsn, Driver(s), $"{keyword}=\"{path}\" General\0"))
        {
            var message = new StringBuilder(512);
            _ = SQLInstallerErrorW(1, out _, message, (ushort)message.Capacity, out _);
            throw new InvalidOperationException($"El driver de Access no pudo crear {path}: {message}");
        }
    }

    private const ushort OdbcAddDsn = 1;

    [DllImport("odbccp32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SQLConfigDataSourceW(IntPtr hwndParent, ushort request, string driver, string attributes);

    [DllImport("odbccp32.dll", CharSet = CharSet.Unicode)]
    private static extern short SQLInstallerErrorW(ushort error, out uint errorCode, StringBuilder message, ushort messageMax, out ushort messageLength);
}
