using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.ActianZen;

/// <summary>
/// Lee las filas del origen como un flujo, listo para copiarse sin buffer intermedio al destino mediante 
/// un lector de datos tipo <see cref="IDataReader"/> que expone sus columnas por índice.
/// </summary>
internal sealed class ZenRowReader(ConnectionSettings settings, ActianZenDialect dialect) : IRowReader
{
    /// <summary>
    /// Abre un lector sobre el origen: una consulta SQL plana sobre las columnas de la tabla.
    /// </summary>
    /// <param name="t">Tabla de origen cuyas columnas determinan el conjunto y el orden de las devueltas.</param>
    /// <param name="where">Filtro SQL de partición; vacío para leer toda la tabla.</param>
    /// <param name="ct">Cancelación de la espera de conexión y del comando.</param>
    /// <returns>Lector sobre el origen; el consumidor debe recorrerlo y cerrarlo.</returns>
    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Una conexión propia por lectura: se cierra al cerrar el lector.
        OdbcConnection connection = await OdbcSupport.OpenAsync(ZenConnectionFactory.BuildConnectionString(settings), ct);
        try
        {
            DbCommand command = connection.CreateCommand();
            // Column order follows t.Columns, which is what lets the consumer read values by
            // index.
            string cols = string.Join(", ", t.Columns.Select(c => dialect.QuoteIdentifier(c.Name)));
            string select = "SELECT " + cols + " FROM " + dialect.QuoteIdentifier(t.Name);
            // The filter is appended verbatim; null, empty or whitespace-only reads the whole
            // table.
            command.CommandText = string.IsNullOrWhiteSpace(where)
                ? select
                : select + " WHERE " + where;
            command.CommandTimeout = 0; // sin límite por sentencia; la cancelación la gestiona el consumidor
            // CloseConnection ties the connection's lifetime to the reader, which is why the
            // connection is not disposed here on success.
            return await command.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);
        }
        catch
        {
            // No reader exists yet to own the connection, so it is disposed here before
            // rethrowing.
            await connection.DisposeAsync();
            throw;
        }
    }
}
