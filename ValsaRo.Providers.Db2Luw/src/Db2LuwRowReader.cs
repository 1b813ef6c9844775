/*
 * Opens a streaming read of one DB2 LUW table: a connection opened for each call runs a generated
 * SELECT, and CommandBehavior.CloseConnection gives that connection to the returned reader, so
 * disposing the reader closes it. Column expressions convert DECFLOAT to DOUBLE and XML to CLOB
 * text while keeping the original column names.
 */
using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Db2Common;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>Reads rows from DB2 LUW, casting DECFLOAT columns and serializing XML columns.</summary>
internal sealed class Db2LuwRowReader : IRowReader
{
    private readonly ConnectionSettings _settings;

    private readonly Db2Dialect _dialect;

    /// <summary>Creates the reader.</summary>
    public Db2LuwRowReader(ConnectionSettings settings, Db2Dialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <inheritdoc />
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        var connection = await Db2LuwConnectionFactory.OpenAsync(_settings, ct).ConfigureAwait(false);
        try
        {
            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(t, where);
            // Zero lets the read run without a command timeout.
            command.CommandTimeout = 0;
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct).ConfigureAwait(false);
        }
        catch
        {
            // This is reached only when no reader was returned, so nothing else would close the
            // connection.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        var columns = string.Join(", ", t.Columns.Select(ColumnExpression));
        var sql = $"SELECT {columns} FROM {_dialect.QuoteIdentifier(t.Schema)}.{_dialect.QuoteIdentifier(t.Name)}";
        if (!string.IsNullOrWhiteSpace(where))
        {
            // The filter is appended as given; a null, empty or whitespace-only filter adds no
            // WHERE clause.
            sql += $" WHERE {where}";
        }

        return sql + " FOR READ ONLY";
    }

    private string ColumnExpression(ColumnModel c)
    {
        var quoted = _dialect.QuoteIdentifier(c.Name);
        var native = c.SourceNativeType.ToUpperInvariant();
        // The prefix match runs on the upper-cased type, so DECFLOAT(16) and decfloat(34) both
        // take the cast, and the AS alias keeps the name callers look up.
        if (native.StartsWith("DECFLOAT", StringComparison.Ordinal))
        {
            return $"CAST({quoted} AS DOUBLE) AS {quoted}";
        }

        return native.StartsWith("XML", StringComparison.Ordinal) ? $"XMLSERIALIZE({quoted} AS CLOB(1G)) AS {quoted}" : quoted;
    }
}
