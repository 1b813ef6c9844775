using System.Data;
using System.Data.Common;
using AdoNetCore.AseClient;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Sybase;

/// <summary>
/// Escritura por lotes parametrizados contra Sybase ASE. Como en SQL Server, las
/// columnas identity necesitan <c>SET IDENTITY_INSERT ... ON</c> para aceptar valores
/// explícitos; se activa solo si la tabla destino tiene alguna.
/// </summary>
internal sealed class SybaseBulkWriter : IBulkWriter
{
    private readonly ConnectionSettings _settings;
    private readonly SybaseDialect _dialect;

    public SybaseBulkWriter(ConnectionSettings settings, SybaseDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    public async Task<BulkResult> WriteAsync(
        TableModel target, IDataReader source, BulkOptions options,
        IProgress<long>? progress, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        await using var connection = await SybaseConnectionFactory.OpenAsync(_settings, ct);

        // Both parts are quoted by the dialect, giving the form schema.name.
        var table = _dialect.QuoteIdentifier(target.Schema) + "." + _dialect.QuoteIdentifier(target.Name);
        var identity = target.Columns.Any(c => c.IsIdentity);

        try
        {
        if (identity)
        {
            // Runs on the same connection as the inserts because the setting holds only for that
            // session. It is needed only when some column is identity.
            await ExecuteAsync(connection, $"SET IDENTITY_INSERT {table} ON", ct);
        }

        // One row per INSERT statement, so a failure stops at the row that caused it. A
        // NotifyAfter of 0 or below becomes 1, which reports progress after every row.
        var written = await ParameterizedBatchInsert.WriteAsync(
            connection, target, _dialect, source, progress,
            new BatchInsertOptions
            {
                ParameterPrefix = "@",
                MaxRowsPerStatement = 1,
                ProgressEvery = Math.Max(1, options.NotifyAfter),
                MapValue = ToSybase,
                ConfigureParameter = Configure
            }, ct);

        if (identity)
        {
            await ExecuteAsync(connection, $"SET IDENTITY_INSERT {table} OFF", ct);
        }

        return new BulkResult(written);
        }
        catch (AseException ex)
        {
            throw new InvalidOperationException(
                $"Sybase rechazó el lote de {target.QualifiedName}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Ejecuta un comando auxiliar (no está parametrizado, no entra al MaxRowsPerStatement)
    /// con su propio objeto Command que se libera al terminar.
    /// </summary>
    private static async Task ExecuteAsync(AseConnection connection, string sql, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Tipado explícito de los parámetros según el tipo canónico de la columna; el resto
    /// se delega en <see cref="ParameterTyping"/>.
    /// </summary>
    internal static void Configure(DbParameter parameter, ColumnModel column)
    {
        // Los objetos grandes no se tipan aquí.
        if (ParameterTyping.IsLargeObject(column))
        {
            return;
        }

        switch (column.Type)
        {
            case CanonicalType.DateTime:
            // ToSybase has already turned offsets into UTC DateTime, so a plain DateTime parameter
            // fits.
            case CanonicalType.DateTimeOffset:
                parameter.DbType = DbType.DateTime;
                break;
            case CanonicalType.Guid:
                // ToSybase sends the GUID as 36-character "D" text, for example
                // "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
                parameter.DbType = DbType.AnsiString;
                break;
            default:
                ParameterTyping.Configure(parameter, column, column.Nullable, false);
                break;
        }
    }

    /// <summary>
    /// Conversiones de valores para Sybase ASE: booleanos de columnas anulables como 0/1,
    /// GUID como texto, DateTimeOffset a UTC, DateOnly a DateTime y TimeOnly a TimeSpan.
    /// </summary>
    internal static object ToSybase(ColumnModel column, object value) => value switch
    {
        // Los booleanos de columnas no anulables se pasan sin convertir.
        bool b when column.Nullable => (short)(b ? 1 : 0),
        Guid g => g.ToString("D"),
        DateTimeOffset dto => dto.UtcDateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        TimeOnly t => t.ToTimeSpan(),
        _ => value
    };
}
