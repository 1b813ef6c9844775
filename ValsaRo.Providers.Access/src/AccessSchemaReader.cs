using System.Globalization;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Access;

/// <summary>
/// Lee el ESQUEMA CONOCIDO de una base Access vía ODBC. Los índices salen de los
/// metadatos del driver; la PK y las claves foráneas, de las llaves nativas. El
/// driver declara la PK de casi todas las tablas como un índice llamado
/// <c>PrimaryKey</c>; se detecta por nombre y por igualdad con la llave primaria real.
/// </summary>
internal sealed class AccessSchemaReader(ConnectionSettings settings, AccessTypeMapper mapper) : ISchemaReader
{
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        var connectionString = AccessConnectionFactory.BuildConnectionString(settings);
        await using var connection = await OdbcSupport.OpenAsync(connectionString, ct);
        // Metadata reads run on a pool thread, and cancellation is checked only between tables, so
        // one slow table cannot be interrupted.
        var tables = await Task.Run(() =>
        {
            var result = new List<TableModel>();
            foreach (var table in UserTables(connection))
            {
                ct.ThrowIfCancellationRequested();
                result.Add(ReadTable(connection, connectionString, table.Name));
            }
            return result;
        }, ct);
        return new SchemaModel("access", tables);
    }

    /// <summary>
    /// Tables named MSys* or ~* are skipped. Sorting ignores case so the table order is the same on
    /// every run.
    /// </summary>
    internal static IReadOnlyList<OdbcTableInfo> UserTables(System.Data.Odbc.OdbcConnection connection) =>
        [.. OdbcMetadata.Tables(connection)
            .Where(t => !t.Name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)
                && !t.Name.StartsWith('~'))
            .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)];

    private TableModel ReadTable(
        System.Data.Odbc.OdbcConnection connection, string connectionString, string table)
    {
        // COMPLEX columns are dropped here, so no later CREATE or SELECT built from this model
        // includes them.
        var columns = OdbcMetadata.Columns(connection, null, table)
            .Where(c => !c.TypeName.StartsWith("COMPLEX", StringComparison.OrdinalIgnoreCase))
            .Select(c => mapper.ToCanonical(new NativeColumnInfo(
                c.Name, Describe(c), c.Size, c.Size, c.Decimals, c.Nullable, false,
                null, c.Remarks)))
            .ToList();

        var indexRows = OdbcMetadata.Indexes(connection, null, table);
        var native = OdbcNativeKeys.PrimaryKey(connectionString, null, table);

        // La PK se lee de las llaves nativas; si no hay, se detecta por el índice.
        IReadOnlyList<string> primaryKey = native is { Count: > 0 }
            ? native
            : [.. indexRows.Where(i => string.Equals(i.IndexName, "PrimaryKey",
                StringComparison.OrdinalIgnoreCase)).Select(i => i.Column)];
        // An index whose columns equal the key in the same order is dropped so the key is not
        // indexed twice. The unique flag comes from the index's first row.
        var indexes = indexRows
            .GroupBy(i => i.IndexName, StringComparer.Ordinal)
            .Where(g => !string.Equals(g.Key, "PrimaryKey", StringComparison.OrdinalIgnoreCase))
            .Select(g => new IndexModel(g.Key, [.. g.Select(i => i.Column)], g.First().Unique))
            .Where(i => !i.Columns.SequenceEqual(primaryKey, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // A null result counts as no foreign keys. Rows with the same name form one key, and
        // columns pair with RefColumns by position.
        var foreignKeys = (OdbcNativeKeys.ForeignKeys(connectionString, null, table)
                ?? Array.Empty<OdbcForeignKeyColumn>())
            .GroupBy(f => f.Name, StringComparer.Ordinal)
            .Select(g => new ForeignKeyModel(
                g.Key, [.. g.Select(f => f.Column)], "access",
                g.First().RefTable, [.. g.Select(f => f.RefColumn)]))
            .ToList();
        return new TableModel("access", table, columns, primaryKey, indexes, foreignKeys, null);
    }

    /// <summary>
    /// Examples: VARCHAR of size 50 gives "VARCHAR(50)". DECIMAL with size 18 and no decimals gives
    /// "DECIMAL(18,0)". Invariant culture keeps the digits independent of locale.
    /// </summary>
    private static string Describe(OdbcColumnInfo c) => c.TypeName.ToUpperInvariant() switch
    {
        "VARCHAR" or "CHAR" or "VARBINARY" or "BINARY" =>
            string.Create(CultureInfo.InvariantCulture, $"{c.TypeName.ToUpperInvariant()}({c.Size})"),
        "DECIMAL" or "NUMERIC" =>
            string.Create(CultureInfo.InvariantCulture,
                $"{c.TypeName.ToUpperInvariant()}({c.Size},{c.Decimals ?? 0})"),
        var t => t
    };
}
