using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ValsaRo.Providers.Odbc;

/// <summary>One ODBC driver entry from an installed-driver catalog — the registry on Windows, the
/// <c>odbcinst.ini</c> files on Unix.</summary>
/// <param name="Name">The name a DSN-less connection string references it by (<c>Driver={Name}</c>).</param>
/// <param name="Library">The shared library the driver manager loads — the point where a listed 32-bit/64-bit
/// driver can fail to load under the manager, so it is surfaced rather than hidden.</param>
public sealed record OdbcDriverInfo(string Name, string? Library);

/// <summary>Enumerates the ODBC drivers installed on the machine: the driver-manager registry on Windows
/// (<c>HKLM\SOFTWARE\ODBC\ODBCINST.INI</c>) and the <c>odbcinst.ini</c> files on Unix. The catalog walk never
/// throws on a missing key/file — an environment without one simply yields an empty list; use
/// <see cref="IsDriverManagerAvailable"/> to tell "no driver manager here" apart from "a driver manager, but this
/// driver isn't installed".</summary>
public static class OdbcDriverCatalog
{
    private const string DriversKey = @"SOFTWARE\ODBC\ODBCINST.INI";

    /// <summary>Every installed driver, in catalog order. Empty when no ODBC driver manager is present (or none of its
    /// catalogs are readable) — never throws.</summary>
    public static IReadOnlyList<OdbcDriverInfo> ListInstalled()
    {
        try
        {
            // Only I/O, access and security failures are turned into an empty list; any other
            // exception still reaches the caller.
            return OperatingSystem.IsWindows() ? ListWindows() : ListUnix(CandidateIniFiles());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }

    /// <summary>The first installed driver <paramref name="match"/> accepts, or <c>null</c> when none does (or when
    /// <paramref name="installed"/> is empty). Pass <paramref name="installed"/> to reuse one
    /// <see cref="ListInstalled"/> snapshot across several lookups.</summary>
    public static OdbcDriverInfo? Find(Func<OdbcDriverInfo, bool> match,
        IReadOnlyList<OdbcDriverInfo>? installed = null)
    {
        ArgumentNullException.ThrowIfNull(match);
        return (installed ?? ListInstalled()).FirstOrDefault(match);
    }

    /// <summary>Whether the runtime can load an ODBC driver manager at all — <c>odbc32.dll</c> on Windows, a
    /// <c>libodbc</c>-family shared library on Unix. Lets a caller distinguish "no driver manager on this machine"
    /// from "a driver manager is present, but this particular driver isn't installed".</summary>
    public static bool IsDriverManagerAvailable()
    {
        if (OperatingSystem.IsWindows())
        {
            return true;
        }

        // Tried in order and the first library that loads wins; the last name is the macOS
        // spelling.
        foreach (var name in new[] { "libodbc.so.2", "libodbc.so", "libodbc.2.dylib" })
        {
            if (NativeLibrary.TryLoad(name, out var handle))
            {
                // The handle is released at once, since only whether the library loads is needed
                // here.
                NativeLibrary.Free(handle);
                return true;
            }
        }

        return false;
    }

    /// <summary>Unix enumeration over the given candidate <c>odbcinst.ini</c> files (earliest wins on a duplicate
    /// driver name, with a case-insensitive match — driver names are, in practice, compared that way).
    /// Internal so a test can drive it directly with fixture files.</summary>
    internal static IReadOnlyList<OdbcDriverInfo> ListUnix(IEnumerable<string> files)
    {
        var result = new List<OdbcDriverInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ordinal Distinct keeps the first occurrence, so a path that is both the environment
        // candidate and a system location is read once, at its higher priority.
        var distinctFiles = files.Distinct(StringComparer.Ordinal);
        foreach (var file in distinctFiles)
        {
            if (!File.Exists(file))
            {
                continue;
            }

            string text;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var section in OdbcIni.Parse(text))
            {
                if (string.Equals(section.Name, "ODBC", StringComparison.OrdinalIgnoreCase) || !seen.Add(section.Name))
                {
                    continue; // the `[ODBC]` driver-manager section, or a driver an earlier (higher-priority) file already named
                }
                // Driver64 wins over Driver. Because Get treats an empty value as absent, an empty
                // Driver64 falls back to Driver, and Library is null when neither has a value.
                result.Add(new OdbcDriverInfo(section.Name, section.Get("Driver64") ?? section.Get("Driver")));
            }
        }

        return result;
    }

    /// <summary>The <c>odbcinst.ini</c> candidates in precedence order (unixODBC's): <c>$ODBCINSTINI</c> relative to
    /// <c>$ODBCSYSINI</c> when the latter is set, else an absolute <c>$ODBCINSTINI</c>, then the conventional system
    /// locations.</summary>
    internal static IEnumerable<string> CandidateIniFiles()
    {
        var instIni = Environment.GetEnvironmentVariable("ODBCINSTINI");
        var sysIni = Environment.GetEnvironmentVariable("ODBCSYSINI");
        if (!string.IsNullOrWhiteSpace(sysIni))
        {
            // Path.Combine returns ODBCINSTINI unchanged when it is rooted. With
            // ODBCSYSINI=/opt/odbc and no ODBCINSTINI this yields /opt/odbc/odbcinst.ini.
            yield return Path.Combine(sysIni, string.IsNullOrWhiteSpace(instIni) ? "odbcinst.ini" : instIni);
        }
        else if (!string.IsNullOrWhiteSpace(instIni) && Path.IsPathRooted(instIni))
        {
            // A relative ODBCINSTINI without ODBCSYSINI has nothing to anchor to, so it is not
            // yielded.
            yield return instIni;
        }

        // The system locations are always yielded after any environment-derived path, so they lose
        // on duplicate driver names.
        yield return "/etc/odbcinst.ini";
        yield return "/etc/unixODBC/odbcinst.ini";
        yield return "/usr/local/etc/odbcinst.ini";
    }

    [SupportedOSPlatform("windows")]
    private static IReadOnlyList<OdbcDriverInfo> ListWindows()
    {
        using var drivers = Registry.LocalMachine.OpenSubKey($@"{DriversKey}\ODBC Drivers");
        if (drivers is null)
        {
            return [];
        }

        var result = new List<OdbcDriverInfo>();
        foreach (var name in drivers.GetValueNames())
        {
            // Value name = driver display name; data = "Installed" when currently registered.
            if (!string.Equals(drivers.GetValue(name) as string, "Installed", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A driver listed as Installed but lacking its own subkey or Driver value is still
            // returned, with a null Library.
            using var entry = Registry.LocalMachine.OpenSubKey($@"{DriversKey}\{name}");
            result.Add(new OdbcDriverInfo(name, entry?.GetValue("Driver") as string));
        }

        return result;
    }
}
