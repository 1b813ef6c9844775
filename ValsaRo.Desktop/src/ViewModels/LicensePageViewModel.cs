using CommunityToolkit.Mvvm.Input;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Página de licencia: status, trial, activación e importación.
/// Reutiliza <see cref="LicenseViewModel"/> (mismo de la ventana modal Registrar).
/// </summary>
public sealed partial class LicensePageViewModel : SectionViewModel
{
    /// <summary>
    /// The shell supplies both the license state and the clipboard used here.
    /// </summary>
    public LicensePageViewModel(ShellViewModel shell) : base(shell) { }

    public override string Title    => L.T("Licencia");
    public override string Subtitle => L.T("Prueba gratuita de 30 días y licencia perpetua. La licencia se ata a este equipo.");

    public LicenseViewModel License => Shell.License;

    /// <summary>
    /// The clipboard task is not awaited, so the command returns before the text is actually
    /// copied.
    /// </summary>
    [RelayCommand] private void CopyKey()         => Shell.Services.Clipboard.SetTextAsync(License.ActiveKey);
    [RelayCommand] private void CopyFingerprint() => Shell.Services.Clipboard.SetTextAsync(License.Fingerprint);
}
