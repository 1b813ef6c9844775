/*
 * Builds the final step of the migration wizard from a finished MigrationResult and its
 * MigrationPlan. The constructor computes every summary string and flag once, and wraps each table
 * result and rejected row in its own row view model. Commands export the rejected rows as CSV or
 * the whole result as an HTML report through the shared SaveTextAsync helper, or hand control back
 * to ShellViewModel. Each rejected row gets RetryTable as a callback, so a retry from a row goes
 * through this step, which finds the table mapping in the plan before asking the shell to retry.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Core.Engine;
using ValsaRo.Desktop.Services;
using ValsaRo.Reporting;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Paso 4 — resultado final: el resumen de la migración, la validación de conteos y de
/// checksum por tabla, el detalle de las filas rechazadas (con opción de reintentar la
/// tabla), y la exportación de un reporte.
/// </summary>
/// <seealso href="Processos:Asistente%20de%20migración">La migración paso a paso</seealso>
public sealed partial class ResultStepViewModel : StepViewModel
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");
    private readonly ShellViewModel _shell;
    private readonly AppServices _services;
    private readonly MigrationResult _result;
    private readonly MigrationPlan _plan;

    public ResultStepViewModel(ShellViewModel shell, AppServices services,
        MigrationResult result, MigrationPlan plan)
    {
        _shell = shell;
        _services = services;
        _result = result;
        _plan = plan;

        // At most one of these flags is true; any status other than these three leaves all of them
        // false.
        IsSuccess = result.Status == MigrationStatus.Completed;
        IsWarning = result.Status == MigrationStatus.CompletedWithWarnings;
        IsFailed = result.Status == MigrationStatus.Failed;
        // Math.Max keeps the warning headline from reading zero when the status says there were
        // warnings but the Warnings list is empty.
        Headline = result.Status switch
        {
            MigrationStatus.Completed => L.T("Migración completada"),
            MigrationStatus.CompletedWithWarnings =>
                string.Format(Es, L.T("Migración completada con {0:N0} advertencias"),
                    Math.Max(1, result.Warnings.Count)),
            _ => L.T("La migración terminó con errores"),
        };
        Detail = string.Format(Es,
            L.T("{0:N0} filas copiadas · {1:N0} rechazadas · {2} tablas · duración {3}"),
            result.TotalRowsCopied, result.TotalRowsRejected, result.Tables.Count,
            result.Duration.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture));

        // Only tables that carry a Validation are counted, so with 4 tables of which 3 were
        // validated and 2 had matching counts, CountsText reads "2 de 3".
        var validated = result.Tables.Where(t => t.Validation is not null).ToList();
        CountsText = validated.Count == 0
            ? L.T("Sin validar")
            : string.Format(Es, L.T("{0} de {1}"),
                validated.Count(t => t.Validation!.CountsMatch), validated.Count);
        ChecksumText = validated.Count == 0
            ? L.T("Sin validar")
            : string.Format(Es, L.T("{0} de {1}"),
                validated.Count(t => t.Validation!.ChecksumMatches), validated.Count);

        Tables = [.. result.Tables.Select(t => new TableResultRowViewModel(t))];
        // Only the first 500 rejected rows are wrapped for display, while RejectedTitle and the
        // CSV export both use the full result, so the title can show a larger count than the list
        // holds.
        RejectedRows = [.. result.RejectedRows.Take(500)
            .Select(r => new RejectedRowViewModel(r, RetryTable))];
        Warnings = result.Warnings;
    }

    public override int Number => 4;
    public override string Title => L.T("Resultado y validación");
    public override string Subtitle =>
        L.T("Compara origen y destino tabla por tabla, y revisa las filas que no pasaron.");

    public string Headline { get; }
    public string Detail { get; }
    public bool IsSuccess { get; }
    public bool IsWarning { get; }
    public bool IsFailed { get; }
    public string CountsText { get; }
    public string ChecksumText { get; }

    public IReadOnlyList<TableResultRowViewModel> Tables { get; }
    public IReadOnlyList<RejectedRowViewModel> RejectedRows { get; }
    public bool HasRejectedRows => RejectedRows.Count > 0;
    public string RejectedTitle => string.Format(Es, L.T("Filas rechazadas ({0:N0})"), _result.TotalRowsRejected);
    public IReadOnlyList<string> Warnings { get; }
    public bool HasWarnings => Warnings.Count > 0;

    [ObservableProperty] private string? _infoMessage;
    [ObservableProperty] private string? _errorMessage;

    [RelayCommand]
    private async Task ExportRejectedAsync()
    {
        // Exports every rejected row in the result, not just the 500 shown, using the encoding
        // that CsvExport supplies.
        var csv = CsvExport.RejectedRows(_result.RejectedRows);
        await SaveTextAsync(L.T("Exportar filas rechazadas"), "filas-rechazadas.csv", "csv",
            L.T("Archivo CSV"), csv, CsvExport.Encoding);
    }

    [RelayCommand]
    private async Task HtmlReportAsync()
    {
        // With no source schema, the source reads "all schemas"; the target uses TargetSchema
        // first, then the source schema, and only if both are missing says it keeps the source's
        // schemas.
        var report = new ReportInfo(_shell.ProjectName,
            $"{_plan.Source.DisplayName} · {(string.IsNullOrWhiteSpace(_plan.Request.SourceSchema)
                ? L.T("todos los esquemas") : _plan.Request.SourceSchema)}",
            $"{_plan.Target.DisplayName} · {_plan.Request.TargetSchema ?? (string.IsNullOrWhiteSpace(_plan.Request.SourceSchema)
                ? L.T("mismos esquemas del origen") : _plan.Request.SourceSchema)}",
            DateTimeOffset.Now);
        var html = HtmlReport.Build(_result, report);
        // UTF8Encoding(false) writes the HTML without a byte order mark.
        await SaveTextAsync(L.T("Guardar reporte HTML"), "reporte-migracion.html", "html",
            L.T("Página web"), html, new UTF8Encoding(false));
    }

    [RelayCommand]
    private async Task SaveProjectAsync()
    {
        var (message, isError) = await _shell.SaveProjectAsync();
        // A successful save with an empty message leaves InfoMessage unchanged, and a success does
        // not clear an earlier ErrorMessage.
        if (isError) ErrorMessage = message;
        else if (message.Length > 0) InfoMessage = message;
    }

    [RelayCommand]
    private void NewMigration() => _shell.NewMigration();

    [RelayCommand]
    private void BackToMapping() => _shell.BackToMapping();

    private void RetryTable(RejectedRowViewModel row)
    {
        // The rejected row holds the qualified table name, so the mapping is matched on
        // Source.QualifiedName, but the shell receives the plain Source.Name.
        var mapping = _plan.Tables.FirstOrDefault(t => t.Source.QualifiedName == row.Row.Table);
        // These are the same column and target checks as CanRetry, plus a plan mapping being
        // found; if any check fails, the click does nothing.
        if (mapping is null || row.Row.Column is null || row.Row.SuggestedTarget is null) return;
        _shell.RetryTable(mapping.Source.Name, row.Row.Column, row.Row.SuggestedTarget);
    }

    private async Task SaveTextAsync(string title, string fileName, string extension,
        string description, string content, Encoding encoding)
    {
        try
        {
            // The file and its stream are disposed when this method exits; if SaveAsync returns no
            // file, nothing is written and both messages stay as they were.
            await using var file = await _services.Files.SaveAsync(title, fileName, extension, description);
            if (file is null) return;
            // leaveOpen keeps the writer's disposal from closing the file's stream, and the inner
            // scope flushes the writer before the file is disposed.
            await using (var writer = new StreamWriter(file.Stream, encoding, leaveOpen: true))
            {
                await writer.WriteAsync(content);
            }
            InfoMessage = L.F("Archivo guardado en {0}", file.Path);
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            // Any failure from the dialog, the stream or the write ends up here; InfoMessage from
            // an earlier save is not cleared.
            ErrorMessage = L.F("No se pudo guardar el archivo: {0}", ex.Message);
        }
    }
}

/// <summary>Una fila de la tabla de resultado: conteos y checksum por tabla.</summary>
public sealed class TableResultRowViewModel
{
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    public TableResultRowViewModel(TableResult t)
    {
        Name = t.SourceTable;
        Target = t.TargetTable;
        // Validation counts from the comparison are preferred; without validation the engine's own
        // read and copied counts are shown.
        SourceRows = (t.Validation?.SourceRows ?? t.RowsRead).ToString("N0", Es);
        TargetRows = (t.Validation?.TargetRows ?? t.RowsCopied).ToString("N0", Es);
        Rejected = t.RowsRejected.ToString("N0", Es);

        // The checks run in order: failed, then not validated, then matching, then mismatch. Each
        // branch sets exactly one of IsError, IsWarning and IsOk.
        if (t.Status == TableStatus.Failed)
        {
            Outcome = "Error";
            Detail = t.Error ?? string.Empty;
            IsError = true;
            return;
        }

        if (t.Validation is null)
        {
            // A table without validation is flagged as a warning, whether it was cancelled or
            // simply not checked.
            Outcome = t.Status == TableStatus.Cancelled ? L.T("Cancelada") : L.T("Sin validar");
            IsWarning = true;
            return;
        }

        if (t.Validation.Matches)
        {
            Outcome = L.T("Coincide");
            IsOk = true;
            return;
        }

        // A validation error takes precedence, then a count mismatch. For example, equal counts
        // with a different checksum give "Checksum distinto".
        Outcome = t.Validation.Error is not null ? L.T("No se pudo validar")
            : !t.Validation.CountsMatch ? L.T("Conteo distinto") : L.T("Checksum distinto");
        // The note about rejected rows appears only when there is no validation error and the
        // table had rejections.
        Detail = t.Validation.Error
            ?? (t.RowsRejected > 0 ? L.T("La diferencia incluye filas rechazadas por el destino.") : string.Empty);
        IsWarning = true;
    }

    public string Name { get; }
    public string Target { get; }
    public string SourceRows { get; }
    public string TargetRows { get; }
    public string Rejected { get; }
    public string Outcome { get; }
    /// <summary>
    /// Defaults to empty so that HasDetail is false on the paths that never set Detail.
    /// </summary>
    public string Detail { get; } = string.Empty;
    public bool HasDetail => Detail.Length > 0;
    public bool IsOk { get; }
    public bool IsWarning { get; }
    public bool IsError { get; }
}

/// <summary>Una fila rechazada por el destino, con su explicación y la opción de reintentar.</summary>
public sealed partial class RejectedRowViewModel : LocalizedObject
{
    public RejectedRowViewModel(RejectedRow row, Action<RejectedRowViewModel> retry)
    {
        Row = row;
        _retry = retry;
    }

    public RejectedRow Row { get; }
    /// <summary>
    /// The primary key is appended in parentheses only when the row has one.
    /// </summary>
    public string Location => string.Format(CultureInfo.GetCultureInfo("es-SV"), L.T("{0} · fila {1:N0}{2}"),
        Row.Table, Row.Position, Row.PrimaryKey is null ? string.Empty : $" ({Row.PrimaryKey})");
    /// <summary>
    /// The engine's reason text is used directly as the translation key.
    /// </summary>
    public string Reason => L.T(Row.Reason);
    public string? Suggestion => Row.Suggestion;
    public string SuggestionText => L.F("Sugerencia: {0}", L.T(Row.Suggestion ?? string.Empty));
    public bool HasSuggestion => !string.IsNullOrEmpty(Row.Suggestion);
    /// <summary>
    /// The parent step also requires a matching table in the plan, so a row can show retry as
    /// available and still do nothing.
    /// </summary>
    public bool CanRetry => Row.SuggestedTarget is not null && Row.Column is not null;

    private readonly Action<RejectedRowViewModel> _retry;

    [RelayCommand]
    private void Retry() => _retry(this);
}
