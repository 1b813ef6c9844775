/*
 * Runs the migration step of the wizard. It builds one progress row per planned table, runs the
 * engine on a worker thread, and sends engine progress and log messages back through the
 * dispatcher into properties the view binds to. RunAsync listens to the service log only while it
 * runs. When it ends, it clears IsRunning and sets IsFinished, which re-evaluates the pause,
 * cancel and view-result commands. Pause and cancel act on the same PauseController and token that
 * were handed to the engine. LogLineViewModel turns each log entry into a display row.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using ValsaRo.Core;
using ValsaRo.Desktop.Services;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Mapping;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>Cuarto paso: progreso en vivo, log, pausa y cancelación.</summary>
public sealed partial class MigrationStepViewModel : StepViewModel
{
    /// <summary>
    /// AddLog trims the oldest entries beyond this count, so LogLines never holds more than 2000
    /// rows.
    /// </summary>
    private const int MaxLogLines = 2000;
    /// <summary>
    /// Row counts and speeds formatted with N0 use this culture's digit grouping.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    private readonly ShellViewModel _shell;
    private readonly AppServices _services;
    private readonly MigrationPlan _plan;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly PauseController _pause = new();
    /// <summary>
    /// Maps each progress row's Name to the row, ignoring case, so progress and result names that
    /// differ only in case still match. ToDictionary throws if two rows share a name.
    /// </summary>
    private readonly Dictionary<string, TableProgressViewModel> _byTable;
    /// <summary>
    /// Set only when the engine returns a result. It stays null after cancellation or failure,
    /// which keeps ViewResult disabled.
    /// </summary>
    private MigrationResult? _result;

    public MigrationStepViewModel(ShellViewModel shell, AppServices services, MigrationPlan plan)
    {
        _shell = shell;
        _services = services;
        _plan = plan;
        Tables = new ObservableCollection<TableProgressViewModel>(plan.Tables.Select(t =>
            new TableProgressViewModel(t.Source.QualifiedName, t.Target.QualifiedName, t.Source.EstimatedRows)));
        _byTable = Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        var options = plan.Request.Options;
        // The suffix in {2} is the localized validation note when Validate is set, and empty
        // otherwise.
        BatchInfo = string.Format(Es, L.T("Lote de {0:N0} filas · {1} tablas en paralelo{2}"),
            options.BatchSize, options.MaxParallelTables, options.Validate ? L.T(" · con validación") : string.Empty);
    }

    public override int Number => 3;
    public override string Title => L.T("Migración en curso");
    public override string Subtitle => L.F("{0} → {1} · {2} tablas", _plan.Source.DisplayName, _plan.Target.DisplayName, _plan.Tables.Count);

    public ObservableCollection<TableProgressViewModel> Tables { get; }
    public ObservableCollection<LogLineViewModel> LogLines { get; } = new();
    public string BatchInfo { get; }

    [ObservableProperty] private double _progressPercent;
    [ObservableProperty] private string _progressText = L.T("0 filas");
    [ObservableProperty] private string _percentText = "0 %";
    [ObservableProperty] private string _speedText = "—";
    [ObservableProperty] private string _remainingText = "—";
    [ObservableProperty] private string _rejectedText = "0";
    /// <summary>
    /// Starts true, so pause and cancel are enabled before RunAsync begins.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PauseResumeCommand), nameof(CancelCommand))]
    private bool _isRunning = true;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ViewResultCommand))]
    private bool _isFinished;
    [ObservableProperty] private string _pauseText = L.T("Pausar");
    [ObservableProperty] private string _statusLine = L.T("Preparando la migración...");

    /// <summary>True mientras corre y el indicador flotante no está minimizado.</summary>
    public bool IsOverlayVisible => IsRunning && !OverlayHidden;

    public string OverlayToggleText => OverlayHidden ? L.T("Mostrar indicador") : L.T("Ver avance por tabla");

    /// <summary>True mientras corre pero el indicador flotante está minimizado.</summary>
    public bool IsOverlayButtonVisible => IsRunning && OverlayHidden;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverlayVisible), nameof(OverlayToggleText), nameof(IsOverlayButtonVisible))]
    private bool _overlayHidden;

    /// <summary>
    /// The overlay flags read IsRunning but have no generated notifications, so they are raised
    /// here. Without this, the overlay would stay visible after the run ends.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsOverlayVisible));
        OnPropertyChanged(nameof(IsOverlayButtonVisible));
    }

    [RelayCommand]
    private void ToggleOverlay() => OverlayHidden = !OverlayHidden;

    public async Task RunAsync()
    {
        // Subscribed before the engine starts so its first messages reach the log; removed in
        // finally.
        _services.Log.Message += OnLog;
        try
        {
            // Each report is posted to the dispatcher, so Apply runs there rather than on the
            // engine's thread.
            var progress = new SyncProgress<MigrationProgress>(p => _services.Dispatcher.Post(() => Apply(p)));
            var engine = _services.CreateEngine();
            StatusLine = L.T("Creando tablas en el destino...");
            // Passes the same pause controller and token that PauseResume and Cancel act on.
            var result = await Task.Run(() => engine.ExecuteAsync(_plan, progress, _pause, _cancellation.Token));
            _result = result;

            // Final per-table results replace live progress. A result whose SourceTable has no row
            // is ignored.
            foreach (var table in result.Tables)
            {
                if (_byTable.TryGetValue(table.SourceTable, out var vm))
                {
                    vm.Finish(table);
                }
            }
            // Forces a full bar, because the estimate-based fraction in Apply can stop below 100.
            ProgressPercent = 100;
            PercentText = "100 %";
            ProgressText = string.Format(Es, L.T("{0:N0} filas"), result.TotalRowsCopied);
            RejectedText = result.TotalRowsRejected.ToString("N0", Es);
            RemainingText = "00:00:00";
            StatusLine = result.Status switch
            {
                MigrationStatus.Completed => L.T("Migración completada. Revisa la validación."),
                MigrationStatus.CompletedWithWarnings => L.T("Migración completada con advertencias. Revisa la validación."),
                _ => L.T("La migración terminó con errores. Revisa la validación."),
            };
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves _result null, so only the log and status line report it.
            StatusLine = L.T("Migración cancelada por el usuario.");
            AddLog(LogLevel.Warning, StatusLine);
        }
        catch (Exception ex)
        {
            StatusLine = L.F("La migración se detuvo: {0}", ex.Message);
            AddLog(LogLevel.Error, StatusLine);
        }
        finally
        {
            _services.Log.Message -= OnLog;
            // Disables pause and cancel and hides the overlay; IsFinished then enables ViewResult
            // only if a result exists.
            IsRunning = false;
            IsFinished = true;
        }
    }

    private bool CanControl() => IsRunning;

    [RelayCommand(CanExecute = nameof(CanControl))]
    private void PauseResume()
    {
        if (_pause.IsPaused)
        {
            _pause.Resume();
            // PauseText always names the action the button performs next.
            PauseText = L.T("Pausar");
            AddLog(LogLevel.Information, "Migración reanudada.");
        }
        else
        {
            _pause.Pause();
            PauseText = L.T("Reanudar");
            AddLog(LogLevel.Information, "Migración en pausa. Las tablas se detienen en la siguiente fila.");
        }
    }

    [RelayCommand(CanExecute = nameof(CanControl))]
    private void Cancel()
    {
        _pause.Resume(); // para que nadie quede parado en la espera
        _cancellation.Cancel();
        // The final status replaces this text once RunAsync sees the cancellation.
        StatusLine = L.T("Cancelando...");
    }

    private bool CanViewResult() => IsFinished && _result is not null;

    [RelayCommand(CanExecute = nameof(CanViewResult))]
    private void ViewResult()
    {
        if (_result is not null)
        {
            _shell.ShowResult(_result, _plan);
        }
    }

    [RelayCommand]
    private void BackToMapping() => _shell.BackToMapping();

    /// <summary>
    /// Worked example: 250,000 copied of 1,000,000 estimated gives 0.25, shown as 25 %. A copied
    /// count above the estimate clamps to 100, and a zero estimate gives 0.
    /// </summary>
    private void Apply(MigrationProgress p)
    {
        if (_byTable.TryGetValue(p.Table, out var vm))
        {
            vm.Apply(p);
        }

        var fraction = p.TotalRowsEstimated > 0
            ? Math.Min(1.0, p.TotalRowsCopied / (double)p.TotalRowsEstimated) : 0;
        ProgressPercent = fraction * 100;
        PercentText = string.Format(Es, "{0:0} %", ProgressPercent);
        ProgressText = string.Format(Es, L.T("{0:N0} de {1:N0} filas"), p.TotalRowsCopied, p.TotalRowsEstimated);
        SpeedText = string.Format(Es, "{0:N0}", p.RowsPerSecond);
        // With no estimate, a dash is shown. Otherwise only the hours, minutes and seconds
        // components are formatted.
        RemainingText = p.EstimatedRemaining?.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture) ?? "—";
        RejectedText = p.RejectedRows.ToString("N0", Es);
        StatusLine = string.Format(Es, L.T("{0} de {1} tablas terminadas"), p.TablesCompleted, p.TablesTotal);
    }

    /// <summary>
    /// The log event can arrive from any thread, so the append is deferred to the dispatcher.
    /// </summary>
    private void OnLog(LogLevel level, string message) =>
        _services.Dispatcher.Post(() => AddLog(level, message));

    /// <summary>
    /// Appends, then removes from the front until the cap holds. The 2001st line drops the oldest
    /// one.
    /// </summary>
    private void AddLog(LogLevel level, string message)
    {
        LogLines.Add(new LogLineViewModel(DateTime.Now, level, message));
        while (LogLines.Count > MaxLogLines)
        {
            LogLines.RemoveAt(0);
        }
    }
}

/// <summary>
/// Immutable snapshot of one log entry, with the time and severity flags ready for binding.
/// </summary>
public sealed class LogLineViewModel
{
    public LogLineViewModel(DateTime time, LogLevel level, string message)
    {
        Time = time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        // Every message goes through L.T here, including texts RunAsync already passed through
        // L.T.
        Message = L.T(message);
        IsWarning = level == LogLevel.Warning;
        // Warning matches exactly, while Error and every higher level count as errors.
        IsError = level >= LogLevel.Error;
    }

    public string Time { get; }
    public string Message { get; }
    public bool IsWarning { get; }
    public bool IsError { get; }
}
