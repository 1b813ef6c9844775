/*
 * Streams rows from an IDataReader into a DB2 LUW table over a connection opened for each call,
 * and leaves batching to the shared parameterized insert helper. The options choose unnamed
 * positional markers with no prefix, cap parameters and rows per statement, pass every value
 * through ToDb2 and set parameter types through ParameterTyping with booleans sent as 16-bit
 * integers. Driver errors are rewrapped with the table's qualified name, and the connection is
 * disposed on every exit path.
 */
using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Db2Common;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>DB2 LUW bulk insert with positional parameters and conversions not accepted by the driver.</summary>
internal sealed class Db2LuwBulkWriter : IBulkWriter
{
    private readonly ConnectionSettings _settings;

    private readonly Db2Dialect _dialect;

    /// <summary>Creates the writer.</summary>
    public Db2LuwBulkWriter(ConnectionSettings settings, Db2Dialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <inheritdoc />
    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions o, IProgress<long> progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);
        var connection = await Db2LuwConnectionFactory.OpenAsync(_settings, ct).ConfigureAwait(false);
        try
        {
            var rows = await ParameterizedBatchInsert.WriteAsync(connection, target, _dialect, source, progress, new BatchInsertOptions
            {
                PositionalMarkers = true,
                ParameterPrefix = string.Empty,
                MaxParameters = 2000,
                MaxRowsPerStatement = 500,
                MapValue = ToDb2,
                ConfigureParameter = (p, c) => ParameterTyping.Configure(p, c, booleanAsInt16: true)
            }, ct).ConfigureAwait(false);
            return new BulkResult(rows);
        }
        catch (DbException ex)
        {
            // Only DbException is wrapped, and the original stays as InnerException; cancellation
            // and other exceptions propagate unchanged.
            throw new InvalidOperationException($"DB2 rechazó el lote de {target.QualifiedName}: {ex.Message}", ex);
        }
        finally
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A null value matches no type pattern and passes through unchanged. A DateTimeOffset keeps
    /// its instant but loses its offset, so 10:00 +02:00 becomes an 08:00 UTC DateTime. A DateOnly
    /// becomes midnight of that day, and a Guid becomes its 36-character hyphenated text.
    /// </summary>
    internal static object ToDb2(ColumnModel column, object value) => value switch
    {
        bool b => (short)(b ? 1 : 0),
        Guid g => g.ToString("D"),
        DateTimeOffset o => o.UtcDateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => t.ToTimeSpan(),
        _ => value
    };
}
