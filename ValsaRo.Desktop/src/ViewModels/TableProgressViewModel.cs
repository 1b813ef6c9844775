/*
 * Holds the progress display for one table while the migration runs. It starts queued, with a
 * count of zero over the expected total, or over zero when the total is unknown. Apply is called
 * with live progress updates and Finish with the table's final result. Both rewrite the count and
 * percent and pass through SetStatus, which derives the status flags and label from the table
 * status.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ValsaRo.Core.Engine;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>Una tabla de la barra de progreso de ejecución.</summary>
/// <seealso href="Processos:Asistente%20de%20migración">La migración paso a paso</seealso>
public sealed partial class TableProgressViewModel : LocalizedObject
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    public TableProgressViewModel(string name, string target, long? total)
    {
        Name = name;
        Target = target;
        CountText = string.Format(Es, "0 / {0:N0}", total ?? 0);
        StatusText = L.T("En cola");
        IsQueued = true;
    }

    public string Name { get; }
    public string Target { get; }

    [ObservableProperty] private string _countText;
    [ObservableProperty] private double _percent;
    [ObservableProperty] private string _statusText;
    [ObservableProperty] private bool _isQueued;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private bool _isDone;
    [ObservableProperty] private bool _isWarning;
    [ObservableProperty] private bool _isError;

    internal void Apply(MigrationProgress progress)
    {
        // The total is never less than the copied count, so an estimate of 1000 with 1200 rows
        // copied shows 1,200 over 1,200 at 100 percent. A total of zero leaves Percent at 0
        // instead of dividing by it.
        var total = Math.Max(progress.TableRowsTotal ?? 0, progress.TableRowsCopied);
        CountText = string.Format(Es, "{0:N0} / {1:N0}", progress.TableRowsCopied, total);
        Percent = total > 0 ? Math.Min(100, progress.TableRowsCopied * 100d / total) : 0;
        SetStatus(progress.TableStatus);
    }

    internal void Finish(TableResult result)
    {
        // On finish, rows read replace the earlier estimate as the denominator.
        CountText = string.Format(Es, "{0:N0} / {1:N0}", result.RowsCopied, Math.Max(result.RowsRead, result.RowsCopied));
        // Only completed tables jump to 100; cancelled or failed tables keep the last percent
        // reached.
        Percent = result.Status is TableStatus.Completed or TableStatus.CompletedWithWarnings
            ? 100 : Percent;
        SetStatus(result.Status);
    }

    private void SetStatus(TableStatus status)
    {
        IsQueued = status == TableStatus.Queued;
        IsRunning = status == TableStatus.Running;
        IsDone = status == TableStatus.Completed;
        // Cancelled shares the warning flag with completed-with-warnings, and only Failed sets
        // IsError, though any status not listed gets the "Error" label.
        IsWarning = status is TableStatus.CompletedWithWarnings or TableStatus.Cancelled;
        IsError = status == TableStatus.Failed;
        StatusText = status switch
        {
            TableStatus.Queued => L.T("En cola"),
            TableStatus.Running => L.T("En curso"),
            TableStatus.Completed => L.T("Completada"),
            TableStatus.CompletedWithWarnings => L.T("Con rechazos"),
            TableStatus.Cancelled => L.T("Cancelada"),
            _ => "Error",
        };
    }
}
