/*
 * Reads a PostgreSQL table, whole or filtered, by building a SELECT of the model's columns in
 * model order and running it on a new connection. The returned reader takes over that connection's
 * lifetime.
 */
using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

/// <summary>
/// Opens a forward-only reader over a PostgreSQL table.
/// </summary>
internal sealed class PostgreSqlRowReader(ConnectionSettings settings, PostgreSqlDialect dialect) : IRowReader
{
    /// <summary>
    /// Marca que el lector de esquema pone a los tipos ARRAY y USER-DEFINED: se leen como texto.
    /// </summary>
    private const string TextCast = "text-cast:";

    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        var connection = PostgreSqlConnectionFactory.Create(settings);
        try
        {
            await connection.OpenAsync(ct);
            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(t, where);
            // CloseConnection makes disposing the reader close the connection, which the caller
            // owns from here; on any earlier failure the catch disposes it.
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        var columns = t.Columns.Select(c =>
        {
            var name = dialect.QuoteIdentifier(c.Name);
            // A null native type compares as not true and is selected plainly; a marked column
            // "tags" becomes "tags"::text AS "tags", keeping its name.
            return c.SourceNativeType?.StartsWith(TextCast, StringComparison.Ordinal) == true
                ? name + "::text AS " + name
                : name;
        });
        var select = "SELECT " + string.Join(", ", columns) + " FROM "
            + dialect.QuoteIdentifier(t.Schema) + "." + dialect.QuoteIdentifier(t.Name);
        // The filter is appended verbatim; null, empty or whitespace means no WHERE clause.
        return string.IsNullOrWhiteSpace(where) ? select : select + " WHERE " + where;
    }
}
