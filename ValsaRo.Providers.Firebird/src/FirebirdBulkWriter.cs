using System.Data;
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Firebird;

/// <summary>
/// Escritor masivo Firebird basado en INSERT parametrizados, una fila por
/// sentencia, mediante <see cref="ParameterizedBatchInsert"/>.
/// </summary>
internal sealed class FirebirdBulkWriter : IBulkWriter
{
    private readonly ConnectionSettings _settings;
    private readonly FirebirdDialect _dialect;

    public FirebirdBulkWriter(ConnectionSettings settings, FirebirdDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <inheritdoc />
    public async Task<BulkResult> WriteAsync(
        TableModel target,
        IDataReader source,
        BulkOptions options,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        await using var connection = await FirebirdConnectionFactory
            .OpenAsync(_settings, requireWrite: false, ct)
            .ConfigureAwait(false);

        // Only FbException is wrapped, and cancellation and other errors pass through unchanged.
        // Math.Max keeps ProgressEvery at least 1 when NotifyAfter is 0 or negative.
        try
        {
            // MaxRowsPerStatement fijado a 1: Firebird no admite INSERT con
            // varias filas en VALUES, así que cada sentencia inserta una fila.
            var count = await ParameterizedBatchInsert
                .WriteAsync(
                    connection,
                    target,
                    _dialect,
                    source,
                    progress,
                    new BatchInsertOptions
                    {
                        MaxRowsPerStatement = 1,
                        QualifyWithSchema = false,
                        ProgressEvery = Math.Max(1, options.NotifyAfter),
                        MapValue = ToFirebird,
                        ConfigureParameter = (p, c) => ParameterTyping.Configure(p, c),
                    }, ct)
                .ConfigureAwait(false);

            // The count is the row total returned by the batch insert.
            return new BulkResult(count);
        }
        catch (FbException e)
        {
            // El error del motor se envuelve con el nombre de la tabla.
            throw new InvalidOperationException(
                "Firebird rechazó el lote de " + target.Name + ": " + e.Message,
                e);
        }
    }

    /// <summary>
    /// Normaliza los tipos .NET a lo que el cliente acepta: Guid viaja como su
    /// representación con guiones, DateTimeOffset como su instante en UTC,
    /// DateOnly como DateTime a medianoche y TimeOnly como TimeSpan.
    /// </summary>
    internal static object? ToFirebird(ColumnModel column, object? value) => value switch
    {
        Guid g => g.ToString("D"),
        DateTimeOffset o => o.UtcDateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => t.ToTimeSpan(),
        _ => value,
    };
}
