using System.Data;
using System.Data.Common;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Firebird;

/// <summary>
/// Lector de filas en streaming sobre Firebird. Cada <see cref="OpenAsync"/>
/// abre una conexión propia y la delega al lector, de modo que el orquestador
/// puede trabajar varias tablas de forma concurrente sin compartir estado
/// mutable.
/// </summary>
internal sealed class FirebirdRowReader : IRowReader
{
    private readonly ConnectionSettings _settings;
    private readonly FirebirdDialect _dialect;

    public FirebirdRowReader(ConnectionSettings settings, FirebirdDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <inheritdoc />
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);

        // From here the returned reader owns the connection through CloseConnection. It is
        // disposed here only if opening the reader fails.
        var connection = await FirebirdConnectionFactory.OpenAsync(_settings, requireWrite: false, ct).ConfigureAwait(false);

        try
        {
            // Las columnas con zona horaria se leen convertidas a la zona de
            // la sesión (ver ColumnExpression); fijarla en UTC hace que el
            // valor leído sea el instante en UTC.
            var needsZone = t.Columns.Any(c =>
                c.SourceNativeType.Contains("WITH TIME ZONE", StringComparison.OrdinalIgnoreCase));
            // The time zone is a session setting, so it is set on this same connection and only
            // when some source type contains WITH TIME ZONE.
            if (needsZone)
            {
                await using var zone = connection.CreateCommand();
                zone.CommandText = "SET TIME ZONE 'UTC'";
                await zone.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            var cmd = connection.CreateCommand();
            cmd.CommandText = BuildSelect(t, where);
            cmd.CommandTimeout = 0;
            // Disposing the reader closes the connection.
            return await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct).ConfigureAwait(false);
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        var columns = string.Join(", ", t.Columns.Select(ColumnExpression));
        var sql = "SELECT " + columns + " FROM " + _dialect.QuoteIdentifier(t.Name);
        // A null or blank filter reads the whole table. Otherwise the text is appended after WHERE
        // exactly as given.
        return string.IsNullOrWhiteSpace(where) ? sql : sql + " WHERE " + where;
    }

    // Los tipos de Firebird 4 que el lector no entrega de forma portable se
    // convierten en el servidor, conservando el nombre de la columna.
    private string ColumnExpression(ColumnModel c)
    {
        var name = _dialect.QuoteIdentifier(c.Name);
        // The upper-cased name must match exactly, and other types are selected unchanged. INT128
        // goes through text so no digits are lost. DECFLOAT becomes a double, which holds only
        // about 15–17 significant digits. Each alias keeps the column name so name lookups still
        // match.
        return c.SourceNativeType.ToUpperInvariant() switch
        {
            "INT128" => "CAST(" + name + " AS VARCHAR(48)) AS " + name,
            "DECFLOAT" => "CAST(" + name + " AS DOUBLE PRECISION) AS " + name,
            "TIMESTAMP WITH TIME ZONE" => "CAST(" + name + " AS TIMESTAMP) AS " + name,
            "TIME WITH TIME ZONE" => "CAST(" + name + " AS TIME) AS " + name,
            _ => name,
        };
    }
}
