using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Desktop.Services;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Base de los puntos de la barra lateral: pantallas propias, sin sus pasos.
/// Llevan Número 0 para que la página no muestre la insignia de paso.
/// </summary>
public abstract partial class SectionViewModel : StepViewModel
{
    protected SectionViewModel(ShellViewModel shell) => Shell = shell;

    protected ShellViewModel Shell { get; }

    public override int Number => 0;

    [RelayCommand]
    private void BackToWizard() => Shell.ShowWizardCommand.Execute(null);

    [RelayCommand]
    private void NewMigration() => Shell.NewMigration();
}

/// <summary>Pantalla 'Proyectos': abrir el guardado, retomar uno y ver los recientes.</summary>
public sealed partial class ProjectsPageViewModel : SectionViewModel
{
    /// <summary>
    /// The list is filled once here; afterwards it is rebuilt only after a failed open or a
    /// removal.
    /// </summary>
    public ProjectsPageViewModel(ShellViewModel shell) : base(shell) => Refresh();

    public override string Title => L.T("Proyectos");

    public override string Subtitle => L.T("Un proyecto guarda la migración completa (conexiones sin contraseñas, tablas, reglas, filtros y opciones) para repetirla o retomarla.");

    public ObservableCollection<RecentProjectViewModel> Recent { get; } = new();

    public bool HasRecent => Recent.Count > 0;

    /// <summary>Resumen del proyecto que está abierto, o las instrucciones si no hay ninguno.</summary>
    public string CurrentProject
    {
        get
        {
            var path = Shell.ProjectPath;

            return path is null
                ? L.T("No hay un proyecto abierto. Guarda uno desde \"Esquema y mapeo\" con \"Guardar proyecto\".")
                : L.F("Proyecto abierto: {0}  ({1})", Path.GetFileNameWithoutExtension(path), path);
        }
    }

    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// The result replaces ErrorMessage, so a null result also clears an earlier error.
    /// </summary>
    [RelayCommand]
    private async Task OpenAsync() => ErrorMessage = await Shell.OpenProjectAsync();

    [RelayCommand]
    private void OpenSavedConnections() => Shell.ShowSavedConnectionsCommand.Execute(null);

    [RelayCommand]
    private void OpenHistory() => Shell.ShowHistoryCommand.Execute(null);

    /// <summary>
    /// HasRecent is computed from Recent, which raises no change for it, so it is notified by hand
    /// after the rebuild.
    /// </summary>
    private void Refresh()
    {
        Recent.Clear();

        foreach (var path in ShellViewModel.RecentProjects)
        {
            Recent.Add(new RecentProjectViewModel(path, OpenRecentAsync, Remove));
        }

        OnPropertyChanged(nameof(HasRecent));
    }

    private async Task OpenRecentAsync(string path)
    {
        ErrorMessage = await Shell.OpenProjectAsync(path);

        // Si ya no existía, el archivo desaparece de la lista en vez de quedarse marcado.
        if (ErrorMessage is not null) Refresh();
    }

    private void Remove(string path)
    {
        ShellViewModel.RemoveRecent(path);
        Refresh();
    }
}

/// <summary>Un proyecto reciente: se abre con un clic o se retira de la lista.</summary>
public sealed partial class RecentProjectViewModel : LocalizedObject
{
    private readonly string path;
    private readonly Func<string, Task> open;
    private readonly Action<string> remove;

    /// <summary>
    /// The row gets the page's open and remove actions, so the page, not the row, rebuilds the list
    /// afterwards.
    /// </summary>
    public RecentProjectViewModel(string path, Func<string, Task> open, Action<string> remove)
    {
        this.path = path;
        this.open = open;
        this.remove = remove;
    }

    public string Name => Path.GetFileNameWithoutExtension(path);

    public string FullPath => path;

    /// <summary>
    /// Checked on every read, so a deleted file shows the notice instead of failing. The fixed
    /// format and es-SV culture keep the date independent of the system culture.
    /// </summary>
    public string Modified =>
        File.Exists(path)
            ? File.GetLastWriteTime(path).ToString("dd/MM/yyyy HH:mm", CultureInfo.GetCultureInfo("es-SV"))
            : L.T("no se encuentra el archivo");

    [RelayCommand] private Task OpenAsync() => open(path);

    [RelayCommand] private void Remove() => remove(path);
}
