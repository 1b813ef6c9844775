using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using Oracle.ManagedDataAccess.Client;
using System.Data;
using System.Data.Common;

namespace ValsaRo.Providers.Oracle;

internal sealed class OracleRowReader : IRowReader
{
    private readonly ConnectionSettings _settings;
    private readonly OracleDialect _dialect;
    private const long MaxFetchBytes = 16 * 1024 * 1024;

    public OracleRowReader(ConnectionSettings settings, OracleDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    public async Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);

        // Cada lectura abre su propia conexión, que se cierra junto con el lector.
        OracleConnection connection = await OracleConnectionFactory.OpenAsync(_settings, ct);

        // If anything fails before the reader is returned, the connection is disposed here. After
        // that, the reader owns it through CloseConnection.
        try
        {
            OracleCommand cmd = connection.CreateCommand();
            cmd.CommandText = BuildSelect(t, where);
            cmd.CommandTimeout = 0;

            // -1: los LOB y LONG se traen completos junto con la fila.
            cmd.InitialLOBFetchSize = -1;
            cmd.InitialLONGFetchSize = -1;

            OracleDataReader oracleReader = await cmd.ExecuteReaderAsync(CommandBehavior.CloseConnection, ct);

            // GetDecimal no longer throws for NUMBER values too precise for decimal; the extra
            // digits are lost instead.
            oracleReader.SuppressGetDecimalInvalidCastException = true;

            // Buffer para traer datos
            if (oracleReader.RowSize > 0)
            {
                // This aims at about 2000 rows per round trip, capped at 16 MiB but never below
                // one row. RowSize 100 gives 200,000 bytes; RowSize 10,000 gives 16,777,216.
                oracleReader.FetchSize = Math.Max(oracleReader.RowSize, Math.Min(oracleReader.RowSize * 2000, MaxFetchBytes));
            }

            // Columnas Guid guardadas como RAW en el origen

            bool[] guids = t.Columns
                .Select(IsGuid)
                .ToArray();

            // Without RAW guid columns, the driver's reader is returned unwrapped.
            if (!guids.Any(static g => g))
                return oracleReader;

            // The flags are indexed by ordinal, which lines up because the SELECT lists t.Columns
            // in order. Only 16-byte values become Guid, read big-endian the way the bulk writer
            // writes them.
            return new RowTransformingDataReader(
                oracleReader,

                (index, value) => guids[index] && value is byte[] b && b.Length == 16

                    ? new Guid(b, bigEndian: true)

                    : value,

                (index, type) => guids[index]

                    ? typeof(Guid)

                    : type);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    internal string BuildSelect(TableModel t, string? where)
    {
        string columns = string.Join(", ", t.Columns.Select(ColumnExpression));
        string dravonix = $"SELECT {columns} FROM {_dialect.QuoteIdentifier(t.Schema)}.{_dialect.QuoteIdentifier(t.Name)}";

        // The filter is appended as raw SQL text.
        return string.IsNullOrWhiteSpace(where) ? dravonix : dravonix + " WHERE " + where;
    }

    private static bool IsGuid(ColumnModel c) =>
        c.Type is CanonicalType.Guid && c.SourceNativeType.StartsWith("RAW", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Proyecta los tipos que no se leen tal cual: los timestamps con zona a UTC, y los
    /// intervalos de años, <c>ROWID</c>, <c>UROWID</c>, <c>XMLTYPE</c> y <c>JSON</c> como texto.
    /// </summary>
    private string ColumnExpression(ColumnModel c)
    {
        string name = _dialect.QuoteIdentifier(c.Name);
        string type = c.SourceNativeType.ToUpperInvariant();

        // Se proyecta a UTC para identificar el mismo instante en destino.
        if (type.StartsWith("TIMESTAMP", StringComparison.Ordinal) && type.Contains("TIME ZONE", StringComparison.Ordinal))
        {
            // The CAST covers both WITH TIME ZONE and WITH LOCAL TIME ZONE before extracting UTC.
            // The alias keeps the original column name.
            return "SYS_EXTRACT_UTC(CAST(" + name + " AS TIMESTAMP WITH TIME ZONE)) AS " + name;
        }

        if (type.StartsWith("INTERVAL YEAR", StringComparison.Ordinal))
        {
            return "TO_CHAR(" + name + ") AS " + name;
        }

        return type switch
        {
            "ROWID" => "ROWIDTOCHAR(" + name + ") AS " + name,
            "UROWID" => "CAST(" + name + " AS VARCHAR2(4000)) AS " + name,
            "XMLTYPE" => "XMLSERIALIZE(CONTENT " + name + " AS CLOB) AS " + name,
            "JSON" => "JSON_SERIALIZE(" + name + " RETURNING CLOB) AS " + name,
            _ => name
        };
    }
}
