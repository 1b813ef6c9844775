using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Sqlite;

/// <summary>
/// Writes rows to SQLite one parameterized row at a time under a per-database write gate.
/// </summary>
internal sealed class SqliteBulkWriter : IBulkWriter
{
    /// <summary>
    /// Static, so all writers and schema writers share one semaphore per lock key, each allowing
    /// one holder at a time; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    private ConnectionSettings _settings;
    private SqliteDialect _dialect;

    /// <summary>
    /// Initializes a SQLite bulk writer.
    /// </summary>
    /// <param name="settings">Destination settings.</param>
    /// <param name="dialect">SQLite dialect.</param>
    public SqliteBulkWriter(ConnectionSettings settings, SqliteDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <summary>
    /// Gets the per-database write gate.
    /// </summary>
    /// <param name="s">Connection settings.</param>
    /// <returns>A semaphore.</returns>
    public static SemaphoreSlim Gate(ConnectionSettings s)
    { return Gates.GetOrAdd(SqliteConnectionFactory.LockKey(s), _ => new SemaphoreSlim(1, 1)); }

    /// <summary>
    /// Writes rows into a table.
    /// </summary>
    /// <param name="target">Target table.</param>
    /// <param name="source">Source rows.</param>
    /// <param name="o">Bulk options.</param>
    /// <param name="progress">Progress reporter.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Rows written.</returns>
    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions o, IProgress<long> progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        var gate = Gate(_settings);
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // take.
        await gate.WaitAsync(ct);
        try
        {
            await using var connection = SqliteConnectionFactory.Create(_settings, SqliteOpenMode.ReadWriteCreate);
            await connection.OpenAsync(ct);
            // Each statement inserts one row, without a schema prefix. ProgressEvery is at least
            // 1, so a NotifyAfter of 0 or less reports after every row.
            var rows = await ParameterizedBatchInsert.WriteAsync(connection, target, _dialect, source, progress, new BatchInsertOptions
            {
                MaxRowsPerStatement = 1,
                QualifyWithSchema = false,
                ProgressEvery = Math.Max(1, o.NotifyAfter),
                MapValue = ToSqlite
            }, ct);
            return new BulkResult(rows);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Converts values into forms SQLite stores: Guids as 36-character hyphenated text, dates as
    /// "yyyy-MM-dd", times as TimeSpan. Whole decimals within long range become long, so 42.0m
    /// gives 42; 1.5m, and whole values beyond long range, stay decimal.
    /// </summary>
    internal static object? ToSqlite(ColumnModel column, object? value)
    {
        return value switch
        {
            Guid id              => id.ToString("D"),
            DateTime time        => column.Type == CanonicalType.Date
                                        ? time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                                        : time,
            DateOnly day         => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            TimeOnly time        => time.ToTimeSpan(),
            decimal number
                when number == decimal.Truncate(number)
                  && number >= long.MinValue
                  && number <= long.MaxValue
                                  => (long)number,
            _                    => value
        };
    }
}
