/*
 * Backs the mapping step, where the user reviews how source tables and columns map to the target
 * and adjusts table inclusion, per-table filters, per-column rules, global type rules and
 * migration options. Rebuild is the central routine: it turns the screen state into a
 * MigrationRequest, asks the engine for a plan, refreshes the selected table's rows, header and
 * DDL preview, updates the footer and warnings, re-evaluates the Start and Export commands, and
 * schedules a delayed target preflight whose warnings are merged in later. The _loading flag
 * suppresses Rebuild while many properties are set at once, so code that sets it must clear it and
 * call Rebuild itself. The finished plan goes to the shell to start the migration; when dropping
 * is off, the target is first checked for tables that already exist. FillProject and ApplyProject
 * move this state to and from a saved project.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Mapping;
using ValsaRo.Core.Projects;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Segundo paso: el usuario revisa las tablas/columnas, puede cambiar tipos y excluir tablas.
/// </summary>
public sealed partial class MappingStepViewModel : StepViewModel
{
    /// <summary>
    /// Fixed culture for every string.Format here, so counts such as {3:N0} are formatted the same
    /// way on any machine.
    /// </summary>
    private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-SV");

    private readonly ShellViewModel _shell;
    private readonly AppServices _services;
    private readonly SourceSnapshot _snapshot;
    private readonly MigrationRequest _baseRequest;
    /// <summary>
    /// Keyed "table.column", case-insensitive. It is seeded from the base request, written by
    /// OnColumnEdited and CreateRetryPlan, and replaced wholesale by ApplyProject.
    /// </summary>
    private readonly Dictionary<string, ColumnRule> _columnRules;
    /// <summary>
    /// Null when no table is included or when the engine threw a MigrationException during the last
    /// Rebuild.
    /// </summary>
    private MigrationPlan? _plan;
    /// <summary>
    /// While true, Rebuild and the per-table change callback do nothing, so bulk updates cost one
    /// rebuild instead of one per property.
    /// </summary>
    private bool _loading;

    public MappingStepViewModel(ShellViewModel shell, AppServices services, SourceSnapshot snapshot,
        MigrationRequest baseRequest, bool packagePreselected)
    {
        _shell = shell;
        _services = services;
        _snapshot = snapshot;
        _baseRequest = baseRequest;
        ProjectName = BuildProjectName(baseRequest);
        // Each table row gets OnTableChanged as its callback, which rebuilds the plan unless a
        // bulk update is in progress.
        Tables = snapshot.Schema.Tables.Select(t => new TableItemViewModel(t, OnTableChanged)).ToList();
        FilteredTables = new ObservableCollection<TableItemViewModel>();
        Columns = new ObservableCollection<ColumnRowViewModel>();
        // The removal callback removes the rule and rebuilds. The same lambda is repeated in
        // AddGlobalRule and ApplyProject.
        GlobalRules = new ObservableCollection<GlobalRuleViewModel>(
            baseRequest.Rules.GlobalRules.Select(rule => new GlobalRuleViewModel(rule,
                r => { GlobalRules.Remove(r); Rebuild(); })));
        _columnRules = new Dictionary<string, ColumnRule>(baseRequest.Rules.ColumnRules,
            StringComparer.OrdinalIgnoreCase);
        // Without the flag, each of the six option setters below would fire its change handler and
        // run Rebuild before the view model is complete.
        _loading = true;
        BatchSize = baseRequest.Options.BatchSize;
        ParallelTables = baseRequest.Options.MaxParallelTables;
        DropExisting = baseRequest.Options.DropExistingTables;
        // In schema-only mode this box starts checked, whatever the saved Validate option is.
        Validate = baseRequest.Options.Validate || baseRequest.Options.SchemaOnly;
        CreateIndexes = baseRequest.Options.CreateIndexes;
        CreateForeignKeys = baseRequest.Options.CreateForeignKeys;
        _loading = false;
        // An empty search matches every table, because Contains with an empty string is true, so
        // FilteredTables starts as the full list.
        OnSearchTextChanged(SearchText);
        Rebuild();
        // SelectedTable is still null here, so this clears the header, summary and DDL preview to
        // empty strings.
        LoadColumns();
    }

    public override int Number => 2;
    public override string Title => L.T("Esquema y mapeo");
    public override string Subtitle =>
        L.T("Revisa cómo se convierte cada tabla y columna, y ajusta lo que necesites antes de migrar.");
    public string ProjectName { get; }

    /// <summary>
    /// Nombre sugerido del proyecto, "origen → destino": la base o el archivo de cada lado, o el
    /// motor cuando no hay ninguno.
    /// </summary>
    private static string BuildProjectName(MigrationRequest request)
        => Side(request.Source, request.SourceProviderId) + " → " + Side(request.Target, request.TargetProviderId);

    /// <summary>
    /// Prefers the "database" setting, then the file name without extension from "path" (for
    /// example "data/shop.sqlite" gives "shop"), then the provider id.
    /// </summary>
    private static string Side(ConnectionSettings settings, string providerId)
        => settings.Get("database")
           ?? (settings.Get("path") is { } path ? Path.GetFileNameWithoutExtension(path) : null)
           ?? providerId;

    public IReadOnlyList<TableItemViewModel> Tables { get; }
    public ObservableCollection<TableItemViewModel> FilteredTables { get; }
    public ObservableCollection<ColumnRowViewModel> Columns { get; }
    public ObservableCollection<GlobalRuleViewModel> GlobalRules { get; }
    public IReadOnlyList<CanonicalType> TypeOptions => ColumnRowViewModel.AllTypes;

    [ObservableProperty] private string _searchText = string.Empty;
    partial void OnSearchTextChanged(string value)
    {
        FilteredTables.Clear();
        // The filter is trimmed and matched as a case-insensitive substring. It is rebuilt from
        // Tables each time, so results keep schema order.
        foreach (var table in Tables.Where(t => t.Name.Contains(value.Trim(), StringComparison.OrdinalIgnoreCase)))
            FilteredTables.Add(table);
    }

    [ObservableProperty] private TableItemViewModel? _selectedTable;
    /// <summary>
    /// A new selection replaces all column rows instead of updating them in place.
    /// </summary>
    partial void OnSelectedTableChanged(TableItemViewModel? value) => LoadColumns();

    [RelayCommand]
    private void Back() => _shell.ShowConnections();

    // --------------------------------------------------------- tablas en lote

    [RelayCommand]
    private void IncludeAll() => SetIncluded(true);

    [RelayCommand]
    private void ExcludeAll() => SetIncluded(false);

    /// <summary>
    /// Per-table callbacks are suppressed, so toggling N tables triggers one Rebuild instead of N.
    /// </summary>
    private void SetIncluded(bool include)
    {
        _loading = true;
        foreach (var table in Tables) table.IsIncluded = include;
        _loading = false;
        Rebuild();
    }

    // ------------------------------------------------------------ reglas globales

    [ObservableProperty] private string _newRuleNative = string.Empty;
    [ObservableProperty] private CanonicalType _newRuleTarget = CanonicalType.String;
    [ObservableProperty] private string _newRuleSize = string.Empty;

    [RelayCommand]
    private void AddGlobalRule()
    {
        if (string.IsNullOrWhiteSpace(NewRuleNative))
        {
            ErrorMessage = L.T("Escribe el tipo nativo de origen al que aplica la regla (por ejemplo: money, datetime, tinyint).");
            return;
        }

        // ColumnRowViewModel.ParseSize splits the free-text size into length, precision and scale
        // for the chosen target type.
        var (length, precision, scale) = ColumnRowViewModel.ParseSize(NewRuleTarget, NewRuleSize);
        var rule = new TypeRule(NewRuleNative.Trim(), TargetType: NewRuleTarget, Length: length,
            Precision: precision, Scale: scale);
        GlobalRules.Add(new GlobalRuleViewModel(rule, r => { GlobalRules.Remove(r); Rebuild(); }));
        // The inputs are cleared only after a successful add. The following Rebuild applies the
        // new rule to the plan.
        NewRuleNative = string.Empty;
        NewRuleSize = string.Empty;
        ErrorMessage = null;
        Rebuild();
    }

    // ------------------------------------------------------------- resumen + ddl

    [ObservableProperty] private string? _tableHeader;
    [ObservableProperty] private string? _tableSummary;
    [ObservableProperty] private string? _ddlText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasWarnings))] private string? _warningText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _errorMessage;
    [ObservableProperty] private string? _footerSummary;
    [ObservableProperty] private string? _infoMessage;

    public bool HasWarnings => WarningText.Length > 0;
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
    public bool SchemaOnly => _baseRequest.Options.SchemaOnly;
    public bool CanValidate => !SchemaOnly;

    [RelayCommand]
    private void ApplyFilter() => Rebuild();

    [RelayCommand]
    private async Task CopyDdlAsync()
    {
        await _services.Clipboard.SetTextAsync(DdlText);
        InfoMessage = L.T("DDL copiado al portapapeles.");
    }

    /// <summary>
    /// Enabled only while a plan exists. Rebuild re-evaluates this each time it replaces _plan.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasPlan))]
    private async Task ExportDdlAsync()
    {
        if (_plan is null) return;
        try
        {
            await using var file = await _services.Files.SaveAsync(L.T("Exportar script DDL"), "migracion.sql", "sql",
                "Script SQL");
            // A null file ends the command without any message.
            if (file is null) return;
            // UTF8Encoding(false) writes no byte-order mark, -1 selects the default buffer size,
            // and leaveOpen true leaves the stream to be disposed with the outer file object.
            await using (var writer = new StreamWriter(file.Stream, new System.Text.UTF8Encoding(false), -1, true))
            {
                await writer.WriteAsync(_plan.DdlScript);
            }
            InfoMessage = L.F("Script guardado en {0}", file.Path);
        }
        catch (Exception ex)
        {
            // Any exception, not only I/O errors, is shown as the error message.
            ErrorMessage = L.F("No se pudo guardar el script: {0}", ex.Message);
        }
    }

    // ---------------------------------------------------------------- proyecto

    /// <summary>Copia el estado actual al proyecto que se va a guardar.</summary>
    internal void FillProject(MigrationProject project)
    {
        // Built through BuildRequest, so the saved options are clamped in the same way as the
        // options used for the plan.
        var request = BuildRequest();
        // When every table is included, null is saved instead of a list of names.
        project.IncludeTables = Tables.All(t => t.IsIncluded)
            ? null
            : Tables.Where(t => t.IsIncluded).Select(t => t.Name).ToList();
        project.GlobalRules = request.Rules.GlobalRules.ToList();
        project.ColumnRules = new Dictionary<string, ColumnRule>(request.Rules.ColumnRules,
            StringComparer.OrdinalIgnoreCase);
        project.TableRules = new Dictionary<string, TableRule>(request.Rules.TableRules,
            StringComparer.OrdinalIgnoreCase);
        project.Options = request.Options;
    }

    /// <summary>Trae la configuración de un proyecto guardado a la pantalla.</summary>
    internal void ApplyProject(MigrationProject project)
    {
        _loading = true;
        // "All tables" is saved as null and comes back from the file as an empty list.
        var included = project.IncludeTables is null or { Count: 0 }
            ? null
            : new HashSet<string>(project.IncludeTables, StringComparer.OrdinalIgnoreCase);
        // Each table's filter is looked up case-insensitively. Tables without a rule get a null
        // filter, which clears any filter typed earlier.
        foreach (var table in Tables)
        {
            table.IsIncluded = included is null || included.Contains(table.Name);
            table.Where = project.TableRules
                .FirstOrDefault(r => string.Equals(r.Key, table.Name, StringComparison.OrdinalIgnoreCase)).Value?.Where;
        }

        // Column rules from the project replace the current ones completely.
        _columnRules.Clear();
        foreach (var (key, rule) in project.ColumnRules)
            _columnRules[key] = rule;
        GlobalRules.Clear();
        foreach (var rule in project.GlobalRules)
            GlobalRules.Add(new GlobalRuleViewModel(rule, r => { GlobalRules.Remove(r); Rebuild(); }));

        BatchSize = project.Options.BatchSize;
        ParallelTables = project.Options.MaxParallelTables;
        DropExisting = project.Options.DropExistingTables;
        // Unlike the constructor, Validate takes the saved value as it is, without forcing it on
        // for schema-only mode.
        Validate = project.Options.Validate;
        CreateIndexes = project.Options.CreateIndexes;
        CreateForeignKeys = project.Options.CreateForeignKeys;
        // Cleared before Rebuild and LoadColumns, which would otherwise return without doing
        // anything.
        _loading = false;

        // Si el proyecto se armó con otra base de origen, las tablas guardadas no
        // existen aquí: se omiten con aviso en lugar de fallar.
        var missing = included?.Count(name => !Tables.Any(
            t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))) ?? 0;
        // Names that match no table leave every table excluded except the ones that do match.
        // Example: saved {A, X} with only A present gives A included and missing = 1.
        Rebuild();
        LoadColumns();
        InfoMessage = missing == 0
            ? L.T("Se aplicaron las tablas, reglas, filtros y opciones del proyecto.")
            : string.Format(Es, L.T("Se aplicó el proyecto; {0} tablas guardadas ya no existen en el origen y se omiten."), missing);
    }

    [RelayCommand]
    private async Task SaveProjectAsync()
    {
        // Text with failed set becomes an error. Empty text with no failure leaves both messages
        // unchanged.
        var (text, failed) = await _shell.SaveProjectAsync(false);
        if (failed) ErrorMessage = text;
        else if (text.Length > 0)
        {
            ErrorMessage = null;
            ProjectSavedMessage = text;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasProjectSavedMessage))]
    private string? _projectSavedMessage;

    public bool HasProjectSavedMessage => !string.IsNullOrEmpty(ProjectSavedMessage);

    // --------------------------------------------------------------- migración

    [ObservableProperty] private decimal? _batchSize;
    [ObservableProperty] private decimal? _parallelTables;
    [ObservableProperty] private bool _dropExisting;
    [ObservableProperty] private bool _validate;
    [ObservableProperty] private bool _createIndexes;
    [ObservableProperty] private bool _createForeignKeys;

    partial void OnBatchSizeChanged(decimal? value) => Rebuild();
    partial void OnParallelTablesChanged(decimal? value) => Rebuild();
    partial void OnDropExistingChanged(bool value) => Rebuild();
    partial void OnValidateChanged(bool value) => Rebuild();
    partial void OnCreateIndexesChanged(bool value) => Rebuild();
    partial void OnCreateForeignKeysChanged(bool value) => Rebuild();

    private bool HasPlan() => _plan is not null;

    /// <summary>El plan que Iniciar entrega al shell.</summary>
    internal MigrationPlan? Plan => _plan;

    // ----------------------------------------------------- reintentar una columna

    /// <summary>
    /// Aplica el tipo sugerido para una columna con problema y vuelve a planificar
    /// solo esa tabla.
    /// </summary>
    internal MigrationPlan? CreateRetryPlan(string sourceTable, string column, ColumnModel suggested)
    {
        // Overwrites any earlier rule for this column. Null is passed for the first and last
        // ColumnRule arguments, and only the suggested type and sizes are carried over.
        _columnRules[sourceTable + "." + column] = new ColumnRule(null, suggested.Type, suggested.Length,
            suggested.Precision, suggested.Scale, null);
        // Rebuilds the whole screen first, so the grid and summary show the new type before the
        // single-table plan is made.
        Rebuild();
        try
        {
            // With a table name, BuildRequest includes only that table and forces
            // DropExistingTables on.
            var request = BuildRequest(sourceTable);
            return _services.CreateEngine().CreatePlan(_snapshot, request);
        }
        catch (MigrationException ex)
        {
            ErrorMessage = ex.Message;
            return null;
        }
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(StartButtonText))]
    private bool _checkingTarget;

    public string StartButtonText => CheckingTarget
        ? L.T("Revisando el destino…")
        : L.T("Iniciar migración");

    [RelayCommand(CanExecute = nameof(HasPlan))]
    private async Task StartAsync()
    {
        if (_plan is null) return;
        // The existence check runs only when dropping is off. With dropping on, the plan starts at
        // once.
        if (!DropExisting)
        {
            CheckingTarget = true;
            IReadOnlyList<string> existing;
            try
            {
                // Runs on a thread-pool thread and cannot be cancelled. The finally block always
                // resets the button text, even if the check throws.
                existing = await Task.Run(() => MigrationEngine.FindExistingTargetTablesAsync(_plan, CancellationToken.None));
            }
            finally
            {
                CheckingTarget = false;
            }

            if (existing.Count > 0)
            {
                ExistingTablesTitle = existing.Count == 1
                    ? L.T("La tabla ya existe en el destino")
                    : string.Format(Es, L.T("{0} tablas ya existen en el destino"), existing.Count);
                // Lists at most 15 names. With 20 existing tables, 15 names are shown, followed by
                // a line ending in "y 5 más".
                ExistingTablesText = string.Join(Environment.NewLine, existing.Take(15)) +
                                     (existing.Count > 15
                                         ? string.Format(Es, L.T("{0}… y {1} más"), Environment.NewLine, existing.Count - 15)
                                         : string.Empty);
                // Start stops here. ConfirmOverwrite or CancelOverwrite decides what happens next.
                ConfirmingOverwrite = true;
                return;
            }
        }
        _shell.StartMigration(_plan);
    }

    [ObservableProperty] private bool _confirmingOverwrite;
    [ObservableProperty] private string? _existingTablesText;
    [ObservableProperty] private string? _existingTablesTitle;

    [RelayCommand]
    private void ConfirmOverwrite()
    {
        ConfirmingOverwrite = false;
        // Setting DropExisting runs Rebuild through OnDropExistingChanged, so _plan is replaced
        // with a plan that drops tables before it is started. If that rebuild fails, _plan is null
        // and nothing starts.
        DropExisting = true;
        if (_plan is not null) _shell.StartMigration(_plan);
    }

    [RelayCommand]
    private void CancelOverwrite() => ConfirmingOverwrite = false;

    // --------------------------------------------------------------- internals

    /// <summary>Arma la solicitud de migración con lo que hay en pantalla; con una tabla, solo esa y recreándola.</summary>
    private MigrationRequest BuildRequest(string? onlyTable = null)
    {
        // Connection and schema settings always come from the base request. Tables, rules and
        // options come from the current screen state.
        return new MigrationRequest
        {
            SourceProviderId = _baseRequest.SourceProviderId,
            Source = _baseRequest.Source,
            SourceSchema = _baseRequest.SourceSchema,
            TargetProviderId = _baseRequest.TargetProviderId,
            Target = _baseRequest.Target,
            TargetSchema = _baseRequest.TargetSchema,
            IncludeTables = onlyTable is null
                ? Tables.Where(t => t.IsIncluded).Select(t => t.Name).ToList()
                : [onlyTable],
            Rules = new MappingRules
            {
                GlobalRules = GlobalRules.Select(g => g.Rule).ToList(),
                ColumnRules = new Dictionary<string, ColumnRule>(_columnRules, StringComparer.OrdinalIgnoreCase),
                TableRules = Tables
                    .Where(t => !string.IsNullOrWhiteSpace(t.Where))
                    .ToDictionary(t => t.Name, t => new TableRule(null, t.Where!.Trim()),
                        StringComparer.OrdinalIgnoreCase),
            },
            Options = new MigrationOptions
            {
                BatchSize = (int)Math.Clamp(BatchSize ?? 50_000m, 1m, 1_000_000m),
                MaxParallelTables = (int)Math.Clamp(ParallelTables ?? 4m, 1m, 32m),
                DropExistingTables = DropExisting || onlyTable is not null,
                Validate = Validate,
                SchemaOnly = SchemaOnly,
                CreateIndexes = CreateIndexes,
                CreateForeignKeys = CreateForeignKeys,
            },
        };
    }

    private void OnTableChanged(TableItemViewModel table)
    {
        if (_loading) return;
        Rebuild();
    }

    private void OnColumnEdited(ColumnRowViewModel row)
    {
        // Rows always belong to the selected table, so its name forms the first part of the rule
        // key.
        if (SelectedTable is null) return;
        var key = SelectedTable.Name + "." + row.SourceName;
        _columnRules[key] = row.ToRule();
        Rebuild();
    }

    /// <summary>Recalcula el plan y actualiza la lista de columnas y el resumen.</summary>
    private void Rebuild()
    {
        if (_loading) return;
        try
        {
            var request = BuildRequest();
            // With no included tables the engine is not called, and the null plan produces the
            // "select a table" message.
            _plan = request.IncludeTables.Count == 0
                ? null
                : _services.CreateEngine().CreatePlan(_snapshot, request);
            ErrorMessage = _plan is null ? L.T("Selecciona al menos una tabla para migrar.") : null;
        }
        catch (MigrationException ex)
        {
            _plan = null;
            ErrorMessage = ex.Message;
        }

        // These steps run even after a failed plan, so the rows, summary and command states never
        // reflect an older plan.
        RefreshColumns();
        UpdateSummary();
        StartCommand.NotifyCanExecuteChanged();
        ExportDdlCommand.NotifyCanExecuteChanged();
        SchedulePreflight();
    }

    private IReadOnlyList<string> _preflight = Array.Empty<string>();
    private CancellationTokenSource? _preflightCts;

    /// <summary>
    /// Programa la revisión previa del destino para las tablas del plan, cancelando la anterior.
    /// </summary>
    private void SchedulePreflight()
    {
        // Only targets that implement ITargetPreflight are checked. For other targets, _preflight
        // keeps its current contents.
        if (_snapshot.Target is not ITargetPreflight preflight) return;
        // Cancelling the previous run keeps an older check from overwriting newer results.
        _preflightCts?.Cancel();
        _preflightCts?.Dispose();
        _preflightCts = new CancellationTokenSource();
        var tables = _plan?.Tables.Select(t => t.Target).ToList() ?? [];
        // The task is not awaited. Cancellation and the check after CheckTargetAsync keep late
        // results from being applied.
        _ = RunPreflightAsync(preflight, tables, _preflightCts.Token);
    }

    private async Task RunPreflightAsync(ITargetPreflight preflight, IReadOnlyList<TableModel> tables,
        CancellationToken ct)
    {
        try
        {
            // A Rebuild within 700 ms cancels this delay, so rapid edits lead to only one target
            // check.
            await Task.Delay(700, ct); // espera a que pare el tecleo en la cuadrícula
            // No tables gives an empty list, which clears earlier preflight warnings from the
            // summary.
            var warnings = tables.Count == 0
                ? []
                : await preflight.CheckTargetAsync(_baseRequest.Target, tables, ct);
            // Checked again after the await, because the check may finish after a newer run has
            // been scheduled.
            if (ct.IsCancellationRequested) return;
            // The update goes through the app dispatcher before _preflight and the bound summary
            // properties are changed.
            _services.Dispatcher.Post(() =>
            {
                _preflight = warnings;
                UpdateSummary();
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    private TableMapping? MappingFor(TableItemViewModel table)
    {
        // The table is found in the current plan through its source model.
        var mapping = _plan?.Tables.FirstOrDefault(t => t.Source == table.Model);
        if (mapping is not null) return mapping;

        // Excluded or failed tables are not in the plan, so this table is mapped alone with the
        // same rules to still give a preview.
        var request = BuildRequest();
        bool sameProvider = string.Equals(_snapshot.Source.Id, _snapshot.Target.Id, StringComparison.OrdinalIgnoreCase);
        // A blank target schema is passed as null.
        var targetSchema = string.IsNullOrWhiteSpace(request.TargetSchema) ? null : request.TargetSchema;
        return new SchemaMapper().Map([table.Model], targetSchema, request.Rules, _snapshot.Target, sameProvider)
            .Tables.FirstOrDefault();
    }

    private void LoadColumns()
    {
        Columns.Clear();
        if (SelectedTable is null)
        {
            TableHeader = string.Empty;
            TableSummary = string.Empty;
            DdlText = string.Empty;
            return;
        }

        var mapping = MappingFor(SelectedTable);
        // Without a mapping the rows stay cleared, but the header, summary and DDL keep their
        // earlier text.
        if (mapping is null) return;
        foreach (var column in mapping.Columns)
            Columns.Add(new ColumnRowViewModel(column, OnColumnEdited));
        UpdateTableInfo(mapping);
    }

    private void RefreshColumns()
    {
        if (SelectedTable is null) return;
        var mapping = MappingFor(SelectedTable);
        // When the column count differs, the rows are rebuilt. Otherwise the existing row objects
        // are updated in place by index.
        if (mapping is null || mapping.Columns.Count != Columns.Count)
        {
            LoadColumns();
            return;
        }

        for (int i = 0; i < Columns.Count; i++)
            Columns[i].Update(mapping.Columns[i]);
        UpdateTableInfo(mapping);
    }

    private void UpdateTableInfo(TableMapping mapping)
    {
        TableHeader = mapping.Source.QualifiedName + "  →  " + mapping.Target.QualifiedName;
        // For example: "5 columnas · PK: Id · 2 FK · 1,200 filas", with the excluded suffix added
        // when the selected table is not included.
        TableSummary = string.Format(Es,
            L.T("{0} columnas · PK: {1} · {2} FK · {3:N0} filas{4}"),
            mapping.Columns.Count,
            mapping.Source.PrimaryKey.Count == 0 ? L.T("sin llave primaria") : string.Join(", ", mapping.Source.PrimaryKey),
            mapping.Target.ForeignKeys.Count,
            mapping.Source.EstimatedRows ?? 0,
            SelectedTable?.IsIncluded == false ? L.T(" · excluida de la migración") : string.Empty);

        // The DDL preview covers only this table and uses the current screen options, such as drop
        // and index creation.
        var writer = _snapshot.Target.CreateSchemaWriter(_baseRequest.Target);
        DdlText = MigrationEngine.BuildDdlScript(writer, [mapping],
            BuildRequest().Options);
    }

    private void UpdateSummary()
    {
        var included = Tables.Where(t => t.IsIncluded).ToList();
        // Counts columns marked Review across planned tables only, so excluded tables add nothing.
        int lossy = _plan?.Tables.Sum(t => t.Columns.Count(c => c.Status == MappingStatus.Review)) ?? 0;
        // Estimated rows of included tables are summed, with an unknown count taken as 0.
        FooterSummary = string.Format(Es, L.T("{0} de {1} tablas · {2:N0} filas · {3} columnas por revisar"),
            included.Count, Tables.Count, included.Sum(t => t.Model.EstimatedRows ?? 0), lossy);

        var warnings = new List<string>();
        if (lossy > 0)
            warnings.Add(string.Format(Es, L.T("{0} columnas pueden perder datos o rechazar filas (marcadas \"Revisar\")."), lossy));
        if (_plan is not null)
            warnings.AddRange(_plan.Warnings);
        // Preflight warnings come last, after the Review count and the plan's own warnings, one
        // per line.
        warnings.AddRange(_preflight);
        WarningText = string.Join(Environment.NewLine, warnings);
    }
}
