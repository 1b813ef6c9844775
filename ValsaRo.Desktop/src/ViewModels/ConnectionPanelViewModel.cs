using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Un lado del paso 1 (origen o destino): el motor elegido entre los del catálogo, sus campos de
/// conexión, la prueba de conexión y el guardado de la conexión.
/// </summary>
public sealed partial class ConnectionPanelViewModel : LocalizedObject
{
    private readonly string _title;
    private readonly AppServices _services;
    private readonly Action _changed;
    private readonly Func<ConnectionPanelViewModel, Task> _save;

    /// <summary>
    /// The name of the saved connection last applied here; it wins over the computed name, so
    /// saving again replaces that entry.
    /// </summary>
    private string? _appliedName;

    /// <param name="title">"Origen" o "Destino", sin traducir.</param>
    /// <param name="changed">Se llama cuando cambia <see cref="IsConnected"/>.</param>
    /// <param name="save">Guarda la conexión de este panel.</param>
    public ConnectionPanelViewModel(string title, AppServices services, Action changed,
        Func<ConnectionPanelViewModel, Task> save)
    {
        _title = title;
        _services = services;
        _changed = changed;
        _save = save;
        // A tile is available when a registered provider serves it on this OS; EngineOptionViewModel
        // also rules out Windows-only engines elsewhere.
        Engines = EngineCatalog.All
            .Select(e => new EngineOptionViewModel(e,
                services.Providers.TryGet(e.ProviderId, out var provider)
                && ProviderRegistry.IsSupportedOnCurrentPlatform(provider)))
            .ToList();
    }

    public string Title => L.T(_title);

    public IReadOnlyList<EngineOptionViewModel> Engines { get; }

    public ObservableCollection<FieldViewModel> Fields { get; } = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEngine), nameof(ProviderId))]
    [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(SaveConnectionCommand))]
    private EngineOptionViewModel? _selectedEngine;

    public bool HasEngine => SelectedEngine is not null;
    public string SelectEngineHint => L.T("Elige un motor para ver los datos de conexión.");
    public string ProviderId => SelectedEngine?.Descriptor.ProviderId ?? string.Empty;

    /// <summary>El esquema con que se eligió el motor o se cargó la conexión.</summary>
    [ObservableProperty] private string _schema = string.Empty;

    /// <summary>
    /// The provider's own "schema" field wins when it has one, blank included, since each
    /// provider gives blank its own meaning.
    /// </summary>
    public string EffectiveSchema => (Fields.FirstOrDefault(f => f.Key == "schema")?.Value ?? Schema).Trim();

    /// <summary>Cadena de conexión completa; si se escribe, reemplaza a los campos.</summary>
    [ObservableProperty] private string _connectionString = string.Empty;
    public string ConnectionStringLabel => L.T("Cadena de conexión completa (opcional)");

    /// <summary>Crear solo la estructura se elige en el destino.</summary>
    public bool SupportsSchemaOnly => _title == "Destino";

    [ObservableProperty] private bool _schemaOnly;

    /// <summary>El mismo indicador que <see cref="SchemaOnly"/>, como lo lee el paso.</summary>
    public bool SkipData => SchemaOnly;

    [ObservableProperty] private bool _isConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTestResult))]
    private string? _testResultMessage;
    [ObservableProperty] private bool _testSucceeded;
    [ObservableProperty] private bool _testFailed;
    public bool HasTestResult => !string.IsNullOrEmpty(TestResultMessage);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDiagnostic))]
    private string? _diagnostic;
    [ObservableProperty] private string? _copyDiagnosticLabel;
    public bool HasDiagnostic => !string.IsNullOrEmpty(Diagnostic);

    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private bool _isStatusError;

    /// <summary>Valores de los campos, con la cadena de conexión si se escribió.</summary>
    public ConnectionSettings BuildSettings()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in Fields)
            if (field.Value is { } value) values[field.Key] = value;
        if (!string.IsNullOrWhiteSpace(ConnectionString))
            values[ConnectionSettings.ConnectionStringKey] = ConnectionString.Trim();
        return new ConnectionSettings(ProviderId, values);
    }

    /// <summary>Las claves que se guardan cifradas: los campos de contraseña.</summary>
    public IReadOnlyList<string> SecretKeys
        => Fields.Where(f => f.IsPassword).Select(f => f.Key).ToList();

    /// <summary>
    /// The applied saved connection's name, else "Engine · place" with the first of database,
    /// file, server or host, else the engine alone.
    /// </summary>
    public string SuggestedName
    {
        get
        {
            if (_appliedName is not null) return _appliedName;
            var settings = Fields.ToDictionary(f => f.Key, f => f.Value, StringComparer.OrdinalIgnoreCase);
            var where = Value(settings, "database")
                        ?? (Value(settings, "path") is { } path ? Path.GetFileName(path.TrimEnd('/', '\\')) : null)
                        ?? Value(settings, "server") ?? Value(settings, "host");
            var engine = SelectedEngine?.Name ?? string.Empty;
            return where is null ? engine : $"{engine} · {where}";
        }
    }

    private static string? Value(Dictionary<string, string?> values, string key)
        => values.GetValueOrDefault(key) is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    [RelayCommand]
    private void SelectEngine(EngineOptionViewModel engine)
    {
        if (!engine.IsAvailable)
        {
            ShowError(engine.UnavailableMessage);
            return;
        }

        Select(engine);
        StatusMessage = null;
    }

    [RelayCommand(CanExecute = nameof(HasEngine))]
    private async Task TestConnectionAsync()
    {
        if (!_services.Providers.TryGet(ProviderId, out var provider)) return;

        TestSucceeded = false;
        TestFailed = false;
        Diagnostic = null;
        TestResultMessage = L.T("Probando la conexión...");
        ConnectionTestResult result;
        try
        {
            result = await provider.TestConnectionAsync(BuildSettings(), CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Providers report failures in the result; anything thrown (a missing required value,
            // a driver fault) is shown the same way.
            result = new ConnectionTestResult(false, L.F("Error inesperado al conectar: {0}", ex.Message));
        }

        TestResultMessage = result.Message;
        TestSucceeded = result.Success;
        TestFailed = !result.Success;
        Diagnostic = result.CopyText;
        CopyDiagnosticLabel = result.CopyLabel ?? L.T("Copiar");
        SetConnected(result.Success);
    }

    [RelayCommand]
    private Task CopyDiagnosticAsync()
        => Diagnostic is { } text ? _services.Clipboard.SetTextAsync(text) : Task.CompletedTask;

    [RelayCommand(CanExecute = nameof(HasEngine))]
    private Task SaveConnectionAsync() => _save(this);

    public void ShowInfo(string message)
    {
        StatusMessage = message;
        IsStatusError = false;
    }

    public void ShowError(string message)
    {
        StatusMessage = message;
        IsStatusError = true;
    }

    /// <summary>Carga una conexión guardada (o la de un proyecto) con sus valores ya descifrados.</summary>
    public void Apply(SavedConnection connection, Dictionary<string, string> values)
    {
        var engine = Engines.FirstOrDefault(e => e.Descriptor.Key == connection.EngineKey);
        if (engine is null || !engine.IsAvailable)
        {
            ShowError(L.F("El motor de la conexión \"{0}\" no está disponible en esta instalación.", connection.Name));
            return;
        }

        Select(engine);
        foreach (var field in Fields)
            if (values.TryGetValue(field.Key, out var value)) field.Value = value;
        ConnectionString = values.GetValueOrDefault(ConnectionSettings.ConnectionStringKey) ?? string.Empty;
        Schema = connection.Schema;
        _appliedName = connection.Name;
        ShowInfo(L.F("Conexión \"{0}\" cargada. Pruébala para continuar.", connection.Name));
    }

    /// <summary>Deja el panel como recién abierto: sin motor ni datos.</summary>
    public void Reset()
    {
        foreach (var engine in Engines) engine.IsSelected = false;
        SelectedEngine = null;
        Fields.Clear();
        ConnectionString = string.Empty;
        Schema = string.Empty;
        SchemaOnly = false;
        StatusMessage = null;
        _appliedName = null;
        ClearTest();
    }

    /// <summary>Marks the tile, builds the engine's fields with their defaults and forgets any test.</summary>
    private void Select(EngineOptionViewModel engine)
    {
        foreach (var other in Engines) other.IsSelected = other == engine;
        SelectedEngine = engine;
        Fields.Clear();
        if (_services.Providers.TryGet(engine.Descriptor.ProviderId, out var provider))
            foreach (var field in provider.ConnectionFields)
                Fields.Add(new FieldViewModel(field, OnFieldChanged, _services.Paths));
        ConnectionString = string.Empty;
        Schema = engine.Descriptor.DefaultSchema;
        _appliedName = null;
        ClearTest();
    }

    partial void OnConnectionStringChanged(string value) => OnFieldChanged();

    /// <summary>Any edit makes the last successful test stale.</summary>
    private void OnFieldChanged()
    {
        if (!IsConnected) return;
        ClearTest();
        ShowInfo(L.T("Los datos cambiaron: prueba la conexión otra vez."));
    }

    private void ClearTest()
    {
        TestResultMessage = null;
        TestSucceeded = false;
        TestFailed = false;
        Diagnostic = null;
        SetConnected(false);
    }

    private void SetConnected(bool connected)
    {
        if (IsConnected == connected) return;
        IsConnected = connected;
        _changed();
    }
}
