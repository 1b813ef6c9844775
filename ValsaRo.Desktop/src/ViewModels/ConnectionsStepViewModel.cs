/*
 * Runs the first wizard step, where a source and a target connection panel are filled in and
 * tested before going on. Both panels call back here when their state changes, which re-evaluates
 * Next and the footer text, and when the user saves a connection. Saved connections are kept in a
 * private list, mirrored into an observable collection sorted by name. Saving or deleting writes
 * that whole list through the connections service and then rebuilds the collection. Advancing
 * builds a request from both panels, reads the full source structure and opens the mapping step
 * with the snapshot.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Projects;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Paso 1 del asistente: dos paneles, uno de origen y otro de destino, con el motor
/// y los datos de conexión. Antes de avanzar se verifica que el origen se lea de verdad.
/// </summary>
public sealed partial class ConnectionsStepViewModel : StepViewModel
{
    private readonly ShellViewModel _shell;
    private readonly AppServices _services;
    /// <summary>
    /// In-memory copy of the stored connections. It stays empty until LoadSavedAsync finishes, so
    /// lookups made before then find nothing.
    /// </summary>
    private List<SavedConnection> _saved = [];

    public ConnectionsStepViewModel(ShellViewModel shell, AppServices services)
    {
        _shell = shell;
        _services = services;

        Source = new ConnectionPanelViewModel(
            "Origen", services, OnPanelChanged, SaveConnectionAsync);
        Target = new ConnectionPanelViewModel(
            "Destino", services, OnPanelChanged, SaveConnectionAsync);

        // The task is not awaited. LoadSavedAsync catches its own errors and reports them through
        // ErrorMessage.
        LoadSavedAsync();
    }

    public override int Number => 1;
    public override string Title => L.T("Conexiones");
    public override string Subtitle => L.T("Elige el motor de origen y el de destino, completa los datos y prueba que conecten.");

    public ConnectionPanelViewModel Source { get; }
    public ConnectionPanelViewModel Target { get; }

    /// <summary>Conexiones guardadas disponibles para reutilizar en cualquiera de los paneles.</summary>
    public ObservableCollection<SavedConnectionItemViewModel> SavedConnections { get; } = [];

    public bool HasSavedConnections => SavedConnections.Count > 0;

    /// <summary>
    /// Changing IsBusy re-evaluates NextCommand, so Next is disabled while the source is being
    /// read.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Texto de la izquierda del pie de página.</summary>
    public string FooterText
        => Source.IsConnected && Target.IsConnected
            ? L.T("Ambas conexiones están listas.")
            : L.T("Prueba la conexión de origen y de destino para continuar.");

    /// <summary>
    /// Next needs both panels to have passed their test and no read in progress.
    /// </summary>
    private bool CanNext() => Source.IsConnected && Target.IsConnected && !IsBusy;

    /// <summary>
    /// Passed to both panels as their change callback, because FooterText and CanNext depend on
    /// panel state the panels do not raise here themselves.
    /// </summary>
    private void OnPanelChanged()
    {
        NextCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(FooterText));
    }

    [RelayCommand(CanExecute = nameof(CanNext))]
    private async Task NextAsync()
    {
        // The license check runs before IsBusy is set, so a refusal leaves the step untouched.
        if (!_shell.EnsureLicensed()) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var request = BuildRequest();

            // Verificación de verdad: se lee la estructura completa del origen antes de avanzar.
            var snapshot = await _services.CreateEngine().LoadSourceAsync(request);
            // A read that succeeds but returns no tables still blocks the step. The message
            // depends on whether a source schema was named.
            if (snapshot.Schema.Tables.Count == 0)
            {
                ErrorMessage = string.IsNullOrWhiteSpace(request.SourceSchema)
                    ? L.T("El origen no tiene tablas en ningún esquema. Revise la base de datos y los permisos del usuario.")
                    : L.F("El esquema '{0}' del origen no tiene tablas. Revise el nombre del esquema.", request.SourceSchema);
                return;
            }

            _shell.ShowMapping(new MappingStepViewModel(_shell, _services, snapshot, request, packagePreselected: false));
        }
        catch (MigrationException ex)
        {
            // Engine errors are shown as they are; any other exception is wrapped with the "could
            // not read" prefix.
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = L.F("No se pudo leer el esquema de origen: {0}", ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early return for an empty schema, so the Next
            // button is never left disabled.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => Reset();

    /// <summary>
    /// Clears both panels and the step error, but leaves the saved-connection list as it is.
    /// </summary>
    internal void Reset()
    {
        Source.Reset();
        Target.Reset();
        ErrorMessage = null;
    }

    /// <summary>Valores de conexión planos, los mismos que acepta el motor por contrato.</summary>
    internal MigrationRequest BuildRequest() => new()
    {
        SourceProviderId = Source.ProviderId,
        Source = Source.BuildSettings(),
        SourceSchema = Source.EffectiveSchema,
        TargetProviderId = Target.ProviderId,
        Target = Target.BuildSettings(),
        TargetSchema = string.IsNullOrWhiteSpace(Target.EffectiveSchema) ? null : Target.EffectiveSchema,
        Options = new MigrationOptions { SchemaOnly = Target.SkipData },
    };

    /// <summary>
    /// Replaces _saved with what the service returns, then rebuilds the visible collection from it.
    /// </summary>
    private async Task LoadSavedAsync()
    {
        try
        {
            var loaded = await _services.Connections.LoadAsync();
            _saved = loaded.ToList();
            RefreshSaved();
        }
        catch (Exception ex)
        {
            ErrorMessage = L.F("No se pudieron leer las conexiones guardadas: {0}", ex.Message);
        }
    }

    /// <summary>Datos y contraseña introducidos en el panel, para guardar la conexión.</summary>
    private async Task SaveConnectionAsync(ConnectionPanelViewModel panel)
    {
        // Without a chosen engine there is no engine key to store, so nothing is saved.
        if (panel.SelectedEngine is null) return;

        try
        {
            var saved = _services.Connections.Create(
                panel.SuggestedName,
                panel.SelectedEngine.Descriptor.Key,
                panel.BuildSettings(),
                panel.SecretKeys,
                panel.Schema);

            // Names are unique without regard to case. Saving "Prod" and then "prod" leaves a
            // single entry named "prod".
            _saved.RemoveAll(s => string.Equals(s.Name, saved.Name, StringComparison.OrdinalIgnoreCase));
            _saved.Add(saved);
            await _services.Connections.SaveAsync(_saved);
            RefreshSaved();

            panel.ShowInfo(L.F(
                "Conexión guardada como \"{0}\". Las contraseñas se guardan cifradas.", saved.Name));
        }
        catch (Exception ex)
        {
            panel.ShowError(L.F("No se pudo guardar la conexión: {0}", ex.Message));
        }
    }

    private async Task DeleteSavedAsync(SavedConnection connection)
    {
        // The entry leaves the in-memory list before the write. If the write fails, it still
        // disappears from the list shown, and only the error message tells the user.
        _saved.Remove(connection);
        try
        {
            await _services.Connections.SaveAsync(_saved);
        }
        catch (Exception ex)
        {
            ErrorMessage = L.F("No se pudo actualizar el archivo de conexiones: {0}", ex.Message);
        }
        RefreshSaved();
    }

    private void Apply(SavedConnection connection, ConnectionPanelViewModel panel)
    {
        try
        {
            // Secrets are decrypted before the panel is filled, so a decrypt failure leaves the
            // panel unchanged and shows the error on it.
            var secrets = _services.Connections.Unprotect(connection);
            panel.Apply(connection, secrets);
        }
        catch (Exception ex)
        {
            panel.ShowError(L.F("No se pudo cargar la conexión guardada: {0}", ex.Message));
        }
    }

    // --- Proyectos ----------------------------------------------------------

    /// <summary>Lo capturado en el panel dado, listo para guardarse junto al proyecto.</summary>
    internal ProjectConnection ToProjectConnection(ConnectionPanelViewModel panel)
    {
        // The project only records a link when a saved connection has the panel's suggested name.
        var linked = _saved.Any(s => string.Equals(s.Name, panel.SuggestedName, StringComparison.OrdinalIgnoreCase))
            ? panel.SuggestedName
            : null;
        return ProjectConnection.From(
            panel.BuildSettings(),
            panel.SelectedEngine?.Descriptor.Key,
            panel.Schema,
            panel.SecretKeys,
            linked);
    }

    /// <summary>Precarga ambos paneles con lo que trae un proyecto abierto.</summary>
    internal void LoadProject(MigrationProject project)
    {
        Reset();
        LoadProjectConnection(project.Source, Source);
        LoadProjectConnection(project.Target, Target);
    }

    private void LoadProjectConnection(ProjectConnection connection, ConnectionPanelViewModel panel)
    {
        // Engine key fallback: the one stored in the project, then the first catalog engine with
        // the same provider, then the provider id itself.
        var engineKey = connection.EngineKey
            ?? EngineCatalog.All.FirstOrDefault(e => e.ProviderId == connection.ProviderId)?.Key
            ?? connection.ProviderId;

        // A copy with a case-insensitive comparer, so secrets written into it and the later
        // lookups ignore key case.
        var values = new Dictionary<string, string>(connection.Values, StringComparer.OrdinalIgnoreCase);

        // Si la conexión del proyecto enlaza una guardada, la contraseña se reusa del gestor
        // (que la tiene cifrada en este equipo). Si no, va en blanco para escribirla aquí.
        var linked = _saved.FirstOrDefault(
            s => connection.SavedConnectionName is not null
              && string.Equals(s.Name, connection.SavedConnectionName, StringComparison.OrdinalIgnoreCase))
            ?? _saved.FirstOrDefault(s => s.EngineKey == engineKey
              && Same(s.Values, values, "server")
              && Same(s.Values, values, "database")
              && Same(s.Values, values, "path"));

        // Without a link by name, a saved connection with the same engine, server, database and
        // path is used instead. If decryption fails, secrets is null and the password stays blank.
        var secrets = linked is null ? null : SafeUnprotect(linked);
        // Only the saved connection's secret keys are overwritten. A key missing from the
        // decrypted set stores null.
        if (linked is not null && secrets is not null)
            foreach (var key in linked.Secrets.Keys)
                values[key] = secrets.GetValueOrDefault(key);

        // El nombre enlazado se conserva aunque la conexión guardada ya no exista.
        var name = connection.SavedConnectionName
            ?? EngineCatalog.All.FirstOrDefault(e => e.Key == engineKey)?.Name
            ?? engineKey;
        // Built with an empty secrets set. Any recovered passwords reach the panel through values
        // instead.
        var saved = new SavedConnection(name, engineKey, connection.ProviderId, connection.Values,
            new Dictionary<string, string>(), connection.Schema);
        panel.Apply(saved, values);
        // The info message is only shown when the panel could resolve an engine for the key.
        if (panel.HasEngine)
            panel.ShowInfo(secrets is not null
                ? L.T("Conexión cargada del proyecto, con la contraseña guardada en este equipo. Pruébala para continuar.")
                : L.T("Conexión cargada del proyecto. El proyecto no guarda contraseñas: escríbela y prueba la conexión."));
    }

    // Un enlace roto o un almacén ilegible no debe tumbar la carga del proyecto: se sigue
    // con la contraseña en blanco y el panel lo avisa.
    private Dictionary<string, string>? SafeUnprotect(SavedConnection saved)
    {
        // Any exception becomes null, which callers treat as "no stored password".
        try { return _services.Connections.Unprotect(saved); }
        catch { return null; }
    }

    /// <summary>
    /// Compares one key after trimming and ignoring case, so " SRV1 " matches "srv1". A key missing
    /// on both sides counts as equal, so connections without a path still match.
    /// </summary>
    private static bool Same(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b, string key)
        => string.Equals(a.GetValueOrDefault(key)?.Trim(), b.GetValueOrDefault(key)?.Trim(), StringComparison.OrdinalIgnoreCase);

    private void RefreshSaved()
    {
        // Rebuilt from scratch each time, so every item's callbacks point to the current
        // SavedConnection objects.
        SavedConnections.Clear();
        foreach (var connection in _saved.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // An engine key not in the catalog shows the provider id as the engine name.
            var engineName = EngineCatalog.All.FirstOrDefault(e => e.Key == connection.EngineKey)?.Name
                             ?? connection.ProviderId;
            // Each item gets one action per panel, so the same saved connection can fill the
            // source or the target.
            SavedConnections.Add(new SavedConnectionItemViewModel(
                connection, engineName,
                c => Apply(c, Source),
                c => Apply(c, Target),
                DeleteSavedAsync));
        }
        // HasSavedConnections is computed, so it has to be raised explicitly after the rebuild.
        OnPropertyChanged(nameof(HasSavedConnections));
    }
}
