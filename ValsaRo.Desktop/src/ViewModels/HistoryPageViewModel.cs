using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Desktop.Services;
using System.Collections.ObjectModel;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Pantalla 'Historial': las migraciones ejecutadas en este equipo, la más reciente
/// primero, hayan salido bien, parciales o canceladas. Aquí se muestran o se borran.
/// </summary>
public sealed partial class HistoryPageViewModel : SectionViewModel
{
    private readonly AppServices _services;

    /// <summary>
    /// Starts true, so IsEmpty stays false until the load ends and the empty message is not shown
    /// while reading.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    private bool _isLoading = true;

    public HistoryPageViewModel(ShellViewModel shell, AppServices services) : base(shell)
    {
        _services = services;
        // A constructor cannot await. LoadAsync catches its own errors and reports them through
        // ErrorMessage.
        LoadAsync();
    }

    public override string Title => L.T("Historial");

    public override string Subtitle => L.T("Migraciones ejecutadas en este equipo, la más reciente primero.");

    public ObservableCollection<HistoryRowViewModel> Items { get; } = new();

    /// <summary>Sin migraciones grabadas: en un equipo nuevo, o tras borrarlo.</summary>
    public bool IsEmpty => Items.Count == 0 && !IsLoading;

    public bool HasItems => Items.Count > 0;

    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _confirmingClear;

    [RelayCommand]
    private void AskClear() => ConfirmingClear = true;

    [RelayCommand]
    private void CancelClear() => ConfirmingClear = false;

    [RelayCommand]
    private async Task ConfirmClearAsync()
    {
        // Closed before the await, so the prompt is gone both while clearing and after a failure.
        ConfirmingClear = false;

        try
        {
            await _services.History.ClearAsync();
            // Cleared only after the store was cleared; if ClearAsync throws, the rows stay.
            Items.Clear();
            Notify();
        }
        catch (Exception ex)
        {
            ErrorMessage = L.F("No se pudo borrar el historial: {0}", ex.Message);
        }
    }

    private async Task LoadAsync()
    {
        IReadOnlyList<HistoryEntry> entries;

        try
        {
            entries = await _services.History.LoadAsync();

            // Leer en un hilo de fondo no cambia la pantalla por sí solo: se aplica en el
            // hilo de la interfaz, como el resto de las páginas que esperan a su servicio.
            _services.Dispatcher.Post(() =>
            {
                foreach (var entry in entries)
                {
                    Items.Add(new HistoryRowViewModel(entry));
                }

                IsLoading = false;
                Notify();
            });
        }
        catch (Exception ex)
        {
            // The error path also ends loading, so IsEmpty can turn true next to the message.
            _services.Dispatcher.Post(() =>
            {
                IsLoading = false;
                ErrorMessage = L.F("No se pudo leer el historial: {0}", ex.Message);
                Notify();
            });
        }
    }

    /// <summary>
    /// Both values are computed from Items and IsLoading and raise no change of their own; call
    /// this after every change to Items.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasItems));
    }
}

/// <summary>Una fila del historial: qué proyecto, de aquí a allá y cómo terminó.</summary>
public sealed class HistoryRowViewModel
{
    private readonly HistoryEntry entry;

    public HistoryRowViewModel(HistoryEntry entry) => this.entry = entry;

    public string When => entry.StartedAt.ToLocalTime()
        .ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.GetCultureInfo("es-SV"));

    public string Project => entry.Project;

    public string Route => entry.Source + "  →  " + entry.Target;

    public string Rows
    {
        get
        {
            var es = System.Globalization.CultureInfo.GetCultureInfo("es-SV");

            // N0 drops decimals and uses the es-SV group separator, whatever the system culture
            // is.
            return string.Format(es, L.T("{0:N0} filas · {1} tablas"), entry.RowsCopied, entry.Tables);
        }
    }

    public string Rejected => string.Format(
        System.Globalization.CultureInfo.GetCultureInfo("es-SV"), "{0:N0}", entry.RowsRejected);

    /// <summary>Cuánto tardó, sin milisegundos.</summary>
    public string Duration => entry.Duration.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Any other status, including an unknown one, shows as cancelled.
    /// </summary>
    public string Outcome => entry.Status switch
    {
        "Completed" => L.T("Completada"),
        "CompletedWithWarnings" => L.T("Con advertencias"),
        "Failed" => L.T("Con errores"),
        _ => L.T("Cancelada"),
    };

    public bool IsOk => entry.Status == "Completed";

    public bool IsWarning => entry.Status == "CompletedWithWarnings";

    /// <summary>
    /// True for Failed and for every status that shows as cancelled.
    /// </summary>
    public bool IsError => !IsOk && !IsWarning;
}
