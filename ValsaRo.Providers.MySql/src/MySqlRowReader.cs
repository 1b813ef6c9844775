using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

/// <summary>
/// Abre un lector de solo avance sobre una tabla MySQL.
/// </summary>
internal sealed class MySqlRowReader(ConnectionSettings settings, MySqlDialect dialect) : IRowReader
{
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        // On success the connection is not disposed here; CloseConnection closes it when the
        // returned reader is disposed.
        var connection = MySqlConnectionFactory.Create(settings);
        try
        {
            await connection.OpenAsync(ct);
            var command = connection.CreateCommand();
            command.CommandText = BuildSelect(t, where);
            // Zero disables the command timeout, so reading a large table is never cut off.
            command.CommandTimeout = 0;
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
        var select = "SELECT " + string.Join(", ", t.Columns.Select(c => dialect.QuoteIdentifier(c.Name)))
            + " FROM " + dialect.QuoteIdentifier(t.Schema) + "." + dialect.QuoteIdentifier(t.Name);
        // A null or whitespace predicate reads the whole table; otherwise the text is appended as
        // given after WHERE.
        return string.IsNullOrWhiteSpace(where) ? select : select + " WHERE " + where;
    }
}
