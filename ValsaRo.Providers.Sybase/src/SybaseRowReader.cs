using System.Data;
using System.Data.Common;
using AdoNetCore.AseClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sybase;

/// <summary>Streams one table of the source schema as a forward-only reader that owns its connection.</summary>
internal sealed class SybaseRowReader : IRowReader
{
    private readonly ConnectionSettings _settings;
    private readonly SybaseDialect _dialect;

    public SybaseRowReader(ConnectionSettings settings, SybaseDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        var connection = await SybaseConnectionFactory.OpenAsync(_settings, ct);
        try
        {
            var command = connection.CreateCommand();
            var select = $"SELECT {string.Join(", ", t.Columns.Select(c => _dialect.QuoteIdentifier(c.Name)))} " +
                         $"FROM {_dialect.QuoteIdentifier(t.Schema)}.{_dialect.QuoteIdentifier(t.Name)}";
            // The filter is appended verbatim after WHERE, so it must be valid ASE SQL against the
            // table's columns.
            command.CommandText = string.IsNullOrWhiteSpace(where) ? select : select + " WHERE " + where;
            // ADO.NET's default CommandTimeout of 30 s aborts long extractions;
            // 0 means the command runs until the server completes it.
            command.CommandTimeout = 0;
            // CloseConnection ties the connection to the reader, so disposing the returned reader
            // closes the connection.
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);
        }
        catch
        {
            // If the command fails before a reader exists, nothing else owns the connection, so it
            // is released here.
            await connection.DisposeAsync();
            throw;
        }
    }
}
