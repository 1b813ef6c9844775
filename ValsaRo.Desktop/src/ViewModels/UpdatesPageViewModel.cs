/*
 * Gives the updates section its localized title and subtitle, and hands the page the shell's
 * update model.
 */
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>Qué hay de nuevo y actualizar ValsaRo.</summary>
public sealed class UpdatesPageViewModel(ShellViewModel shell) : SectionViewModel(shell)
{
    public override string Title => L.T("Actualizaciones");
    public override string Subtitle =>
        L.T("Revisa si hay una versión nueva de ValsaRo y actualízala desde aquí.");

    /// <summary>
    /// Returns the shell's own instance, so this page shares its check results and download state.
    /// </summary>
    public UpdateViewModel Update => Shell.Update;
}
