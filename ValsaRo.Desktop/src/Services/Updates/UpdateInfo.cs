using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ValsaRo.Desktop.Services.Updates;

/// <summary>Un instalador publicado: de dónde bajarlo, su sha256 y cuánto pesa.</summary>
public sealed record UpdatePackage(string Url, string Sha256, long Bytes);

/// <summary>
/// La versión publicada, tal como la deja <see cref="SiteFeed"/>: su ficha y un instalador por
/// plataforma (las claves de <see cref="UpdatePlatform.Current"/>).
/// </summary>
public sealed record UpdateInfo(
    string Version,
    string Published,
    string Sha256,
    string Page,
    IReadOnlyDictionary<string, UpdatePackage> Packages)
{
    /// <summary>Las novedades están en la ficha de la versión; null si no hay ficha.</summary>
    [JsonIgnore]
    public string? Notes => Page.Length > 0 ? Page : null;

    /// <summary>El instalador para esa plataforma, o null si no se sabe cuál es o no hay.</summary>
    public UpdatePackage? For(string? platform)
        => platform is not null && Packages.TryGetValue(platform, out var package) ? package : null;
}

/// <summary>Esta máquina, con las claves de plataforma del feed.</summary>
public static class UpdatePlatform
{
    /// <summary>"windows-x64", "linux-deb" o "linux-rpm"; null en cualquier otra.</summary>
    public static string? Current { get; } =
        OperatingSystem.IsWindows() && Environment.Is64BitOperatingSystem ? "windows-x64"
        : OperatingSystem.IsLinux() && File.Exists("/etc/debian_version") ? "linux-deb"
        : OperatingSystem.IsLinux() && File.Exists("/etc/redhat-release") ? "linux-rpm"
        : null;

    /// <summary>
    /// Se puede bajar y lanzar el instalador: la plataforma tiene uno y esta copia la puso un
    /// instalador (en Archivos de programa, /usr u /opt), no se copió o compiló a mano.
    /// </summary>
    public static bool CanDownload => Current is not null && InstalledByInstaller();

    private static bool InstalledByInstaller()
    {
        var folder = AppContext.BaseDirectory;
        return OperatingSystem.IsWindows()
            ? folder.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase)
            : folder.StartsWith("/usr/", StringComparison.Ordinal) || folder.StartsWith("/opt/", StringComparison.Ordinal);
    }
}
