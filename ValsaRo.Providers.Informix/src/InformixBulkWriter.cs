using System.Data;
using System.Data.Odbc;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Informix;

/// <summary>
/// Inserta filas en Informix con <see cref="ParameterizedBatchInsert"/>: marcadores <c>?</c> posicionales y
/// una fila por sentencia INSERT, porque Informix no admite varias filas en un VALUES.
/// </summary>
internal sealed class InformixBulkWriter(ConnectionSettings settings, InformixDialect dialect) : IBulkWriter
{
    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions o,
        IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        // Each call uses its own connection, disposed once all rows are written or on failure.
        await using OdbcConnection connection = await OdbcSupport.OpenAsync(InformixConnectionFactory.BuildConnectionString(settings), ct);
        try
        {
            // The table stays qualified with its owner, as InformixSchemaWriter creates it.
            long written = await ParameterizedBatchInsert.WriteAsync(
                connection, target, dialect, source, progress,
                new BatchInsertOptions
                {
                    PositionalMarkers = true,
                    ParameterPrefix = string.Empty,
                    MaxRowsPerStatement = 1,
                    ProgressEvery = Math.Max(1, o.NotifyAfter),
                    MapValue = ToInformix,
                    ConfigureParameter = (p, c) => ParameterTyping.Configure(p, c)
                }, ct);

            return new BulkResult(written);
        }
        catch (OdbcException ex)
        {
            // Only ODBC errors are wrapped, with the table name; the original stays as inner exception.
            throw new InvalidOperationException(
                $"Informix rechazó el lote de {target.QualifiedName}: {OdbcSupport.Describe(ex)}", ex);
        }
    }

    /// <summary>
    /// A Guid goes as its 36-character text (the column is CHAR(36)), a DateTimeOffset as its UTC
    /// time (DATETIME keeps no offset), DateOnly as midnight and TimeOnly as a TimeSpan. Other values
    /// pass through unchanged.
    /// </summary>
    internal static object? ToInformix(ColumnModel column, object? value) => value switch
    {
        Guid g => g.ToString("D"),
        DateTimeOffset offset => offset.UtcDateTime,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        TimeOnly time => time.ToTimeSpan(),
        _ => value
    };
}
