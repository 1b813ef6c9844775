/*
 * Opens an Informix connection over ODBC and returns a data reader over one table's rows.
 * OpenAsync builds the SELECT through BuildSelect, which passes each column through
 * ColumnExpression, so certain column types arrive as text. The reader owns the connection once it
 * is returned.
 */
using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Informix;

/// <summary>Reads row data from Informix through ODBC.</summary>
internal sealed class InformixRowReader(ConnectionSettings settings, InformixDialect dialect) : IRowReader
{
    /// <inheritdoc />
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);

        var connection = await OdbcSupport.OpenAsync(InformixConnectionFactory.BuildConnectionString(settings), ct).ConfigureAwait(false);

        try
        {
            DbCommand command = connection.CreateCommand();

            command.CommandText = BuildSelect(t, where);
            // A timeout of 0 lets a long full-table read run without a time limit.
            command.CommandTimeout = 0;

            // CloseConnection ties the connection to the reader, so the caller closes both by
            // disposing the reader.
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct).ConfigureAwait(false);
        }
        catch
        {
            // No reader exists to own the connection on this path, so it is disposed here before
            // rethrowing.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        string columns = string.Join(", ", t.Columns.Select(ColumnExpression));
        string sql = $"SELECT {columns} FROM {dialect.QuoteIdentifier(t.Schema)}.{dialect.QuoteIdentifier(t.Name)}";

        // The filter is appended verbatim only when it is not blank, e.g. "id > 5" gives "SELECT …
        // FROM s.t WHERE id > 5".
        return string.IsNullOrWhiteSpace(where) ? sql : sql + " WHERE " + where;
    }

    /// <summary>Casts JSON, BSON, INTERVAL and offset-bearing DATETIME columns to LVARCHAR so they are read as text.</summary>
    private string ColumnExpression(ColumnModel c)
    {
        string name = dialect.QuoteIdentifier(c.Name);
        string source = c.SourceNativeType.ToUpperInvariant();
        bool textualLargeObject = source is "JSON" or "BSON" || (source.StartsWith("DATETIME", StringComparison.Ordinal) && c.Type == CanonicalType.DateTimeOffset) || source.StartsWith("INTERVAL", StringComparison.Ordinal);

        if (textualLargeObject)
        {
            // BSON goes through JSON first. The alias keeps the original column name, so readers
            // that look up columns by name still match.
            return source == "BSON" ? name + "::JSON::LVARCHAR AS " + name : name + "::LVARCHAR AS " + name;
        }

        return name;
    }
}
