using System.Data;
using NpgsqlTypes;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

/// <summary>
/// Writes rows with a binary COPY. Each call is one COPY, so a failure leaves none of its rows.
/// </summary>
internal sealed class PostgreSqlBulkWriter(ConnectionSettings settings, PostgreSqlDialect dialect) : IBulkWriter
{
    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions options, IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);

        var types = target.Columns.Select(PostgreSqlTypeMapper.DbType).ToArray();
        var copy = "COPY " + dialect.QuoteIdentifier(target.Schema) + "." + dialect.QuoteIdentifier(target.Name)
            + " (" + string.Join(", ", target.Columns.Select(c => dialect.QuoteIdentifier(c.Name)))
            + ") FROM STDIN (FORMAT BINARY)";
        // NotifyAfter of 0 or less reports after every row.
        var every = Math.Max(1, options.NotifyAfter);

        await using var connection = await PostgreSqlConnectionFactory.OpenForWriteAsync(settings, ct);
        await using var importer = await connection.BeginBinaryImportAsync(copy, ct);
        long rows = 0;
        while (source.Read())
        {
            await importer.StartRowAsync(ct);
            for (var i = 0; i < types.Length; i++)
            {
                var value = source.GetValue(i);
                if (value is null or DBNull)
                    await importer.WriteNullAsync(ct);
                else
                    await importer.WriteAsync(ToNpgsql(value, types[i]), types[i], ct);
            }

            if (++rows % every == 0)
                progress?.Report(rows);
        }

        // Without Complete the COPY is rolled back when the importer is disposed.
        await importer.CompleteAsync(ct);
        progress?.Report(rows);
        return new BulkResult(rows);
    }

    /// <summary>
    /// Npgsql takes timestamp only from a non-UTC DateTime and timestamptz only at offset 0.
    /// </summary>
    private static object ToNpgsql(object value, NpgsqlDbType type) => value switch
    {
        DateTime time when type == NpgsqlDbType.Timestamp => DateTime.SpecifyKind(time, DateTimeKind.Unspecified),
        DateTimeOffset offset => offset.ToUniversalTime(),
        _ => value,
    };
}
