namespace ValsaRo.Core;

/// <summary>Where the application keeps its data (settings and logs).</summary>
public static class AppPaths
{
    /// <summary>The per-user Valsaro folder.</summary>
    /// <remarks>Built on the roaming application-data folder, falling back to
    /// <c>.config</c> under the user profile (or the temp folder) when it is missing.</remarks>
    public static string DataDirectory
    {
        get
        {
            // DoNotVerify returns the path even when the folder doesn't exist yet; an empty result
            // means the platform defines no such folder at all.
            string roaming = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);

            if (string.IsNullOrEmpty(roaming))
            {
                string home = Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile,
                    Environment.SpecialFolderOption.DoNotVerify);

                // Fallback order is profile/.config, then temp/.config when no profile path is
                // known either.
                roaming = Path.Combine(
                    string.IsNullOrEmpty(home) ? Path.GetTempPath() : home,
                    ".config");
            }

            // On non-Windows systems the conventional configuration folder is lowercase.
            return Path.Combine(roaming, OperatingSystem.IsWindows()
                ? "ValsaRo" : "valsaro");
        }
    }

    /// <summary>Diagnostic log files.</summary>
    public static string LogsDirectory => Path.Combine(DataDirectory, "logs");
}
