/*
 * Migrates tables from a source database to a target one using only the provider abstractions.
 * LoadSourceAsync checks platform, driver and connection for both ends and reads one source
 * schema, or every schema, into a snapshot. CreatePlan turns that snapshot into a filtered,
 * dependency-ordered and mapped plan with a DDL script. ExecuteAsync then drops and creates
 * tables, streams each table's rows through conversion into bulk writes, and runs indexes, foreign
 * keys and sequences afterwards. Per-table TableRunState objects, keyed by source qualified name,
 * carry counts, rejects and status through copy, validation and the final report.
 */
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ValsaRo.Abstractions;
using ValsaRo.Core.Data;
using ValsaRo.Core.Mapping;
using ValsaRo.Core.Ordering;
using ValsaRo.Core.Validation;

namespace ValsaRo.Core.Engine;

/// <summary>
/// Orquesta la migración: conexiones, lectura del origen, conversión, carga masiva,
/// secuencia (índices, llaves y secuencias al final), pausa, validación y reporte.
/// </summary>
/// <remarks>
/// El motor solo ve <see cref="IDbProvider"/>: no sabe qué motor de base de datos se usa.
/// Cambiar de motor no requiere tocar este código.
/// </remarks>
public sealed class MigrationEngine
{
    /// <summary>
    /// Resolves providers by the ids in the request; both source and target are looked up through
    /// it.
    /// </summary>
    private readonly IProviderRegistry _providers;
    private readonly ILogger _logger;
    /// <summary>
    /// Receives a checkpoint after every flushed batch and at the end of each table; when none is
    /// given, the NullCheckpointStore instance is used.
    /// </summary>
    private readonly ICheckpointStore _checkpoints;

    /// <summary>
    /// Nombre de etiqueta usado en el resultado cuando se migran todos los esquemas del origen.
    /// </summary>
    public const string AllSchemasLabel = "(todos los esquemas)";

    /// <summary>
    /// Only the registry is mandatory; a missing logger becomes NullLogger and a missing checkpoint
    /// store becomes NullCheckpointStore.
    /// </summary>
    public MigrationEngine(
        IProviderRegistry providers,
        ILogger<MigrationEngine>? logger = null,
        ICheckpointStore? checkpoints = null)
    {
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _logger = logger ?? NullLogger<MigrationEngine>.Instance;
        _checkpoints = checkpoints ?? NullCheckpointStore.Instance;
    }

    /// <summary>Ejecuta la migración completa (planificación + copia).</summary>
    public async Task<MigrationResult> RunAsync(
        MigrationRequest request,
        IProgress<MigrationProgress>? progress = null,
        PauseController? pause = null,
        CancellationToken ct = default)
    {
        // Any planning failure, such as a connection error or no tables found, throws here before
        // any DDL touches the target.
        var plan = await PrepareAsync(request, ct).ConfigureAwait(false);
        return await ExecuteAsync(plan, progress, pause, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Valida las conexiones, lee el esquema del origen y arma el plan (mapeo + orden + DDL)
    /// sin copiar datos. Útil para mostrar el plan en la interfaz antes de confirmar.
    /// </summary>
    public async Task<MigrationPlan> PrepareAsync(MigrationRequest request, CancellationToken ct = default)
    {
        // Splitting loading from planning lets a caller keep the snapshot and rebuild the plan
        // with other rules without reconnecting.
        var snapshot = await LoadSourceAsync(request, ct).ConfigureAwait(false);
        return CreatePlan(snapshot, request);
    }

    /// <summary>
    /// <c>true</c> cuando <paramref name="schema"/> está vacío o es el comodín de
    /// "todos los esquemas" (<c>*</c>). En ese caso el origen se lee esquema por esquema
    /// y se copian todos sus objetos.
    /// </summary>
    public static bool IsAllSchemas(string? schema) =>
        string.IsNullOrWhiteSpace(schema) || schema.Trim() == "*";

    /// <summary>
    /// Abre el origen y el destino y lee el esquema de tablas del origen
    /// (<see cref="MigrationRequest.SourceSchema"/>, o el comodín <c>*</c>/vacío para leer
    /// <b>todos</b> los esquemas del origen). El resultado se reutiliza en
    /// <see cref="CreatePlan"/> para no abrir conexiones dos veces.
    /// </summary>
    public async Task<SourceSnapshot> LoadSourceAsync(MigrationRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var source = _providers.Get(request.SourceProviderId);
        var target = _providers.Get(request.TargetProviderId);

        // Platform checks run before any driver or connection test, so an engine unsupported on
        // this OS fails without touching the network.
        EnsurePlatform(source, "origen");
        EnsurePlatform(target, "destino");
        // The target connection is tested here even though only the source is read, so a bad
        // target is reported before a plan is built.
        await EnsureConnectionAsync(source, request.Source, "origen", ct).ConfigureAwait(false);
        await EnsureConnectionAsync(target, request.Target, "destino", ct).ConfigureAwait(false);

        var reader = source.CreateSchemaReader(request.Source);

        // For example, "ventas" reads that single schema, while null, "", "  " or " * " take the
        // all-schemas path below.
        if (!IsAllSchemas(request.SourceSchema))
        {
            _logger.LogInformation(
                "Leyendo el esquema {Esquema} del origen ({Motor})...", request.SourceSchema, source.DisplayName);
            var schemaModel = await reader.ReadAsync(request.SourceSchema, ct).ConfigureAwait(false);
            return new SourceSnapshot(source, target, schemaModel);
        }

        // Todos los esquemas del origen: se leen uno por uno y se funden en un único
        // grupo de tablas para que el orden y el DDL queden coherentes
        // (las llaves foráneas pueden cruzar esquemas).
        if (reader is not ISchemaLister lister)
        {
            // Readers that do not implement ISchemaLister cannot enumerate schemas, so all-schemas
            // mode is refused for that engine.
            throw new MigrationException(
                $"Indique el esquema del origen: {source.DisplayName} no permite leer todos los esquemas a la vez.");
        }

        // Schemas are read sequentially, in the order the lister returns them, on the same reader.
        var schemas = await lister.ListSchemasAsync(ct).ConfigureAwait(false);
        _logger.LogInformation(
            "Leyendo todos los esquemas del origen ({Motor}): {Esquemas}",
            source.DisplayName, string.Join(", ", schemas));

        var tables = new List<TableModel>();
        foreach (var schemaName in schemas)
        {
            var model = await reader.ReadAsync(schemaName, ct).ConfigureAwait(false);
            tables.AddRange(model.Tables);
        }

        // The merged model is named AllSchemasLabel, which is what FilterTables shows in its
        // "table not found" warnings.
        return new SourceSnapshot(source, target, new SchemaModel(AllSchemasLabel, tables));
    }

    /// <summary>
    /// Busca qué tablas del plan ya existen en el destino (ignorando mayúsculas y minúsculas).
    /// Sirve para avisar al usuario antes de intentar crearlas: en Oracle, «create table»
    /// sobre una tabla ya existente falla con «ORA-00955: el nombre ya lo utiliza otro objeto».
    /// </summary>
    public static async Task<IReadOnlyList<string>> FindExistingTargetTablesAsync(
        MigrationPlan plan, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Reads use the target's own schema reader and connection settings from the plan's
        // request.
        var reader = plan.Target.CreateSchemaReader(plan.Request.Target);
        var found = new List<string>();

        // Se agrupan por esquema de destino para leer cada esquema solo una vez.
        foreach (var group in plan.Tables.GroupBy(t => t.Target.Schema, StringComparer.OrdinalIgnoreCase))
        {
            SchemaModel schema;
            try
            {
                // The group key is the target schema; for example, tables mapped to "HR" and "hr"
                // fall into one group and trigger one read.
                schema = await reader.ReadAsync(group.Key, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Sin permisos o sin el esquema: no hay crash, simplemente no se avisa.
                continue;
            }

            // Existing names are compared ignoring case, so CLIENTES in the target matches a
            // planned Clientes.
            var existing = new HashSet<string>(schema.Tables.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            // Reports target qualified names, not source names, because that is what the create
            // statement would collide with.
            found.AddRange(group.Where(t => existing.Contains(t.Target.Name)).Select(t => t.Target.QualifiedName));
        }

        // Empty when nothing exists or when every schema read failed.
        return found;
    }

    /// <summary>
    /// Construye el plan a partir de un esquema ya leído: filtra, ordena por dependencias
    /// y mapea tipos y nombres. No abre nuevas conexiones.
    /// </summary>
    public MigrationPlan CreatePlan(SourceSnapshot snapshot, MigrationRequest request)
    {
        // Both arguments are checked before options so a null request never reaches
        // ValidateOptions.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);
        // Rejects a batch size or table parallelism below 1 before any work, since CopyTableAsync
        // and ExecuteAsync use these as sizes.
        ValidateOptions(request.Options);

        var warnings = new List<string>();
        var model = snapshot.Schema;

        // 1. Selección de tablas
        var tables = FilterTables(model, request.IncludeTables, warnings);
        // Raised both when the schema has no tables and when every name in IncludeTables was
        // missing.
        if (tables.Count == 0)
        {
            throw new MigrationException(
                $"No se encontraron tablas para migrar en el esquema '{request.SourceSchema}' del origen. "
                + "Verifique el nombre del esquema, la lista de tablas y los permisos del usuario.");
        }

        // 2. Orden topológico por llaves foráneas
        var order = DependencySorter.Sort(tables);
        // Cycles do not stop the plan; each becomes a warning joined with arrows, for example "A →
        // B → A".
        foreach (var cycle in order.Cycles)
        {
            warnings.Add(
                $"Dependencia circular entre {string.Join(" → ", cycle)}. "
                + "Las tablas se copian igual porque las llaves foráneas se crean al final.");
        }

        // 3. Mapeo de nombres y tipos
        var targetSchema = string.IsNullOrWhiteSpace(request.TargetSchema) ? null : request.TargetSchema;
        // Provider ids are compared ignoring case; the mapper receives this flag alongside the
        // rules and target provider.
        var sameEngine = string.Equals(snapshot.Source.Id, snapshot.Target.Id, StringComparison.OrdinalIgnoreCase);
        // The mapper receives the dependency-ordered list from the sorter, not the filtered list.
        var mapped = new SchemaMapper().Map(order.Ordered, targetSchema, request.Rules, snapshot.Target, sameEngine);
        warnings.AddRange(mapped.Warnings);

        // 4. DDL completo (solo informativo / para auditoría)
        var ddl = BuildDdlScript(snapshot.Target.CreateSchemaWriter(request.Target), mapped.Tables, request.Options);

        // Null or negative estimates count as zero; for example, estimates 100, null and -1 add up
        // to 100.
        _logger.LogInformation(
            "Plan listo: {Tablas} tablas y {Filas} filas estimadas.",
            mapped.Tables.Count,
            mapped.Tables.Sum(t => Math.Max(0, t.Source.EstimatedRows ?? 0)));

        // The plan keeps the accumulated warnings and the script; ExecuteAsync copies the warnings
        // rather than adding to the plan's list.
        return new MigrationPlan(snapshot.Source, snapshot.Target, request, mapped.Tables, warnings, ddl);
    }

    /// <summary>Copia los datos del plan y devuelve el reporte final.</summary>
    public async Task<MigrationResult> ExecuteAsync(
        MigrationPlan plan,
        IProgress<MigrationProgress>? progress = null,
        PauseController? pause = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Measures the whole run, including DDL, copy, post-load DDL and validation, for the
        // result's elapsed time.
        var clock = Stopwatch.StartNew();
        var request = plan.Request;
        var options = request.Options;
        // A fresh list so warnings added during execution do not change the plan, which may be
        // executed or shown again.
        var warnings = new List<string>(plan.Warnings);
        // One schema writer serves every DDL phase of this run.
        var writer = plan.Target.CreateSchemaWriter(request.Target);

        // A'. Si se pidió, eliminar las tablas del destino en orden inverso.
        if (options.DropExistingTables)
        {
            // Drops use required: true, so the first failure throws a MigrationException and ends
            // the run before any table is created.
            foreach (var table in plan.Tables.Reverse())
            {
                await ExecuteDdlAsync(writer, table, DdlPhase.DropExisting, required: true, warnings, ct).ConfigureAwait(false);
            }
        }

        // A. Crear tablas sin índices ni llaves (carga rápida).
        foreach (var table in plan.Tables)
        {
            // Creation is also required: a failed create stops the run, since there would be
            // nowhere to copy the data.
            await ExecuteDdlAsync(writer, table, DdlPhase.Tables, required: true, warnings, ct).ConfigureAwait(false);
        }

        _logger.LogInformation("Tablas creadas en el destino: {Tablas}.", plan.Tables.Count);

        // In schema-only mode every estimate is 0 so the tracker does not expect rows that will
        // never arrive.
        var tracker = new ProgressTracker(
            plan.Tables.Select(t => (Name: t.Source.QualifiedName, Estimated: options.SchemaOnly ? 0L : t.Source.EstimatedRows)),
            progress);

        // Written concurrently by the parallel copy, one entry per table; keys ignore case like
        // the rest of the lookups.
        var states = new System.Collections.Concurrent.ConcurrentDictionary<string, TableRunState>(StringComparer.OrdinalIgnoreCase);
        // The same options drive both the copy and validation loops, so both run at most
        // MaxParallelTables tables at a time.
        var parallel = new ParallelOptions
        {
            MaxDegreeOfParallelism = options.MaxParallelTables,
            CancellationToken = ct,
        };

        // Schema-only still fills a state for every table so the later phases and the report can
        // look each one up.
        if (options.SchemaOnly)
        {
            foreach (var mapping in plan.Tables)
            {
                states[mapping.Source.QualifiedName] = new TableRunState(mapping, options.MaxStoredRejectedRowsPerTable)
                {
                    Status = TableStatus.Completed,
                };
                tracker.SetStatus(mapping.Source.QualifiedName, TableStatus.Completed);
            }

            _logger.LogInformation("Solo estructura: no se copian datos.");
        }
        else
        {
            // B. Copia de datos en paralelo.
            await Parallel.ForEachAsync(plan.Tables, parallel, async (mapping, token) =>
            {
                // Table failures are caught inside CopyTableAsync and stored in the state; only
                // cancellation propagates out of this loop and ends ExecuteAsync.
                states[mapping.Source.QualifiedName] = await CopyTableAsync(plan, mapping, tracker, pause, token)
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        // C. Índices y llaves foráneas al final (no frenan la carga masiva).
        foreach (var mapping in plan.Tables.Where(t => states[t.Source.QualifiedName].Status != TableStatus.Failed))
        {
            // Tables whose copy failed get no indexes, foreign keys or sequence adjustments;
            // cancelled or warned tables still do.
            if (options.CreateIndexes)
            {
                // Post-load DDL is optional (required: false): a failure becomes a warning and the
                // run continues.
                await ExecuteDdlAsync(writer, mapping, DdlPhase.Indexes, false, warnings, ct).ConfigureAwait(false);
            }
        }

        // Foreign keys run after all indexes, so every referenced table already has its keys in
        // place.
        if (options.CreateForeignKeys)
        {
            foreach (var mapping in plan.Tables.Where(t => states[t.Source.QualifiedName].Status != TableStatus.Failed))
            {
                await ExecuteDdlAsync(writer, mapping, DdlPhase.ForeignKeys, false, warnings, ct).ConfigureAwait(false);
            }
        }

        // D. Ajuste de identidades/secuencias para que el próximo número no choque con el importado.
        foreach (var mapping in plan.Tables.Where(t => states[t.Source.QualifiedName].Status != TableStatus.Failed))
        {
            // Sequence adjustment has no option; it runs for every non-failed table that produces
            // DDL for this phase.
            await ExecuteDdlAsync(writer, mapping, DdlPhase.Sequences, false, warnings, ct).ConfigureAwait(false);
        }

        // E. Validación (conteo + checksum), también en paralelo.
        if (options.Validate && !options.SchemaOnly)
        {
            // Validation runs only after all DDL, so target counts reflect the finished tables.
            await ValidateAsync(plan, states, parallel, ct).ConfigureAwait(false);

            foreach (var state in states.Values.Where(s => s.Validation is { Matches: false }))
            {
                var v = state.Validation!;
                // If validation itself failed, its error is shown; otherwise the row counts are
                // shown, with ", checksum distinto" added when counts match but checksums differ.
                warnings.Add(v.Error is not null
                    ? $"{state.Mapping.Source.QualifiedName}: {v.Error}"
                    : $"{state.Mapping.Source.QualifiedName}: la validación no cuadra (origen {v.SourceRows:N0} filas, "
                      + $"destino {v.TargetRows:N0} filas"
                      + (v.CountsMatch ? ", checksum distinto)." : ")."));
            }
        }

        // Results follow plan order, not the completion order of the parallel copy.
        var tableResults = plan.Tables.Select(m =>
        {
            var s = states[m.Source.QualifiedName];
            return new TableResult(
                m.Source.QualifiedName,
                m.Target.QualifiedName,
                m.Source.EstimatedRows,
                s.RowsRead,
                s.RowsCopied,
                s.Rejected,
                s.Status,
                s.Error,
                s.Duration,
                s.Validation);
        }).ToList();

        // Each table stores at most MaxStoredRejectedRowsPerTable rejects, so this list can be
        // shorter than the sum of RowsRejected.
        var rejected = plan.Tables.SelectMany(m => states[m.Source.QualifiedName].RejectedRows).ToList();

        // Any failed table makes the run Failed; otherwise any rejected row or any warning,
        // including plan warnings such as cycles or skipped names, gives CompletedWithWarnings.
        var status = tableResults.Any(t => t.Status == TableStatus.Failed)
            ? MigrationStatus.Failed
            : tableResults.Any(t => t.RowsRejected > 0) || warnings.Count > 0
                ? MigrationStatus.CompletedWithWarnings
                : MigrationStatus.Completed;

        _logger.LogInformation(
            "Migración terminada en {Duracion}: {Filas} filas copiadas, {Rechazadas} rechazadas, {Advertencias} advertencias.",
            clock.Elapsed.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture),
            tableResults.Sum(t => t.RowsCopied),
            tableResults.Sum(t => t.RowsRejected),
            warnings.Count);

        // The result carries the plan's DDL script, not the statements actually executed.
        return new MigrationResult(status, tableResults, rejected, warnings, clock.Elapsed, plan.DdlScript);
    }

    // ------------------------------------------------------------------ copia

    private async Task<TableRunState> CopyTableAsync(
        MigrationPlan plan,
        TableMapping mapping,
        ProgressTracker tracker,
        PauseController? pause,
        CancellationToken ct)
    {
        var options = plan.Request.Options;
        var key = mapping.Source.QualifiedName;
        // Each table gets its own state, so parallel copies never share counters.
        var state = new TableRunState(mapping, options.MaxStoredRejectedRowsPerTable);
        var clock = Stopwatch.StartNew();

        state.Status = TableStatus.Running;
        tracker.SetStatus(key, TableStatus.Running);
        _logger.LogInformation("Copiando {Origen} → {Destino}...", key, mapping.Target.QualifiedName);

        // A new row reader, bulk writer and converter are created per table call, so parallel
        // tables do not share these objects.
        var rows = plan.Source.CreateRowReader(plan.Request.Source);
        var bulk = plan.Target.CreateBulkWriter(plan.Request.Target);
        var converter = new RowConverter(mapping, plan.Target.TypeMapper);
        // NotifyAfter is a tenth of the batch, clamped to 1..10,000: batch 5,000 gives 500, batch
        // 5 gives 1, batch 200,000 gives 10,000.
        var bulkOptions = new BulkOptions(
            options.BatchSize,
            options.CommandTimeoutSeconds,
            KeepIdentity: true,
            NotifyAfter: Math.Clamp(options.BatchSize / 10, 1, 10_000));
        // The RowBatch is sized to the configured batch, which remains the upper bound even after
        // batchSize shrinks.
        var batch = new RowBatch(options.BatchSize);

        // El lote se puede achicar si el destino lo pide, pero nunca superar a options.BatchSize.
        var batchSize = options.BatchSize;
        var columnCount = mapping.Source.Columns.Count;
        // The raw buffer is reused for every row, while the converted array below is new each time
        // because the batch keeps a reference to it.
        var raw = new object?[columnCount];

        try
        {
            await using var data = await rows.OpenAsync(mapping.Source, mapping.Where, ct).ConfigureAwait(false);

            // Rows are read one at a time; a batch is written as soon as it reaches the current
            // batchSize.
            while (await data.ReadAsync(ct).ConfigureAwait(false))
            {
                if (pause is not null)
                {
                    // The pause wait happens before a row is counted, so a paused table keeps
                    // RowsRead exact.
                    await pause.WaitIfPausedAsync(ct).ConfigureAwait(false);
                }

                // Incremented before use, so positions are 1-based: the first row read is position
                // 1.
                state.RowsRead++;
                data.GetValues(raw);
                var converted = new object?[columnCount];

                // Conversion failures are rejected with source columns and raw values and never
                // reach the destination.
                if (!converter.TryConvert(raw, converted, out var issue))
                {
                    state.Reject(state.RowsRead, raw, mapping.Source.Columns, mapping.Source.PrimaryKey, issue);
                    tracker.AddRejected(key, 1);
                    continue;
                }

                // The position travels with the row so later destination rejects and checkpoints
                // can point back to the source row.
                batch.Add(converted, state.RowsRead);

                // Compared with the current batchSize, which may be below the RowBatch capacity
                // after the destination asked for smaller batches.
                if (batch.Count >= batchSize)
                {
                    await FlushAsync(bulk, mapping, batch, bulkOptions, state, tracker, options, ct).ConfigureAwait(false);

                    // Only smaller positive suggestions are taken: from 10,000, a suggestion of
                    // 2,500 applies, and a later 5,000 is ignored.
                    if (bulk is IAdaptiveBatchWriter { SuggestedBatchSize: { } suggested } && suggested > 0 && suggested < batchSize)
                    {
                        _logger.LogWarning(
                            "{Tabla}: el destino pidió lotes más chicos; se baja de {Antes:N0} a {Despues:N0} filas por lote.",
                            key, batchSize, suggested);
                        batchSize = suggested;
                    }
                }
            }

            // Writes the remainder left after the loop, for example 3,500 rows after two full
            // batches of 10,000.
            if (batch.Count > 0)
            {
                await FlushAsync(bulk, mapping, batch, bulkOptions, state, tracker, options, ct).ConfigureAwait(false);
            }

            // A table with only conversion or destination rejects still counts as completed, with
            // warnings.
            state.Status = state.Rejected > 0 ? TableStatus.CompletedWithWarnings : TableStatus.Completed;
            // The final checkpoint marks the table as finished and stores RowsRead as the last
            // position.
            await _checkpoints.SaveAsync(
                new TableCheckpoint(key, state.RowsCopied, state.RowsRead, true, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this token counts as Cancelled and is rethrown; any other
            // OperationCanceledException falls to the next catch as a failure.
            state.Status = TableStatus.Cancelled;
            tracker.SetStatus(key, TableStatus.Cancelled);
            throw;
        }
        catch (Exception ex)
        {
            state.Status = TableStatus.Failed;
            // Abort messages are kept as written; other errors get the exception type appended,
            // for example "message (TypeName)".
            state.Error = ex is TableAbortedException ? ex.Message : ex.Message + $" ({ex.GetType().Name})";
            // The failure is logged and swallowed so the remaining tables keep copying.
            _logger.LogError(ex, "La tabla {Tabla} falló: {Mensaje}", key, ex.Message);
        }

        state.Duration = clock.Elapsed;
        // Reported again after the catch so the tracker always ends with the final status,
        // including Failed.
        tracker.SetStatus(key, state.Status);

        _logger.LogInformation(
            "{Tabla}: {Copiadas} filas copiadas, {Rechazadas} rechazadas en {Duracion}.",
            key,
            state.RowsCopied,
            state.Rejected,
            state.Duration.ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture));

        // Returned even on failure so ExecuteAsync records the table's counts and error.
        return state;
    }

    /// <summary>
    /// Escribe el lote. Si el destino rechaza alguna fila, el lote se parte en mitades
    /// y se reintenta cada una hasta dejar afuera únicamente las filas inválidas. Así
    /// una sola fila mala no arruina el resto del lote.
    /// </summary>
    private async Task WriteIsolatingAsync(
        IBulkWriter bulk,
        TableMapping mapping,
        IReadOnlyList<object?[]> rows,
        IReadOnlyList<long> positions,
        BulkOptions bulkOptions,
        TableRunState state,
        ProgressTracker tracker,
        MigrationOptions options,
        CancellationToken ct)
    {
        var key = mapping.Source.QualifiedName;
        // Progress during this write is reported relative to the rows copied before it, so a
        // failed attempt can reset the tracker.
        var baseCopied = state.RowsCopied;

        try
        {
            using var source = new RowBatchReader(mapping.Target.Columns, rows);
            var progress = new SyncProgress<long>(n => tracker.SetCopied(key, baseCopied + n));

            // BatchSize is overridden with the slice length so the writer sends exactly these rows
            // in one batch.
            await bulk.WriteAsync(mapping.Target, source, bulkOptions with { BatchSize = rows.Count }, progress, ct)
                .ConfigureAwait(false);

            // RowsCopied grows only after a successful write; a failed half adds nothing until its
            // retries succeed.
            state.RowsCopied += rows.Count;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && ex is not TableAbortedException and not TargetUnavailableException)
        {
            // Undoes any partial progress the failed write reported.
            tracker.SetCopied(key, baseCopied);

            if (rows.Count == 1)
            {
                // Una sola fila: ya está aislada, es la culpable.
                state.TargetRejected++;
                // Rejected with target columns because these rows hold converted values; the
                // source position is kept for tracing.
                state.Reject(positions[0], rows[0], mapping.Target.Columns, mapping.Target.PrimaryKey,
                    new RowIssue(string.Empty, "El destino rechazó la fila: " + ex.Message));
                tracker.AddRejected(key, 1);

                // Demasiados rechazos del destino suelen indicar un problema del plan y no de datos
                // (ej.: ORA-12899, longitud); se aborta en vez de rechazar miles de filas.
                if (options.MaxTargetRejectionsPerTable > 0 && state.TargetRejected >= options.MaxTargetRejectionsPerTable)
                {
                    throw new TableAbortedException(
                        $"Se detuvo la tabla después de {state.TargetRejected:N0} filas rechazadas por el destino; "
                        + "probablemente es un problema general y no de datos. Último error: " + ex.Message);
                }

                return;
            }

            _logger.LogDebug("Lote de {Filas} filas rechazado en {Tabla}; aislando filas inválidas. Error: {Mensaje}",
                rows.Count, key, ex.Message);

            // Splits, for example, 7 rows into 3 and 4; one bad row in 8 takes writes of 8, 4, 4,
            // 2, 2, 1 and 1 rows to isolate.
            var half = rows.Count / 2;
            // Halves are written one after the other, so good rows reach the target in their
            // original order.
            await WriteIsolatingAsync(bulk, mapping, Slice(rows, 0, half), Slice(positions, 0, half), bulkOptions, state, tracker, options, ct).ConfigureAwait(false);
            await WriteIsolatingAsync(bulk, mapping, Slice(rows, half, rows.Count - half), Slice(positions, half, positions.Count - half), bulkOptions, state, tracker, options, ct).ConfigureAwait(false);
        }
    }

    /// <summary>"Cortocircuito" interno: se aborta aunque sea un error del destino, para cortar la cascada.</summary>
    private sealed class TableAbortedException : Exception
    {
        public TableAbortedException(string message) : base(message) { }
    }

    private async Task FlushAsync(
        IBulkWriter bulk,
        TableMapping mapping,
        RowBatch batch,
        BulkOptions bulkOptions,
        TableRunState state,
        ProgressTracker tracker,
        MigrationOptions options,
        CancellationToken ct)
    {
        var key = mapping.Source.QualifiedName;
        await WriteIsolatingAsync(bulk, mapping, batch.Rows, batch.Positions, bulkOptions, state, tracker, options, ct).ConfigureAwait(false);
        // Sets the tracker to the final count after isolation, which may be lower than the
        // progress reported during the write.
        tracker.SetCopied(key, state.RowsCopied);
        // The position of the last row in the batch is checkpointed, marked as not finished; the
        // batch is never empty here because callers flush only when Count is at least 1.
        await _checkpoints.SaveAsync(
            new TableCheckpoint(key, state.RowsCopied, batch.Positions[batch.Count - 1], false, DateTimeOffset.UtcNow), ct).ConfigureAwait(false);
        // Cleared only after the checkpoint has read the last position.
        batch.Clear();
    }

    private static IReadOnlyList<T> Slice<T>(IReadOnlyList<T> list, int start, int count)
    {
        // Lists are sliced with GetRange; any other list is copied through Skip and Take.
        if (list is List<T> asList)
        {
            return asList.GetRange(start, count);
        }

        return list.Skip(start).Take(count).ToList();
    }

    private async Task ValidateAsync(
        MigrationPlan plan,
        System.Collections.Concurrent.ConcurrentDictionary<string, TableRunState> states,
        ParallelOptions parallel,
        CancellationToken ct)
    {
        _logger.LogInformation("Validando conteos y checksums...");

        await Parallel.ForEachAsync(plan.Tables, parallel, async (mapping, token) =>
        {
            var state = states[mapping.Source.QualifiedName];
            // Failed or cancelled tables keep Validation null, so ExecuteAsync adds no validation
            // warning for them.
            if (state.Status is TableStatus.Failed or TableStatus.Cancelled)
            {
                return;
            }

            try
            {
                // Source and target checks use their own new row readers and run at the same time
                // for each table.
                var sourceTask = TableValidator.ComputeSourceAsync(
                    plan.Source.CreateRowReader(plan.Request.Source), mapping, plan.Target.TypeMapper, token);
                var targetTask = TableValidator.ComputeTargetAsync(
                    plan.Target.CreateRowReader(plan.Request.Target), mapping.Target, token);

                await Task.WhenAll(sourceTask, targetTask).ConfigureAwait(false);

                var source = await sourceTask.ConfigureAwait(false);
                var target = await targetTask.ConfigureAwait(false);

                // Stores counts and checksum values from both sides; ExecuteAsync reads Matches,
                // CountsMatch and the counts from this object.
                state.Validation = new TableValidation(source.Count, target.Count, source.Value, target.Value);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // A validation error is recorded with zero counts, empty values and the message,
                // and does not stop other tables.
                state.Validation = new TableValidation(0, 0, string.Empty, string.Empty, "No se pudo validar: " + ex.Message);
            }
        }).ConfigureAwait(false);

        // Per-table catches ignore errors only while not cancelled; this makes a cancellation of
        // the whole run surface as an exception.
        ct.ThrowIfCancellationRequested();
    }

    // -------------------------------------------------------------- helpers

    /// <summary>
    /// Construye el script SQL completo del plan (sin ejecutarlo), respetando qué bloques
    /// están habilitados (índices, llaves foráneas) y si se eliminan las tablas existentes
    /// primero. Sirve para guardar el SQL a archivo. Reutiliza
    /// exactamente el mapa y el escritor del motor, así que el SQL listo corresponde al plan.
    /// </summary>
    public static string BuildDdlScript(
        ISchemaWriter writer,
        IReadOnlyList<TableMapping> tables,
        MigrationOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(options);

        var sb = new StringBuilder();

        // Sections follow the same order and conditions as ExecuteAsync, so the script mirrors the
        // executed phases.
        if (options.DropExistingTables)
        {
            Section("Eliminar tablas existentes", tables.Reverse(), DdlPhase.DropExisting);
        }

        // Tables are always included; only drops, indexes and foreign keys depend on options.
        Section("Tablas (sin llaves foráneas ni índices secundarios)", tables, DdlPhase.Tables);

        if (options.CreateIndexes)
        {
            Section("Índices (se crean después de cargar los datos)", tables, DdlPhase.Indexes);
        }

        if (options.CreateForeignKeys)
        {
            Section("Llaves foráneas (se crean después de cargar los datos)", tables, DdlPhase.ForeignKeys);
        }

        // Sequences have no option, matching ExecuteAsync, which always runs that phase.
        Section("Identity y secuencias (se ajustan después de cargar los datos)", tables, DdlPhase.Sequences);

        return sb.ToString();

        void Section(string title, IEnumerable<TableMapping> items, DdlPhase phase)
        {
            // Blank statements are skipped; a phase with no DDL for any table leaves out the whole
            // section, title included.
            var statements = items
                .Select(t => writer.GenerateDdl(t.Target, phase))
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .ToList();

            if (statements.Count == 0)
            {
                return;
            }

            // Each section starts with a SQL line comment, for example "-- Índices (se crean
            // después de cargar los datos)", and ends with a blank line.
            sb.Append("-- ").AppendLine(title);
            foreach (var ddl in statements)
            {
                // Trailing whitespace and newlines are trimmed so each statement ends with exactly
                // one line break.
                sb.AppendLine(ddl.TrimEnd());
            }

            sb.AppendLine();
        }
    }

    private async Task ExecuteDdlAsync(
        ISchemaWriter writer,
        TableMapping table,
        DdlPhase phase,
        bool required,
        List<string> warnings,
        CancellationToken ct)
    {
        // Empty or blank DDL means this phase has nothing for the table, so no command is sent.
        var ddl = writer.GenerateDdl(table.Target, phase);
        if (string.IsNullOrWhiteSpace(ddl))
        {
            return;
        }

        try
        {
            await writer.ExecuteAsync(ddl, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            var message = $"{PhaseLabel(phase)} de {table.Target.QualifiedName} falló: {ex.Message}";
            if (required)
            {
                // The original exception is kept as the inner exception of the MigrationException.
                throw new MigrationException(message + " Revise los permisos del usuario de destino y el DDL generado.", ex);
            }

            // Optional phases record the failure as both a run warning and a logged warning.
            warnings.Add(message);
            _logger.LogWarning("{Mensaje}", message);
        }
    }

    /// <summary>
    /// Any phase without a label falls back to its enum name.
    /// </summary>
    private static string PhaseLabel(DdlPhase phase) => phase switch
    {
        DdlPhase.DropExisting => "Eliminar la tabla existente",
        DdlPhase.Tables => "Crear la tabla",
        DdlPhase.Indexes => "Crear los índices",
        DdlPhase.ForeignKeys => "Crear las llaves foráneas",
        DdlPhase.Sequences => "Ajustar identity/secuencias",
        _ => phase.ToString(),
    };

    private async Task EnsureConnectionAsync(
        IDbProvider provider,
        ConnectionSettings settings,
        string role,
        CancellationToken ct)
    {
        // The driver is checked before the connection, so a missing driver yields install
        // instructions instead of a connection error.
        var driver = await provider.CheckDriverAsync(ct).ConfigureAwait(false);
        if (!driver.IsAvailable)
        {
            throw new MigrationException(
                $"No se encontró el driver de {provider.DisplayName} para el {role}: {driver.Message} {driver.InstallInstructions}".Trim());
        }

        var test = await provider.TestConnectionAsync(settings, ct).ConfigureAwait(false);
        if (!test.Success)
        {
            throw new MigrationException($"No se pudo conectar al {role} ({provider.DisplayName}): {test.Message}");
        }

        _logger.LogInformation("Conexión de {Rol} correcta: {Mensaje}", role, test.Message);
    }

    private static void EnsurePlatform(IDbProvider provider, string role)
    {
        // The error includes the OS description so the user sees which system lacks support.
        if (!ProviderRegistry.IsSupportedOnCurrentPlatform(provider))
        {
            throw new MigrationException(
                $"{provider.DisplayName} ({role}) no está disponible en este sistema ({System.Runtime.InteropServices.RuntimeInformation.OSDescription}).");
        }
    }

    private static void ValidateOptions(MigrationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Zero or negative values are rejected; a batch size of 1 is allowed.
        if (options.BatchSize < 1)
        {
            throw new MigrationException("El tamaño de lote debe ser mayor que cero.");
        }

        if (options.MaxParallelTables < 1)
        {
            throw new MigrationException("La cantidad de tablas en paralelo debe ser mayor que cero.");
        }
    }

    private static List<TableModel> FilterTables(SchemaModel schema, IReadOnlyCollection<string> include, List<string> warnings)
    {
        // Null or empty include copies every table into a new list.
        if (include is null || include.Count == 0)
        {
            return [.. schema.Tables];
        }

        // TryAdd keeps the first table for a repeated name, for example the same table name in two
        // schemas in all-schemas mode.
        var byName = new Dictionary<string, TableModel>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in schema.Tables)
        {
            byName.TryAdd(table.Name, table);
        }

        var selected = new List<TableModel>();
        // Names are trimmed, blanks dropped and duplicates removed ignoring case: [" Clientes",
        // "clientes", ""] looks up only "Clientes".
        foreach (var name in include.Select(n => n.Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (byName.TryGetValue(name, out var table))
            {
                selected.Add(table);
            }
            else
            {
                // Missing names only produce warnings; an empty selection is handled by
                // CreatePlan.
                warnings.Add($"La tabla '{name}' no existe en el esquema {schema.Name} del origen; se omite.");
            }
        }

        return selected;
    }

    /// <summary>
    /// Mutable per-table record written by that table's copy task and later read by validation and
    /// the report.
    /// </summary>
    private sealed class TableRunState(TableMapping mapping, int maxStoredRejected)
    {
        public TableMapping Mapping { get; } = mapping;
        public long RowsRead { get; set; }
        public long RowsCopied { get; set; }
        public long Rejected { get; private set; }
        /// <summary>
        /// Counts only destination rejects, checked against MaxTargetRejectionsPerTable; Rejected
        /// counts both conversion and destination rejects.
        /// </summary>
        public long TargetRejected { get; set; }
        public TableStatus Status { get; set; }
        public string? Error { get; set; }
        public TimeSpan Duration { get; set; }
        public TableValidation? Validation { get; set; }
        public List<RejectedRow> RejectedRows { get; } = [];
        private readonly int _maxStored = maxStoredRejected;

        public void Reject(long position, object?[] values, IReadOnlyList<ColumnModel> columns, IReadOnlyList<string> primaryKey, RowIssue issue)
        {
            // The counter always grows, but storage is capped: with a cap of 100 and 250 rejects,
            // Rejected is 250 and 100 rows are stored.
            Rejected++;
            if (RejectedRows.Count >= _maxStored)
            {
                return;
            }

            var described = new Dictionary<string, string?>(columns.Count, StringComparer.OrdinalIgnoreCase);
            // Pairs columns and values up to the shorter of the two lists.
            for (var i = 0; i < columns.Count && i < values.Length; i++)
            {
                described[columns[i].Name] = Describe(values[i]);
            }

            // Builds a key such as "Id=42, Linea=3"; a null value shows NULL and a key column with
            // no value shows "?".
            var key = primaryKey.Count == 0
                ? null
                : string.Join(", ", primaryKey.Select(k => k + "=" + (described.TryGetValue(k, out var v) ? v ?? "NULL" : "?")));

            // An empty issue column is stored as null so the row is not tied to a column.
            RejectedRows.Add(new RejectedRow(
                Mapping.Source.QualifiedName,
                position,
                key,
                described,
                string.IsNullOrEmpty(issue.Column) ? null : issue.Column,
                issue.Reason,
                issue.Suggestion,
                issue.SuggestedTarget));
        }

        /// <summary>
        /// Byte arrays show at most 32 bytes in hex plus their length, strings over 200 characters
        /// are cut with "…", and formattable values use invariant culture.
        /// </summary>
        private static string? Describe(object? value) => value switch
        {
            null or DBNull => null,
            byte[] bytes => $"0x{Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, 32))}{(bytes.Length > 32 ? "…" : string.Empty)} ({bytes.Length} bytes)",
            string s when s.Length > 200 => s[..200] + "…",
            IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString(),
        };
    }
}
