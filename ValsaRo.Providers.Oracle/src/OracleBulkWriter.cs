/*
 * Loads rows from an IDataReader into an Oracle table by array binding. WriteAsync maps each
 * target column to a reader ordinal and fills one buffer per column through ToOracle. FlushAsync
 * then sends each full or final partial batch as a single execution of the positional INSERT from
 * BuildInsert. The transaction opened at the start is committed only after the last batch, and any
 * OracleException is rethrown as InvalidOperationException with the table and error code.
 */
using Oracle.ManagedDataAccess.Client;
using ValsaRo.Abstractions;
using System.Data;
using System.Globalization;

namespace ValsaRo.Providers.Oracle;

internal sealed class OracleBulkWriter : IBulkWriter
{
    private static readonly OracleTypeMapper Types = new();

    private readonly ConnectionSettings _settings;
    private readonly OracleDialect _dialect;

    public OracleBulkWriter(ConnectionSettings settings, OracleDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    public async Task<BulkResult> WriteAsync(
        TableModel target, IDataReader source, BulkOptions o, IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        IReadOnlyList<ColumnModel> columns = target.Columns;
        // The native type names serve twice: they decide the LOB batch limit and they give each
        // parameter its Oracle type.
        string[] natives = columns.Select(Types.ToNative).ToArray();

        // Ordinal falls back to the column's position i when the reader has no column of that
        // name, so a source with other names in the same order still maps.
        int[] ordinals = columns
            .Select((c, i) => Ordinal(source, c.Name, i))
            .ToArray();

        // Con columnas CLOB o BLOB el lote se limita a 500 filas.
        bool hasLob = natives.Any(n => n is "CLOB" or "BLOB");
        // A BatchSize of 10000 gives 500 rows with a CLOB column and 5000 without one; 0 or a
        // negative size becomes 1.
        int rowsPerBatch = Math.Clamp(o.BatchSize, 1, hasLob ? 500 : 5000);

        // Salvo con emptyStrings=Error, una cadena vacía en una columna NOT NULL se carga como espacio.
        bool emptyAsSpace = !string.Equals(_settings.Get("emptyStrings"), "Error", StringComparison.OrdinalIgnoreCase);

        await using OracleConnection connection = await OracleConnectionFactory.OpenAsync(_settings, ct);
        await using OracleTransaction transaction = (OracleTransaction)await connection.BeginTransactionAsync(ct);

        await using OracleCommand command = connection.CreateCommand();
        // Parameters are matched by position to :1..:n, so the p{i} names play no part in binding.
        command.BindByName = false;
        command.CommandTimeout = o.TimeoutSeconds;

        command.CommandText = BuildInsert(target);

        var parameters = new OracleParameter[columns.Count];

        for (int i = 0; i < columns.Count; i++)
        {
            parameters[i] = new OracleParameter(
                    $"p{i}",
                    OracleTypeMapper.ParameterType(columns[i], natives[i]))
            {
                Direction = ParameterDirection.Input
            };

            command.Parameters.Add(parameters[i]);
        }

        // The buffers are indexed as [column][row] and reused for every batch; count is the number
        // of rows filled so far.
        object?[][] buffers = NewBuffers(columns.Count, rowsPerBatch);
        int count = 0;
        long written = 0;

        try
        {
            bool hasRow;

            // After Read returns false the loop runs once more to flush the partial batch. With
            // rowsPerBatch 500 and 1200 rows it flushes at 500, 1000 and then 200. An empty source
            // never flushes and commits 0 rows.
            do
            {
                ct.ThrowIfCancellationRequested();
                hasRow = source.Read();

                if (hasRow)
                {
                    for (int i = 0; i < columns.Count; i++)
                    {
                        object? value = source.IsDBNull(ordinals[i]) ? DBNull.Value : source.GetValue(ordinals[i]);
                        buffers[i][count] = ToOracle(columns[i], value, emptyAsSpace);
                    }

                    count++;
                }

                // A batch is flushed when it is full or when the source is exhausted, but never
                // when it has no rows.
                bool flush = count > 0 && (count == rowsPerBatch || !hasRow);

                if (!flush)
                    continue;

                await FlushAsync(command, parameters, buffers, count, ct);

                written += count;
                // The progress report is the cumulative row count, not the size of the batch.
                progress?.Report(written);
                count = 0;
            }
            while (hasRow);

            await transaction.CommitAsync(ct);
            return new BulkResult(written);
        }
        catch (OracleException ex)
        {
            // El lote oculta la fila concreta: el mensaje nombra la tabla y el código.
            throw new InvalidOperationException(
                $"Oracle rechazó el lote de {target.QualifiedName} (ORA-{ex.Number:00000}): {ex.Message} {OracleConnectionFactory.Hint(ex)}".Trim(), ex);
        }
    }

    /// <summary>
    /// For three columns this yields INSERT INTO "S"."T" (a, b, c) VALUES (:1, :2, :3), with the
    /// names quoted by the dialect.
    /// </summary>
    internal string BuildInsert(TableModel target)
    {
        string columns = string.Join(", ", target.Columns.Select(c => _dialect.QuoteIdentifier(c.Name)));

        // Parámetros posicionales (:1 … :n); BindByName está desactivado.
        string values = string.Join(", ", target.Columns.Select((_, i) =>
                ":" + (i + 1).ToString(CultureInfo.InvariantCulture)));

        return $"INSERT INTO {_dialect.QuoteIdentifier(target.Schema)}.{_dialect.QuoteIdentifier(target.Name)} " +
               $"({columns}) VALUES ({values})";
    }

    /// <summary>
    /// Convierte un valor del origen al que espera el driver en el array ligado.
    /// </summary>
    internal static object? ToOracle(ColumnModel column, object? value, bool emptyAsSpace) => value switch
    {
        DBNull => DBNull.Value,

        // Los booleanos se cargan como 1/0.
        bool b => (short)(b ? 1 : 0),

        // En big-endian, el mismo orden en que el lector los vuelve a convertir en Guid.
        Guid g => g.ToByteArray(bigEndian: true),

        // Oracle guarda '' como NULL: en una columna NOT NULL se sustituye por un espacio.
        string s when s.Length is 0 && !column.Nullable && emptyAsSpace => " ",
        string s when s.Length is 0 => DBNull.Value,

        DateTimeOffset dto => new global::Oracle.ManagedDataAccess.Types.OracleTimeStampTZ(
            dto.DateTime, Offset(dto.Offset)),

        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => t.ToTimeSpan(),

        _ => value
    };

    /// <summary>
    /// Duration drops the sign, which is written separately: an offset of -5:30 becomes "-05:30"
    /// and +2 becomes "+02:00".
    /// </summary>
    private static string Offset(TimeSpan offset) =>
        (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture);

    private static async Task FlushAsync(
        OracleCommand command, OracleParameter[] parameters, object?[][] buffers, int count, CancellationToken ct)
    {
        // ArrayBindCount must equal the length of every bound array.
        command.ArrayBindCount = count;

        for (int i = 0; i < parameters.Length; i++)
        {
            // A full batch binds the buffer itself; a partial one binds a new array of its first
            // count entries, so that stale rows from earlier batches are not sent.
            parameters[i].Value = count == buffers[i].Length ? buffers[i] : buffers[i][..count];
        }

        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Each column gets its own row array, as array binding expects one array per parameter.
    /// </summary>
    private static object?[][] NewBuffers(int columns, int rows)
    {
        var buffers = new object?[columns][];
        for (int i = 0; i < columns; i++) buffers[i] = new object?[rows];
        return buffers;
    }

    private static int Ordinal(IDataReader source, string name, int fallback)
    {
        try { return source.GetOrdinal(name); }
        catch (IndexOutOfRangeException) { return fallback; }
    }
}
