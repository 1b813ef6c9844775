using System.Data;
using System.Data.Common;
using System.Text;

namespace ValsaRo.Abstractions.Helpers;

/// <summary>Opciones de <see cref="ParameterizedBatchInsert.WriteAsync"/> (valor inmutable compartible).</summary>
public sealed record BatchInsertOptions
{
    /// <summary>Marcador de parámetro por secuencia (SQL Server/MySQL <c>"@"</c>, Oracle <c>":"</c>); ignorado con <see cref="PositionalMarkers"/>.</summary>
    public string ParameterPrefix { get; init; } = "@";

    /// <summary>Límite de parámetros por comando (el multi-row emite muchas filas por comando, hasta este tope).</summary>
    public int MaxParameters { get; init; } = 2000;

    /// <summary>Tope de filas por comando en el modo multi-row (acota el tamaño de cada sentencia).</summary>
    public int MaxRowsPerStatement { get; init; } = 500;

    /// <summary>Parámetros anónimos <c>?</c> posicionales (ODBC) en lugar de marcadores con nombre.</summary>
    public bool PositionalMarkers { get; init; }

    /// <summary>Sustituto del valor del origen antes de vincularlo como parámetro.</summary>
    public Func<ColumnModel, object?, object?>? MapValue { get; init; }

    /// <summary>
    /// Ajuste del parámetro según la columna destino (tamaño/precisión del tipo, por
    /// ejemplo).
    /// </summary>
    public Action<DbParameter, ColumnModel>? ConfigureParameter { get; init; }

    /// <summary>Reporta progreso cada N filas escritas.</summary>
    public int ProgressEvery { get; init; } = 1000;

    /// <summary>Prefija la tabla destino con <c>schema.tabla</c>.</summary>
    public bool QualifyWithSchema { get; init; } = true;

    /// <summary>Ignora el <see cref="OverflowException"/> del conteo de filas afectadas al ejecutar un comando.</summary>
    public bool IgnoreRowCountOverflow { get; init; }
}

/// <summary>
/// Escritura de filas por SQL parametrizado (<c>INSERT ... VALUES (...)</c>) dentro de
/// una transacción sobre <c>DbConnection</c>/<c>DbTransaction</c>/<c>DbCommand</c> genéricos.
/// </summary>
public static class ParameterizedBatchInsert
{
    /// <summary>
    /// The other BatchInsertOptions members keep their defaults, for example schema-qualified names
    /// and the 500-row cap.
    /// </summary>
    public static Task<long> WriteAsync(
        DbConnection connection,
        TableModel target,
        IDialect dialect,
        IDataReader source,
        IProgress<long>? progress,
        CancellationToken ct,
        string parameterPrefix = "@",
        int maxParameters = 2000,
        Func<ColumnModel, object?, object?>? mapValue = null) =>
        WriteAsync(connection, target, dialect, source, progress,
            new BatchInsertOptions
            {
                ParameterPrefix = parameterPrefix,
                MaxParameters = maxParameters,
                MapValue = mapValue,
            }, ct);

    public static async Task<long> WriteAsync(
        DbConnection connection,
        TableModel target,
        IDialect dialect,
        IDataReader source,
        IProgress<long>? progress,
        BatchInsertOptions options,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(dialect);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        // 1 selects the single reused command; anything larger selects multi-row statements.
        var rowsPerStatement = RowsPerStatement(target.Columns.Count, options);

        // All rows go into one transaction. If anything throws, CommitAsync is skipped and the
        // transaction is disposed uncommitted.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        var written = rowsPerStatement == 1
            ? await WritePreparedAsync(connection, transaction, target, dialect, source, progress, options, ct)
            : await WriteMultiRowAsync(connection, transaction, target, dialect, source, progress, options, rowsPerStatement, ct);
        await transaction.CommitAsync(ct);
        return written;
    }

    /// <summary>
    /// The OverflowException is swallowed only when the option asks for it; every other failure
    /// propagates.
    /// </summary>
    private static async Task ExecuteAsync(DbCommand command, BatchInsertOptions options, CancellationToken ct)
    {
        try
        {
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (OverflowException) when (options.IgnoreRowCountOverflow)
        {
        }
    }

    /// <summary>
    /// Example with MaxParameters 2000: 7 columns give 285 rows, 3 columns give 666 and are capped
    /// to 500, and 2500 columns give 0 and are raised to 1. Zero columns count as one.
    /// </summary>
    internal static int RowsPerStatement(int columnCount, BatchInsertOptions options) =>
        Math.Clamp(
            options.MaxParameters / Math.Max(1, columnCount), 1, Math.Max(1, options.MaxRowsPerStatement));

    /// <summary>SQL del <c>INSERT</c> con <paramref name="rows"/> tuplas de marcadores (<c>?</c> posicionales o <c>{prefijo}p{n}</c> con nombre, el índice corre por fila Y por columna).</summary>
    internal static string BuildInsert(TableModel target, IDialect dialect, int rows, BatchInsertOptions options)
    {
        var sql = new StringBuilder(InsertPrefix(target, dialect, options.QualifyWithSchema));
        // The counter runs across rows, so row r, column c is p(r*columns+c). With 3 columns, the
        // second row uses p3, p4 and p5. FlushAsync must name its parameters with the same
        // counter.
        var index = 0;
        for (var row = 0; row < rows; row++)
        {
            sql.Append(row == 0 ? "(" : ", (");
            for (var col = 0; col < target.Columns.Count; col++)
            {
                sql.Append(col == 0 ? string.Empty : ", ")
                    .Append(options.PositionalMarkers ? "?" : options.ParameterPrefix + "p" + index);
                index++;
            }
            sql.Append(')');
        }
        return sql.ToString();
    }

    private static string InsertPrefix(TableModel target, IDialect dialect, bool qualify)
    {
        // target.Columns fixes the column order. Source values are read by position, so the
        // source's column order must match it.
        var columns = string.Join(", ", target.Columns.Select(c => dialect.QuoteIdentifier(c.Name)));
        return $"INSERT INTO " +
            $"{(qualify ? dialect.QuoteIdentifier(target.Schema) + "." : string.Empty)}" +
            $"{dialect.QuoteIdentifier(target.Name)} ({columns}) VALUES ";
    }

    // Varias filas por comando: los marcadores con nombre se numeran en orden de
    // aparición, por fila y por columna.
    private static async Task<long> WriteMultiRowAsync(
        DbConnection connection,
        DbTransaction transaction,
        TableModel target,
        IDialect dialect,
        IDataReader source,
        IProgress<long>? progress,
        BatchInsertOptions options,
        int rowsPerStatement,
        CancellationToken ct)
    {
        var columns = target.Columns;
        var pending = new List<object?[]>(rowsPerStatement);
        var written = 0L;

        async Task FlushAsync()
        {
            if (pending.Count == 0)
            {
                return;
            }
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // 0 removes the command time limit in ADO.NET, so large statements are not cut off.
            command.CommandTimeout = 0;
            // Built on each flush because the last batch may hold fewer rows than
            // rowsPerStatement.
            command.CommandText = BuildInsert(target, dialect, pending.Count, options);
            var index = 0;
            foreach (var data in pending)
            {
                for (var col = 0; col < columns.Count; col++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = options.ParameterPrefix + "p" + index++;
                    // Runs before Value is assigned, so type and size settings are already in
                    // place when the value binds.
                    options.ConfigureParameter?.Invoke(parameter, columns[col]);
                    parameter.Value = Prepare(data[col], columns[col], options);
                    command.Parameters.Add(parameter);
                }
            }
            await ExecuteAsync(command, options, ct);
            written += pending.Count;
            pending.Clear();
            // Progress here follows each flushed statement; ProgressEvery is not used in this
            // path.
            progress?.Report(written);
        }

        while (await ReadAsync(source, ct))
        {
            // A new array for each row, because pending keeps references until the flush; reusing
            // one array would overwrite the rows already queued.
            var data = new object?[columns.Count];
            source.GetValues(data);
            pending.Add(data);
            if (pending.Count >= rowsPerStatement)
            {
                await FlushAsync();
            }
        }

        // Writes the final partial batch; an empty batch returns at once.
        await FlushAsync();
        return written;
    }

    private static async Task<long> WritePreparedAsync(
        DbConnection connection,
        DbTransaction transaction,
        TableModel target,
        IDialect dialect,
        IDataReader source,
        IProgress<long>? progress,
        BatchInsertOptions options,
        CancellationToken ct)
    {
        var columns = target.Columns;

        // Un único comando reutilizado para todas las filas: solo cambian los valores
        // de los parámetros.
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = 0;
        command.CommandText = BuildInsert(target, dialect, 1, options);
        for (var col = 0; col < columns.Count; col++)
        {
            var parameter = command.CreateParameter();
            // With a single row, the marker index equals the column index, matching BuildInsert
            // with rows = 1.
            parameter.ParameterName = options.ParameterPrefix + "p" + col;
            options.ConfigureParameter?.Invoke(parameter, columns[col]);
            command.Parameters.Add(parameter);
        }

        var values = new object?[columns.Count];
        var written = 0L;
        // A ProgressEvery of zero or less is treated as 1.
        var every = Math.Max(1, options.ProgressEvery);
        while (await ReadAsync(source, ct))
        {
            // This buffer can be reused because its values are copied into parameters before the
            // next read.
            source.GetValues(values);
            for (var col = 0; col < columns.Count; col++)
            {
                command.Parameters[col].Value = Prepare(values[col], columns[col], options);
            }
            await ExecuteAsync(command, options, ct);
            // With every = 1000 and 2500 rows, it reports 1000 and 2000, then 2500 after the loop.
            if (++written % every == 0)
            {
                progress?.Report(written);
            }
        }

        // Always reports the final total, even for zero rows, and may repeat a count already
        // reported.
        progress?.Report(written);
        return written;
    }

    /// <summary>
    /// Null and DBNull become DBNull before mapping, so MapValue only ever sees non-null values.
    /// </summary>
    private static object? Prepare(object? value, ColumnModel column, BatchInsertOptions options) =>
        value is null or DBNull
            ? DBNull.Value
            : options.MapValue is null ? value : options.MapValue(column, value);

    /// <summary>
    /// A reader that is not a DbDataReader reads synchronously, and ct is not checked for it.
    /// </summary>
    private static async Task<bool> ReadAsync(IDataReader source, CancellationToken ct) =>
        source is DbDataReader reader
            ? await reader.ReadAsync(ct)
            : source.Read();
}
