using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Projects;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.Services.Licensing;
using ValsaRo.Desktop.Views;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Linq;
using System.Text.Json.Serialization;
namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Shell principal: cabecera con la marca y las páginas del asistente de migración.
/// </summary>
public sealed partial class ShellViewModel : LocalizedObject
{
    private readonly AppServices _services;
    private StepViewModel _wizardPage;
    private MigrationProject? _pendingProject;
    private const int MaxRecentProjects = 10;

    [ObservableProperty]
    private bool _showTrial;

    [ObservableProperty]
    private StepViewModel _currentPage;

    [ObservableProperty]
    private string _projectName = L.T("Proyecto sin título");

    [ObservableProperty]
    private string? _projectPath;

    private static string UntitledProject => L.T("Proyecto sin título");

    public LicenseViewModel License { get; } = new(null);

    public UpdateViewModel Update { get; } = new(null);

    [RelayCommand]
    private void ContinueTrial() => ShowTrial = false;

    [RelayCommand]
    private void RegisterLicense()
    {
        ShowTrial = false;
        CurrentPage = new LicensePageViewModel(this);
    }

    [RelayCommand]
    private void BuyLicense()
        => ValsaRo.Desktop.Services.Branding.Open("https://www.vendor.example/Productos/migrador");

    /// <summary>Comprueba la licencia antes de una acción y, si no es válida, invita a registrarla.</summary>
    internal bool EnsureLicensed()
    {
        if (License.CanUse) return true;
        CurrentPage = new LicensePageViewModel(this);
        return false;
    }
    [RelayCommand]
    private void ShowLicense() => CurrentPage = new LicensePageViewModel(this);

    [RelayCommand]
    private void ShowUpdates() => CurrentPage = new UpdatesPageViewModel(this);

    [RelayCommand]
    private void CheckUpdates() => CheckUpdatesNow();

    /// <summary>Abre la página de actualizaciones y lanza la consulta.</summary>
    internal void CheckUpdatesNow()
    {
        CurrentPage = new UpdatesPageViewModel(this);
        // The page is set first so that the check runs with its page already on screen.
        Update.CheckCommand.Execute(null);
    }

    public bool IsLicenseActive => CurrentPage is LicensePageViewModel;
    public bool IsUpdatesActive => CurrentPage is UpdatesPageViewModel;

    // --- Asistente de migración (páginas 1..N) -----------------------------

    public ConnectionsStepViewModel Connections { get; }

    public MappingStepViewModel? Mapping { get; private set; }
    public ObservableCollection<StepItemViewModel> Steps { get; }

    /// <summary>Versión actual de la aplicación.</summary>
    public string AppVersion => "v" + AppLicense.InstalledVersion().ToString(3);

    // --- Idioma -------------------------------------------------------------

    public bool IsSpanish => !Loc.IsEnglish;
    public bool IsEnglish => Loc.IsEnglish;

    /// <summary>Cambia el idioma de la interfaz y avisa a las vistas para que se actualicen.</summary>
    [RelayCommand]
    private void SetLanguage(string language)
    {
        // A null language falls back to "es".
        Loc.SetLanguage(language ?? "es");
        OnPropertyChanged(nameof(IsSpanish));
        OnPropertyChanged(nameof(IsEnglish));
    }

    // --- Menú lateral -------------------------------------------------------

    /// <summary>
    /// Menú lateral: expandido con los nombres de las opciones, o compacto con solo los iconos.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarWidth))]
    [NotifyPropertyChangedFor(nameof(SidebarToggleTip))]
    private bool _isSidebarExpanded
        = AppPreferences.Get("menuLateral") != "reducido";

    /// <summary>Ancho del menú lateral, a partir de si está expandido.</summary>
    public double SidebarWidth => IsSidebarExpanded ? 232 : 68;

    /// <summary>Aviso del botón del menú: dice lo que pasará al pulsarlo.</summary>
    public string SidebarToggleTip => IsSidebarExpanded
        ? L.T("Esconder el menú")
        : L.T("Mostrar el menú");

    /// <summary>Alterna el menú entre expandido y compacto, y recuerda la elección.</summary>
    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarExpanded = !IsSidebarExpanded;
        // Any stored value other than "reducido", including none at all, starts the menu expanded.
        AppPreferences.Set("menuLateral", IsSidebarExpanded ? "completo" : "reducido");
    }

    /// <summary>Texto corto con el estado de la licencia, para la cabecera.</summary>
    public string LicenseTitle => License.SidebarTitle;

    /// <summary>Detalle de la licencia: fecha de caducidad o plan de prueba.</summary>
    public string LicenseDetail => License.SidebarDetail;

    /// <summary>Si el asistente (las páginas 1 a 4) está abierto.</summary>
    public bool IsWizardActive => CurrentPage.Number > 0;

    /// <summary>Si se están viendo los proyectos guardados.</summary>
    public bool IsProjectsActive => CurrentPage is ProjectsPageViewModel;

    /// <summary>Si se están viendo las conexiones guardadas.</summary>
    public bool IsConnectionsActive => CurrentPage is SavedConnectionsPageViewModel;

    /// <summary>Si se está viendo el historial de migraciones.</summary>
    public bool IsHistoryActive => CurrentPage is HistoryPageViewModel;

    /// <summary>Si se están viendo los ajustes.</summary>
    public bool IsSettingsActive => CurrentPage is SettingsPageViewModel;

    /// <summary>Servicios de la aplicación, para las páginas del menú.</summary>
    internal AppServices Services => _services;

    /// <summary>Vuelve al asistente desde cualquier otra página del menú.</summary>
    [RelayCommand]
    private void ShowWizard()
    {
        // Returns to the last numbered page kept by OnCurrentPageChanged.
        if (EnsureLicensed())
            CurrentPage = _wizardPage;
    }

    /// <summary>Muestra los proyectos guardados.</summary>
    [RelayCommand]
    private void ShowProjects() => CurrentPage = new ProjectsPageViewModel(this);

    /// <summary>Muestra las conexiones guardadas.</summary>
    [RelayCommand]
    private void ShowSavedConnections() => CurrentPage = new SavedConnectionsPageViewModel(this);

    /// <summary>Muestra el historial de migraciones.</summary>
    [RelayCommand]
    private void ShowHistory() => CurrentPage = new HistoryPageViewModel(this, _services);

    /// <summary>Muestra los ajustes de la aplicación.</summary>
    [RelayCommand]
    private void ShowSettings() => CurrentPage = new SettingsPageViewModel(this, _services);

    /// <summary>Muestra la ventana «Acerca de».</summary>
    [RelayCommand]
    private async Task ShowAboutAsync()
    {
        // The dialog is shown only under the classic desktop lifetime with a main window;
        // otherwise the command does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.MainWindow is { } owner)
        {
            var window = new AboutWindow();
            // Each callback closes the dialog before navigating.
            window.DataContext = new AboutViewModel(
                _services,
                () => window.Close(),
                () => { window.Close(); CheckUpdatesNow(); },
                () => { window.Close(); ShowLicense(); },
                License.StatusText);
            await window.ShowDialog(owner);
        }
    }

    /// <summary>Cierra la aplicación.</summary>
    [RelayCommand]
    private void Exit()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }

    public ShellViewModel(AppServices services)
    {
        // A null services argument throws at once.
        _services = services ?? throw new ArgumentNullException(nameof(services));
        Steps = new(new[]
        {
            new StepItemViewModel(1, "Conexiones"),
            new StepItemViewModel(2, "Esquema y mapeo"),
            new StepItemViewModel(3, "Migración"),
            new StepItemViewModel(4, "Validación"),
        });
        Connections = new(this, services);
        // El asistente se recuerda aparte del menú: se puede navegar a Ajustes o a la
        // licencia y volver a él, o guardar un proyecto, sin perder el mapeo en curso.
        _wizardPage = Connections;
        CurrentPage = Connections;
        // The header licence texts are refreshed only when State changes.
        License.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(LicenseViewModel.State))
            {
                OnPropertyChanged(nameof(LicenseTitle));
                OnPropertyChanged(nameof(LicenseDetail));
            }
        };
        // With an unusable licence the app opens on the licence page. The trial banner shows only
        // for a usable trial.
        if (!License.CanUse)
            CurrentPage = new LicensePageViewModel(this);
        else
            ShowTrial = License.IsTrial;

        // Comprueba el estado de la licencia al arrancar, sin bloquear la interfaz.
        License.RefreshAsync();

        // Comprueba si hay una versión nueva, en segundo plano y en silencio.
        Update.CheckQuietlyAsync();
    }

    /// <summary>Vuelve a la página de conexiones del asistente.</summary>
    internal void ShowConnections() => CurrentPage = Connections;

    /// <summary>Al cambiar de página se actualiza el menú de pasos numerados.</summary>
    partial void OnCurrentPageChanged(StepViewModel value)
    {
        // Only numbered wizard pages (Number > 0) update _wizardPage and the step markers, so menu
        // pages leave both alone and ShowWizard returns to the last wizard page. On page 3, steps
        // 1 and 2 are completed, step 3 is current and step 4 is neither.
        if (value.Number > 0)
        {
            _wizardPage = value;
            foreach (var step in Steps)
            {
                step.IsCurrent = step.Number == value.Number;
                step.IsCompleted = step.Number < value.Number;
            }
        }
        // These flags are computed from CurrentPage, so every page change must raise them.
        OnPropertyChanged(nameof(IsWizardActive));
        OnPropertyChanged(nameof(IsProjectsActive));
        OnPropertyChanged(nameof(IsConnectionsActive));
        OnPropertyChanged(nameof(IsHistoryActive));
        OnPropertyChanged(nameof(IsSettingsActive));
        OnPropertyChanged(nameof(IsLicenseActive));
        OnPropertyChanged(nameof(IsUpdatesActive));
    }

    /// <summary>Registra el esquema analizado y pasa a la página de mapeo.</summary>
    internal void ShowMapping(MappingStepViewModel mapping)
    {
        Mapping = mapping;
        // The name follows the mapping only while the project has no file; after an open or a
        // save, the file name wins.
        if (ProjectPath == null) ProjectName = mapping.ProjectName;
        // An opened project's mapping waits here until the mapping page exists. It is cleared
        // after use so that a later analysis does not apply it again.
        if (_pendingProject is not null)
        {
            mapping.ApplyProject(_pendingProject);
            _pendingProject = null;
        }
        CurrentPage = mapping;
    }

    /// <summary>Vuelve a la página de mapeo manteniéndola así con todo su estado.</summary>
    internal void BackToMapping()
    {
        // Does nothing before any mapping page exists.
        if (Mapping is not null) CurrentPage = Mapping;
    }

    /// <summary>Arranca la migración con el plan de migración indicado.</summary>
    internal void StartMigration(MigrationPlan plan)
    {
        // The licence is checked again on every run, including retries from RetryTable.
        if (!EnsureLicensed()) return;          // licencia caducada: pedir una nueva
        var step = new MigrationStepViewModel(this, _services, plan);
        CurrentPage = step;
        step.RunAsync();
    }

    /// <summary>Muestra el resultado de una migración finalizada.</summary>
    internal void ShowResult(MigrationResult result, MigrationPlan plan)
    {
        CurrentPage = new ResultStepViewModel(this, _services, result, plan);
        RecordHistoryAsync(result, plan);
    }

    /// <summary>Anota el resultado de la migración en el historial.</summary>
    private async Task RecordHistoryAsync(MigrationResult result, MigrationPlan plan)
    {
        var request = plan.Request;
        // The start time is worked back from the end: a run lasting 90 s is logged as starting 90
        // s before now. The target schema falls back to the source schema when none is set.
        var entry = new HistoryEntry(
            DateTimeOffset.Now - result.Duration,
            ProjectName,
            Describe(plan.Source.DisplayName, request.Source, request.SourceSchema),
            Describe(plan.Target.DisplayName, request.Target, request.TargetSchema ?? request.SourceSchema),
            result.Status.ToString(),
            result.Tables.Count,
            result.TotalRowsCopied,
            result.TotalRowsRejected,
            result.Duration);

        // A failure to write the history is only logged, so the result page stays up.
        try
        {
            await _services.History.AddAsync(entry);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo guardar el historial de migraciones");
        }
    }

    private static string Describe(
        string engine, ValsaRo.Abstractions.ConnectionSettings settings, string? schema)
    {
        // The first non-null key wins, in the order database, path, server, host. A blank result
        // leaves just the engine, e.g. "Engine · db · schema" or "Engine · all schemas".
        var where = settings.Get("database") ?? settings.Get("path")
                    ?? settings.Get("server") ?? settings.Get("host");
        var basic = string.IsNullOrWhiteSpace(where) ? engine : $"{engine} · {where}";
        return string.IsNullOrWhiteSpace(schema)
            ? L.F("{0} · todos los esquemas", basic)
            : basic + " · " + schema;
    }

    /// <summary>Reintenta una tabla que falló; la migración vuelve a la página 3.</summary>
    internal void RetryTable(string sourceTable, string column, Abstractions.ColumnModel suggested)
    {
        // Nothing happens when there is no mapping or no retry plan comes back.
        if (Mapping?.CreateRetryPlan(sourceTable, column, suggested) is { } plan)
            StartMigration(plan);
    }

    /// <summary>Empieza un proyecto nuevo: vacía la configuración y vuelve al paso 1.</summary>
    internal void NewMigration()
    {
        // With Mapping null, BackToMapping does nothing and saving is refused until the mapping
        // page is reached again.
        Mapping = null;
        ProjectPath = null;
        _pendingProject = null;
        ProjectName = UntitledProject;
        Connections.Reset();
        CurrentPage = Connections;
    }

    // --- Proyectos ----------------------------------------------------------

    /// <summary>Los proyectos que se abrieron por última vez, de más reciente a más antiguo.</summary>
    internal static IReadOnlyList<string> RecentProjects
    {
        get
        {
            try
            {
                // A missing preference gives an empty list, and so does malformed JSON through the
                // catch.
                return AppPreferences.Get("proyectosRecientes") is { } saved
                    ? JsonSerializer.Deserialize<List<string>>(saved) ?? new()
                    : new();
            }
            catch (JsonException) { return Array.Empty<string>(); }
        }
    }

    /// <summary>
    /// Paths are compared without regard to case.
    /// </summary>
    internal static void RemoveRecent(string path)
        => SaveRecent(RecentProjects.Where(p => !p.Equals(path,
            StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// This moves the path to the front, dropping any copy that differs only in letter case.
    /// SaveRecent then keeps the newest MaxRecentProjects entries.
    /// </summary>
    private static void AddRecent(string path)
        => SaveRecent(new[] { path }.Concat(RecentProjects.Where(
            p => !p.Equals(path, StringComparison.OrdinalIgnoreCase))));

    /// <summary>
    /// The list is cut to 10 entries, so the oldest fall off the end.
    /// </summary>
    private static void SaveRecent(IEnumerable<string> paths)
        => AppPreferences.Set("proyectosRecientes",
            JsonSerializer.Serialize(paths.Take(MaxRecentProjects).ToList()));

    /// <summary>Pide al usuario un proyecto y lo abre.</summary>
    internal async Task<string?> OpenProjectAsync()
    {
        var path = await _services.Paths.PickFileAsync(
            L.T("Abrir proyecto"), L.T("Proyecto de ValsaRo"), ["*.omproj"]);
        // Returns null when the picker is cancelled. Otherwise it returns the error text, or null
        // on success.
        return path is null ? null : await OpenProjectAsync(path);
    }

    /// <summary>Abre un proyecto guardado: deja preparados los pasos 1 y 2.</summary>
    internal async Task<string?> OpenProjectAsync(string path)
    {
        // A MigrationException message is returned as is and the path stays in the recent list. IO
        // or access errors also remove the path from recents.
        MigrationProject project;
        try
        {
            project = await MigrationProject.LoadAsync(path);
        }
        catch (MigrationException ex)
        {
            return ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            RemoveRecent(path);
            return L.F("No se pudo abrir el proyecto: {0}", ex.Message);
        }

        // NewMigration clears the pending project and path, so the project's state has to be set
        // after this call; doing it earlier would wipe it out.
        NewMigration();
        Connections.LoadProject(project);
        _pendingProject = project;
        ProjectPath = path;
        ProjectName = Path.GetFileNameWithoutExtension(path);
        AddRecent(path);
        CurrentPage = Connections;
        return null;
    }

    /// <summary>
    /// Guarda el proyecto. Sin <paramref name="saveAs"/> y si ya tenía nombre, lo guarda
    /// allí mismo; si no, pregunta el sitio.
    /// </summary>
    internal async Task<(string Message, bool IsError)> SaveProjectAsync(bool saveAs = false)
    {
        // Saving needs Mapping because FillProject supplies the mapping part of the project.
        if (Mapping is null)
            return (L.T("Para guardar el proyecto, primero llega a \"Esquema y mapeo\"."), true);

        var project = new MigrationProject
        {
            Name = ProjectName,
            Source = Connections.ToProjectConnection(Connections.Source),
            Target = Connections.ToProjectConnection(Connections.Target),
        };
        Mapping.FillProject(project);

        try
        {
            string path;
            // With a known path and no save-as, the file is overwritten in place; File.Create
            // truncates it first.
            if (ProjectPath is not null && !saveAs)
            {
                path = ProjectPath;
                await using var stream = File.Create(path);
                await project.SaveAsync(stream);
            }
            else
            {
                // Characters not allowed in file names, and '→', become '-', so "A → B" is
                // suggested as "A - B". An untitled project is suggested as "migracion".
                var file = ProjectName == UntitledProject ? "migracion" : ProjectName;
                var suggested = new string(file.Select(c =>
                    Path.GetInvalidFileNameChars().Contains(c) || c == '→' ? '-' : c).ToArray()).Trim();

                var saved = await _services.Files.SaveAsync(
                    L.T("Guardar proyecto"), suggested + ".omproj", "omproj", L.T("Proyecto de ValsaRo"));
                // A cancelled dialog gives an empty, non-error message.
                if (saved is null)
                    return (string.Empty, false);

                await using (saved)
                {
                    path = saved.Path;
                    // The stored name is taken from the chosen file before writing, so the file
                    // and its Name agree.
                    project.Name = Path.GetFileNameWithoutExtension(path);
                    await project.SaveAsync(saved.Stream);
                }
            }

            ProjectPath = path;
            ProjectName = Path.GetFileNameWithoutExtension(path);
            AddRecent(path);
            return (L.F("Proyecto guardado en {0}. Las contraseñas no se guardan en el proyecto.", path), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become a message; any other exception reaches the caller.
            return (L.F("No se pudo guardar el proyecto: {0}", ex.Message), true);
        }
    }
}
