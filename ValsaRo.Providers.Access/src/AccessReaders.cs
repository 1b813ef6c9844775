/*
 * Reads rows from an Access table and writes rows into one over ODBC, building each connection
 * string from the same settings. The reader builds a SELECT over the model's columns and hands
 * back a data reader that owns its connection. The writer first runs
 * AccessConnectionFactory.CreateDatabase, then sends rows to ParameterizedBatchInsert one at a
 * time. ToAccess converts each value before it is bound: longs become decimals, GUIDs become
 * strings, nullable booleans become 0 or 1 shorts, and date and time values become
 * second-truncated DateTimes. Configure then sets a matching type on each parameter.
 */
using System.Data;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Access;

/// <summary>Lee filas de una tabla Access vía ODBC (tipos CLR estándar).</summary>
internal sealed class AccessRowReader(ConnectionSettings settings, AccessDialect dialect) : IRowReader
{
    /// <summary>
    /// Because the reader is opened with CommandBehavior.CloseConnection, disposing it also closes
    /// the connection, so the caller must dispose the reader.
    /// </summary>
    public async Task<System.Data.Common.DbDataReader> OpenAsync(
        TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        var cs = AccessConnectionFactory.BuildConnectionString(settings);
        var connection = await OdbcSupport.OpenAsync(cs, ct);
        // Until the reader is returned, nothing else holds the connection, so the catch block
        // disposes it before rethrowing.
        try
        {
            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(t, where);
            // In ADO.NET a timeout of 0 means no limit, so long reads of large tables are not cut
            // off.
            command.CommandTimeout = 0;
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        var select = "SELECT " + string.Join(", ", t.Columns.Select(c => dialect.QuoteIdentifier(c.Name)))
                     + " FROM " + dialect.QuoteIdentifier(t.Name);
        // The filter is added exactly as given, and a null or blank filter adds no WHERE clause;
        // with columns A and B in table T the result is SELECT A, B FROM T, each name quoted by
        // the dialect.
        return string.IsNullOrWhiteSpace(where) ? select : select + " WHERE " + where;
    }
}

/// <summary>
/// Escribe lotes con parámetros posicionales <c>?</c> y tipos explícitos.
/// Columnas binarias y de texto largo se tipan con OdbcType; enteros largos y
/// decimales se envían como Decimal. Una fila por sentencia.
/// </summary>
internal sealed class AccessBulkWriter(
    ConnectionSettings settings, AccessDialect dialect) : IBulkWriter
{
    public async Task<BulkResult> WriteAsync(
        TableModel target, IDataReader source, BulkOptions o,
        IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);
        // CreateDatabase is a synchronous call, so it runs on the thread pool.
        await Task.Run(() => AccessConnectionFactory.CreateDatabase(settings), ct);
        var cs = AccessConnectionFactory.BuildConnectionString(settings);
        await using var connection = await OdbcSupport.OpenAsync(cs, ct);
        try
        {
            // With MaxRowsPerStatement set to 1, each statement inserts one row using unprefixed ?
            // markers and a table name with no schema. Math.Max makes a NotifyAfter of zero or
            // less report progress after every row.
            var written = await ParameterizedBatchInsert.WriteAsync(
                connection, target, dialect, source, progress,
                new BatchInsertOptions
                {
                    PositionalMarkers = true,
                    ParameterPrefix = string.Empty,
                    MaxRowsPerStatement = 1,
                    QualifyWithSchema = false,
                    ProgressEvery = Math.Max(1, o.NotifyAfter),
                    MapValue = ToAccess,
                    ConfigureParameter = Configure
                }, ct);
            return new BulkResult(written);
        }
        catch (System.Data.Odbc.OdbcException ex)
        {
            throw new InvalidOperationException(
                "Access rechazó el lote de " + target.Name + ": " + OdbcSupport.Describe(ex), ex);
        }
    }

    /// <summary>Tipado ODBC explícito para que columnas binarias y texto largo graben.</summary>
    internal static void Configure(System.Data.Common.DbParameter parameter, ColumnModel column)
    {
        // Large-object columns are bound as Image when binary and NText otherwise, and they skip
        // the switch below.
        if (parameter is System.Data.Odbc.OdbcParameter odbc
            && ParameterTyping.IsLargeObject(column))
        {
            // Binarios y texto largo: Image/NText.
            odbc.OdbcType = column.Type == CanonicalType.Binary
                ? System.Data.Odbc.OdbcType.Image : System.Data.Odbc.OdbcType.NText;
            return;
        }
        switch (column.Type)
        {
            case CanonicalType.Int64:
                // A precision of 19 with scale 0 holds any long, which matches ToAccess turning
                // long values into decimals.
                parameter.DbType = DbType.Decimal;
                parameter.Precision = 19;
                parameter.Scale = 0;
                break;
            case CanonicalType.Decimal:
                parameter.DbType = DbType.Decimal;
                // A missing precision becomes 18 and is clamped to 1–28, and scale is clamped to
                // 0–precision; for example, 38,30 becomes 28,28, and null,4 becomes 18,4.
                parameter.Precision = (byte)Math.Clamp(column.Precision ?? 18, 1, 28);
                parameter.Scale = (byte)Math.Clamp(column.Scale ?? 0, 0, parameter.Precision);
                break;
            // GUID: cadena.
            case CanonicalType.Guid:
                // ToAccess sends GUIDs as their hyphenated D-format string.
                parameter.DbType = DbType.String;
                break;
            // Fechas/horas contra columnas DATE/TIME: sin decimales.
            case CanonicalType.Date:
            case CanonicalType.Time:
            case CanonicalType.DateTime:
            case CanonicalType.DateTimeOffset:
                // ToAccess has already turned every date and time value into a DateTime, so every
                // case here binds as DateTime.
                parameter.DbType = DbType.DateTime;
                break;
            default:
                ParameterTyping.Configure(parameter, column, column.Nullable, false);
                break;
        }
    }

    /// <summary>Convierte valores CLR a tipos que ACE acepta; fechas y horas a precisión de segundo.</summary>
    internal static object? ToAccess(ColumnModel column, object? value) => value switch
    {
        bool b when column.Nullable => (short)(b ? 1 : 0),
        long i => (decimal)i,
        Guid g => g.ToString("D"),
        DateTimeOffset dto => Seconds(dto.UtcDateTime),
        DateTime dt => Seconds(dt),
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeSpan ts => Seconds(TimeBase.Add(ts)),
        TimeOnly to => Seconds(TimeBase.Add(to.ToTimeSpan())),
        _ => value
    };

    /// <summary>
    /// Time-only values, whether TimeSpan or TimeOnly, are added to this base date, so 01:30 is
    /// sent as 1899-12-30 01:30:00. Seconds drops the sub-second ticks and keeps Kind, so
    /// 12:00:00.75 becomes 12:00:00.
    /// </summary>
    private static readonly DateTime TimeBase = new(1899, 12, 30);

    /// <summary>Trunca el valor a precisión de segundo.</summary>
    private static DateTime Seconds(DateTime value) =>
        new(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
}
