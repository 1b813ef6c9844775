using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;
using Microsoft.Data.Sqlite;

namespace ValsaRo.Providers.Sqlite;

/// <summary>
/// Opens a read-only SQLite table reader.
/// </summary>
internal sealed class SqliteRowReader : IRowReader
{
    private ConnectionSettings _settings;
    private SqliteDialect _dialect;

    /// <summary>
    /// Initializes a SQLite row reader.
    /// </summary>
    /// <param name="settings">Source settings.</param>
    /// <param name="dialect">SQLite dialect.</param>
    public SqliteRowReader(ConnectionSettings settings, SqliteDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <summary>
    /// Opens a table reader.
    /// </summary>
    /// <param name="t">Table.</param>
    /// <param name="where">Optional predicate.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>An open data reader.</returns>
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        // On success the connection is not disposed here; CloseConnection closes it when the
        // returned reader is disposed.
        var connection = SqliteConnectionFactory.Create(_settings, SqliteOpenMode.ReadOnly);
        try
        {
            await connection.OpenAsync(ct);
            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(t, where);
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);
        }
        catch
        {
            // Any failure before the reader is returned disposes the connection, so it is not left
            // open.
            await connection.DisposeAsync();
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        var select = "SELECT " + string.Join(", ", t.Columns.Select(c => _dialect.QuoteIdentifier(c.Name)))
            + " FROM " + _dialect.QuoteIdentifier(t.Name);
        // A null or whitespace predicate reads the whole table; otherwise the text is appended as
        // given after WHERE.
        return string.IsNullOrWhiteSpace(where) ? select : select + " WHERE " + where;
    }
}
