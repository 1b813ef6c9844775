using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.ActianZen;

/// <summary>
/// Inserta filas en Zen por lotes y refleja columna a columna el tipo del destino en cada parámetro.
/// </summary>
/// <remarks>
/// Se apoya en <see cref="ParameterizedBatchInsert"/>, con una fila por sentencia INSERT.
/// </remarks>
internal sealed class ZenBulkWriter(ConnectionSettings settings, ActianZenDialect dialect) : IBulkWriter
{
    /// <summary>Inserta filas en Zen por lotes reflejando el tipo del destino en cada parámetro.</summary>
    /// <param name="target">Tabla de destino cuyas columnas determinan el orden de los valores a insertar.</param>
    /// <param name="source">Fuente de filas por índice (típicamente <see cref="ZenRowReader"/>).</param>
    /// <param name="o">Opciones de lote; <c>NotifyAfter</c> marca cada cuántas filas se informa el progreso.</param>
    /// <param name="progress">Recibe el número de filas escritas.</param>
    /// <param name="ct">Cancelación de la conexión y de la inserción.</param>
    /// <returns>Resultado con el número total de filas escritas.</returns>
    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions o, 
        IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        // Each WriteAsync call uses its own connection, disposed once all rows are written or on
        // failure.
        await using OdbcConnection connection = await OdbcSupport.OpenAsync(ZenConnectionFactory.BuildConnectionString(settings), ct);
        try
        {
            long written = await ParameterizedBatchInsert.WriteAsync(
                connection, target, dialect, source, progress,
                new BatchInsertOptions
                {
                    PositionalMarkers = true,
                    ParameterPrefix = string.Empty, // los marcadores nativos son '?'
                    // Una fila por sentencia INSERT.
                    MaxRowsPerStatement = 1,
                    QualifyWithSchema = false,    // sin calificar con el esquema
                    ProgressEvery = Math.Max(1, o.NotifyAfter),
                    MapValue = ToZen,
                    ConfigureParameter = Configure
                }, ct);

            return new BulkResult(written);
        }
        catch (OdbcException ex)
        {
            // Only ODBC errors are wrapped, with the table name added and the original kept as the
            // inner exception. Any other exception propagates unchanged.
            throw new InvalidOperationException(
                $"Zen rechazó el lote de {target.Name}: {OdbcSupport.Describe(ex)}", ex);
        }
    }

    /// <summary>
    /// Ajusta el tipo del parámetro en la conexión ODBC de Zen al de la columna de destino.
    /// </summary>
    /// <param name="parameter">Parámetro recién creado por la conexión.</param>
    /// <param name="column">Columna de destino, cuyo tipo canónico guía el tipo del parámetro.</param>
    /// <remarks>
    /// Las columnas <c>Guid</c> se envían como <see cref="DbType.Guid"/>; el resto se tipa con
    /// <see cref="ParameterTyping"/>.
    /// </remarks>
    internal static void Configure(DbParameter parameter, ColumnModel column)
    {
        // Guid is handled before the generic typing so that ParameterTyping never sees it.
        if (column.Type == CanonicalType.Guid)
        {
            parameter.DbType = DbType.Guid;
            return;
        }

        ParameterTyping.Configure(parameter, column, false, false);
    }

    /// <summary>
    /// Normaliza un valor CLR antes de enviarlo a Zen mediante ODBC: <c>DateTimeOffset</c> y <c>DateOnly</c>
    /// se traducen a fecha y hora, y <c>TimeOnly</c> se envía como duración.
    /// </summary>
    /// <param name="column">Columna de destino (no se usa).</param>
    /// <param name="value">Valor recibido, ya normalizado a CLR por el lector.</param>
    /// <returns>El valor convertido o el mismo si no requería transformación.</returns>
    internal static object ToZen(ColumnModel column, object value)
    {
        // DateTimeOffset is converted to UTC and the offset is dropped, e.g. 10:00 +02:00 becomes
        // 08:00. DateOnly becomes midnight of that day, and TimeOnly becomes a TimeSpan with the
        // same hours, minutes and seconds. Null and every other value pass through unchanged.
        return value switch
        {
            DateTimeOffset offset => offset.UtcDateTime,
            DateOnly date => date.ToDateTime(TimeOnly.MinValue),
            TimeOnly time => time.ToTimeSpan(),
            _ => value
        };
    }
}
