using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer;

/// <summary>Streams rows from a SQL Server table with a sequential forward-only reader.</summary>
internal sealed class SqlServerRowReader(ConnectionSettings settings, SqlServerDialect dialect) : IRowReader
{
    /// <summary>Opens the source connection and returns an ordered rowset.</summary>
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);

        var connection = SqlServerConnectionFactory.Create(settings);
        try
        {
            await connection.OpenAsync(ct);
            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(t, where);
            // Zero means no command timeout, so a whole-table stream is never cut off by the
            // default 30-second limit.
            command.CommandTimeout = 0;
            SqlServerConnectionFactory.Configure(command, settings);
            // CloseConnection hands the connection to the reader, and disposing the reader closes
            // it. SequentialAccess means the caller must read columns in ordinal order.
            return await command.ExecuteReaderAsync(CommandBehavior.SequentialAccess | CommandBehavior.CloseConnection, ct);
        }
        catch
        {
            // The connection is disposed here only on failure. On success the returned reader owns
            // it.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>Builds the projection and dialect-specific predicate.</summary>
    internal string BuildSelect(TableModel t, string? where)
    {
        var columns = string.Join(", ", t.Columns.Select(ColumnExpression));
        var sql = $"SELECT {columns} FROM {dialect.QuoteIdentifier(t.Schema)}.{dialect.QuoteIdentifier(t.Name)}";
        // The predicate is appended as given and must be SQL Server syntax. Null or whitespace
        // means no filter.
        return string.IsNullOrWhiteSpace(where) ? sql : sql + " WHERE " + where;
    }

    /// <summary>
    /// Aligns the ordinal projection with the generated target schema without client-side type
    /// assumptions. Spatial values cross the wire explicitly as WKT; system-versioned temporal
    /// history cannot be inserted directly and is intentionally excluded.
    /// </summary>
    private string ColumnExpression(ColumnModel c)
    {
        var name = dialect.QuoteIdentifier(c.Name);
        // Lowercasing makes the prefix checks case-insensitive, and StartsWith also matches sized
        // forms such as "vector(3)".
        var native = c.SourceNativeType.ToLowerInvariant();
        if (native.StartsWith("hierarchyid", StringComparison.Ordinal) ||
            native.StartsWith("sql_variant", StringComparison.Ordinal))
            return "CAST(" + name + " AS nvarchar(4000)) AS " + name;
        if (native.StartsWith("geography", StringComparison.Ordinal) ||
            native.StartsWith("geometry", StringComparison.Ordinal))
        {
            return name + ".STAsText() AS " + name;
        }
        if (native.StartsWith("vector", StringComparison.Ordinal))
        {
            return "CAST(" + name + " AS nvarchar(max)) AS " + name;
        }
        return name;
    }
}
