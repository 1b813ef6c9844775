/*
 * Builds the settings page: read-only strings for version, license, folders and platform, plus one
 * option per skin. Every skin option holds the same shared list, so applying one skin clears the
 * current flag on the others. The folder commands create the folder, then open it through the
 * operating system shell, and report any failure through ErrorMessage.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Core;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Settings are small here: the skin picker plus a couple of shortcuts.
/// </summary>
public sealed partial class SettingsPageViewModel : SectionViewModel
{
    private readonly AppServices _services;

    /// <summary>
    /// Cleared after a successful open and set from the exception message when opening fails.
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;

    public SettingsPageViewModel(ShellViewModel shell, AppServices services)
        : base(shell)
    {
        this._services = services;
        SkinOptions = BuildSkins();
    }

    public override string Title => L.T("Configuración");
    public override string Subtitle => L.T("Apariencia, versión, licencia y carpetas donde ValsaRo guarda sus archivos.");

    public string Version => Shell.AppVersion;
    public string License => $"{Shell.LicenseTitle} · {Shell.LicenseDetail}";
    public string DataFolder => AppPaths.DataDirectory;
    public string LogsFolder => AppPaths.LogsDirectory;
    public string HistoryFile => _services.History.FilePath;
    /// <summary>
    /// Resolved under the application's install directory, not under the data directory like the
    /// other folders.
    /// </summary>
    public string ProvidersFolder => Path.Combine(AppContext.BaseDirectory, "providers");
    public string Platform => $"{RuntimeInformation.OSDescription} · .NET {Environment.Version}";

    public IReadOnlyList<SkinOptionViewModel> SkinOptions { get; }

    private static List<SkinOptionViewModel> BuildSkins()
    {
        // ToList builds one list that every option then shares as Siblings.
        var options = Skins.All.Select(s => new SkinOptionViewModel(s)).ToList();
        foreach (var option in options)
        {
            option.Siblings = options;
        }

        return options;
    }

    [RelayCommand]
    private void OpenDataFolder() => Open(DataFolder);

    [RelayCommand]
    private void OpenLogsFolder() => Open(LogsFolder);

    private void Open(string folder)
    {
        try
        {
            // Creating the folder first means a missing folder gets opened instead of failing; an
            // existing folder is left unchanged.
            Directory.CreateDirectory(folder);
            // UseShellExecute lets a bare folder path open in the default file browser; using
            // disposes the returned Process handle at once.
            using (Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }))
            {
                ErrorMessage = null;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = L.F("No se pudo abrir la carpeta: {0}", ex.Message);
        }
    }
}

/// <summary>One selectable colour scheme, plus the swatches shown in the preview.</summary>
public sealed partial class SkinOptionViewModel : LocalizedObject
{
    private readonly Skin _skin;

    [ObservableProperty]
    private bool _isCurrent;

    public SkinOptionViewModel(Skin skin)
    {
        this._skin = skin;
        // Empty until BuildSkins assigns the shared list, so Apply on a standalone option updates
        // only the skin itself.
        Siblings = Array.Empty<SkinOptionViewModel>();
        // Reflects the active skin only when this option is created.
        _isCurrent = Skins.Current == skin;
    }

    internal IReadOnlyList<SkinOptionViewModel> Siblings { get; set; }

    public string Name => L.T(_skin.Name);
    public string Description => L.T(_skin.Description);

    /// <summary>Swatch shown before a skin is applied.</summary>
    public Avalonia.Media.IBrush? SidebarBrush => _skin.Preview("Brush.Sidebar");
    public Avalonia.Media.IBrush? AccentBrush => _skin.Preview("Brush.Accent");
    public Avalonia.Media.IBrush? BackgroundBrush => _skin.Preview("Brush.Background");
    public Avalonia.Media.IBrush? CardBrush => _skin.Preview("Brush.Card");
    public Avalonia.Media.IBrush? BorderBrush => _skin.Preview("Brush.Border");
    public Avalonia.Media.IBrush? TextBrush => _skin.Preview("Brush.Text");

    [RelayCommand]
    private void Apply()
    {
        Skins.Apply(_skin, save: true);
        foreach (var sibling in Siblings)
        {
            // Reference comparison leaves exactly this option marked current among its siblings.
            sibling.IsCurrent = sibling == this;
        }
    }
}
