using System.Data;
using MySqlConnector;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

/// <summary>
/// Escribe las filas con <see cref="MySqlBulkCopy"/> (LOAD DATA LOCAL INFILE, que el
/// factory habilita con AllowLoadLocalInfile).
/// </summary>
internal sealed class MySqlBulkWriter(ConnectionSettings settings, MySqlDialect dialect) : IBulkWriter
{
    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions options, IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        await using var connection = await MySqlConnectionFactory.OpenAsync(settings, ct);
        var bulk = new MySqlBulkCopy(connection)
        {
            DestinationTableName = dialect.QuoteIdentifier(target.Schema) + "." + dialect.QuoteIdentifier(target.Name),
            BulkCopyTimeout = options.TimeoutSeconds,
            NotifyAfter = options.NotifyAfter,
        };
        // Source ordinals follow the target columns, so each maps to its column by name (the copy
        // quotes the names itself).
        for (var i = 0; i < target.Columns.Count; i++)
            bulk.ColumnMappings.Add(new MySqlBulkCopyColumnMapping(i, target.Columns[i].Name));
        bulk.MySqlRowsCopied += (_, e) => progress?.Report(e.RowsCopied);

        // The copy throws when the server inserts fewer rows than were sent.
        var result = await bulk.WriteToServerAsync(source, ct);
        progress?.Report(result.RowsInserted);
        return new BulkResult(result.RowsInserted);
    }
}
