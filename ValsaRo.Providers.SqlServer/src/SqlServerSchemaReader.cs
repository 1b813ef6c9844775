/*
 * Reads one SQL Server schema's tables, columns, primary keys, secondary indexes, foreign keys and
 * estimated row counts from the catalog views, and turns them into a canonical model. Separately,
 * it lists the schemas that hold at least one user table. ReadAsync sends one parameterized batch
 * and walks its five result sets in a fixed order. It fills per-table dictionaries keyed by table
 * name, with multi-column constraints grouped by constraint name. A final pass builds one table
 * entry per table found in the column result set, sorted by name.
 */
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer;

/// <summary>
/// Reads the live schema of a SQL Server database into a canonical
/// <see cref="SchemaModel"/>, using the <c>sys</c> catalog views in a single
/// round trip that yields one result set per kind of object.
/// </summary>
internal sealed class SqlServerSchemaReader : ISchemaReader, ISchemaLister
{
    /// <summary>
    /// Both are set once by the constructor and only read afterwards; the settings drive connection
    /// creation and command configuration, and the mapper converts each raw column row into a
    /// canonical column.
    /// </summary>
    private ConnectionSettings _settings; private SqlServerTypeMapper _mapper;

    public SqlServerSchemaReader(ConnectionSettings settings, SqlServerTypeMapper mapper)
    {
        _settings = settings;
        _mapper = mapper;
    }

    /// <summary>
    /// Returns schema names in name order, keeping only schemas with at least one table that is not
    /// shipped by the engine, so a schema holding only views or system tables is left out.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct)
    {
        await using var connection = SqlServerConnectionFactory.Create(_settings);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        SqlServerConnectionFactory.Configure(command, _settings);
        command.CommandText = "SELECT s.name FROM sys.schemas s\n"
            + "WHERE EXISTS (SELECT 1 FROM sys.tables t WHERE t.schema_id = s.schema_id AND t.is_ms_shipped = 0)\n"
            + "ORDER BY s.name;";
        var schemas = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) schemas.Add(reader.GetString(0));
        return schemas;
    }

    // -- one batch: the whole catalog of one schema -------------------------

    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        // Rejects null, empty or whitespace-only names before a connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        // All five maps are keyed by table name with ordinal comparison, so names that differ only
        // in case stay separate entries.
        var columns = new Dictionary<string, List<ColumnModel>>(StringComparer.Ordinal);
        var rows = new Dictionary<string, long>(StringComparer.Ordinal);
        var primaryKeys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var indexes = new Dictionary<string, Dictionary<string, (bool IsUnique, List<string> Columns)>>(StringComparer.Ordinal);
        var foreignKeys = new Dictionary<string, Dictionary<string, (string ReferencedSchema, string ReferencedTable, List<string> Columns, List<string> ReferencedColumns)>>(StringComparer.Ordinal);

        await using var connection = SqlServerConnectionFactory.Create(_settings);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        SqlServerConnectionFactory.Configure(command, _settings);
        command.CommandText = CatalogQuery;
        // Gives the batch up to 300 seconds, because all five catalog queries run in a single
        // command.
        command.CommandTimeout = 300;
        // Every result set in the batch filters on this one parameter; 128 matches the length of
        // an SQL Server identifier.
        command.Parameters.Add(new SqlParameter("@schema", System.Data.SqlDbType.NVarChar, 128) { Value = schema });
        await using (var reader = await command.ExecuteReaderAsync(ct))
        {
            // Ordinals 0 to 9 follow the SELECT list of the first query: table, column, base type,
            // length, precision, scale, nullable, identity, default text and description. The
            // query already halves nchar and nvarchar lengths, so nvarchar(50), stored as 100
            // bytes, arrives as 50, while MAX types arrive as -1.
            while (await reader.ReadAsync(ct))
            {
                var table = reader.GetString(0);
                GetOrAdd(columns, table).Add(_mapper.ToCanonical(new NativeColumnInfo(
                    reader.GetString(1), reader.GetString(2),
                    reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5),
                    reader.GetBoolean(6), reader.GetBoolean(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.IsDBNull(9) ? null : reader.GetString(9))));
            }
            // The result sets must be advanced in exactly this order; skipping or reordering a
            // NextResultAsync call would read one set's rows with another set's column layout.
            await reader.NextResultAsync(ct);
            while (await reader.ReadAsync(ct))
                rows[reader.GetString(0)] = reader.IsDBNull(1) ? 0L : reader.GetInt64(1);
            await reader.NextResultAsync(ct);
            // Rows arrive ordered by key ordinal, so each list keeps the primary key's column
            // order.
            while (await reader.ReadAsync(ct))
                GetOrAdd(primaryKeys, reader.GetString(0)).Add(reader.GetString(1));
            await reader.NextResultAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Index rows come one per key column, with included columns already filtered out;
                // the first row seen for an index fixes its uniqueness flag.
                var byIndex = GetOrAdd(indexes, reader.GetString(0));
                var name = reader.GetString(1);
                if (!byIndex.TryGetValue(name, out var entry))
                {
                    entry = (reader.GetBoolean(2), new List<string>());
                    byIndex[name] = entry;
                }
                // The tuple is a value copy, but its Columns field points to the same list held in
                // the dictionary, so this append is kept.
                entry.Columns.Add(reader.GetString(3));
            }
            await reader.NextResultAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The first row of each constraint fixes the referenced schema and table; the
                // later rows only add column pairs.
                var byKey = GetOrAdd(foreignKeys, reader.GetString(0));
                var name = reader.GetString(1);
                if (!byKey.TryGetValue(name, out var entry))
                {
                    entry = (reader.GetString(3), reader.GetString(4), new List<string>(), new List<string>());
                    byKey[name] = entry;
                }
                // Both lists are appended together in constraint column order, so position i in
                // Columns pairs with position i in ReferencedColumns.
                entry.Columns.Add(reader.GetString(2));
                entry.ReferencedColumns.Add(reader.GetString(5));
            }
        }

        // Only tables that produced column rows become models, so a table present only in the
        // other result sets is dropped. Sorting ignores case, even though the lookups are ordinal.
        var tables = columns.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Select(name =>
        {
            var cols = columns[name];
            // A table without a primary key gets an empty list rather than null.
            IReadOnlyList<string> pk = primaryKeys.TryGetValue(name, out var p) ? p : new List<string>();
            IReadOnlyList<IndexModel> idx = indexes.TryGetValue(name, out var by)
                ? by.Select(kv => new IndexModel(kv.Key, kv.Value.Columns, kv.Value.IsUnique)).ToList()
                : new List<IndexModel>();
            IReadOnlyList<ForeignKeyModel> fk = foreignKeys.TryGetValue(name, out var keys)
                ? keys.Select(kv => new ForeignKeyModel(kv.Key, kv.Value.Columns, kv.Value.ReferencedSchema,
                    kv.Value.ReferencedTable, kv.Value.ReferencedColumns)).ToList()
                : new List<ForeignKeyModel>();
            // The row count is null only when the partition query returned nothing for that table
            // name.
            return new TableModel(schema, name, cols, pk, idx, fk, rows.TryGetValue(name, out var n) ? n : null);
        }).ToList();
        return new SchemaModel(schema, tables);
    }

    /// <summary>
    /// Creates and stores an empty value on the first lookup of a key, so later rows for the same
    /// table append to the same collection.
    /// </summary>
    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> dictionary, string key) where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out var value)) { value = new TValue(); dictionary[key] = value; }
        return value;
    }

    /// <summary>
    /// One batch, five result sets, paired strictly in the order they are
    /// produced: columns, row counts, primary keys, indexes, foreign keys.
    /// </summary>
    private const string CatalogQuery =
        "-- 1. Columnas\n" +
        "SELECT t.name AS table_name,\n" +
        "       c.name AS column_name,\n" +
        "       bt.type_name,\n" +
        "       CAST(CASE WHEN c.max_length = -1 THEN -1\n" +
        "                 WHEN bt.type_name IN ('nchar', 'nvarchar') THEN c.max_length / 2\n" +
        "                 ELSE c.max_length END AS int) AS length,\n" +
        "       CAST(c.precision AS int) AS precision,\n" +
        "       CAST(c.scale AS int) AS scale,\n" +
        "       CAST(ISNULL(c.is_nullable, 1) AS bit) AS is_nullable,\n" +
        "       CAST(c.is_identity AS bit) AS is_identity,\n" +
        "       dc.definition AS default_definition,\n" +
        "       CAST(ep.value AS nvarchar(4000)) AS comment\n" +
        "FROM sys.tables t\n" +
        "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.columns c ON c.object_id = t.object_id\n" +
        "JOIN sys.types ty ON ty.user_type_id = c.user_type_id\n" +
        "CROSS APPLY (SELECT CASE WHEN ty.is_user_defined = 1 AND ty.is_assembly_type = 0\n" +
        "                         THEN TYPE_NAME(ty.system_type_id) ELSE ty.name END AS type_name) bt\n" +
        "LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id\n" +
        "LEFT JOIN sys.extended_properties ep\n" +
        "       ON ep.class = 1 AND ep.major_id = c.object_id AND ep.minor_id = c.column_id AND ep.name = N'MS_Description'\n" +
        "WHERE s.name = @schema AND t.is_ms_shipped = 0 AND t.name <> N'sysdiagrams'\n" +
        "ORDER BY t.name, c.column_id;\n\n" +

        "-- 2. Filas estimadas\n" +
        "SELECT t.name, CAST(SUM(p.rows) AS bigint)\n" +
        "FROM sys.tables t\n" +
        "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1)\n" +
        "WHERE s.name = @schema\n" +
        "GROUP BY t.name;\n\n" +

        "-- 3. Llaves primarias\n" +
        "SELECT t.name, c.name\n" +
        "FROM sys.key_constraints kc\n" +
        "JOIN sys.tables t ON t.object_id = kc.parent_object_id\n" +
        "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.index_columns ic ON ic.object_id = kc.parent_object_id AND ic.index_id = kc.unique_index_id\n" +
        "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id\n" +
        "WHERE kc.type = 'PK' AND s.name = @schema\n" +
        "ORDER BY t.name, ic.key_ordinal;\n\n" +

        "-- 4. Índices secundarios (sin la PK, sin columnas INCLUDE)\n" +
        "SELECT t.name, i.name, CAST(i.is_unique AS bit), c.name\n" +
        "FROM sys.indexes i\n" +
        "JOIN sys.tables t ON t.object_id = i.object_id\n" +
        "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0\n" +
        "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id\n" +
        "WHERE s.name = @schema AND i.is_primary_key = 0 AND i.type IN (1, 2)\n" +
        "      AND i.is_hypothetical = 0 AND i.name IS NOT NULL\n" +
        "ORDER BY t.name, i.name, ic.key_ordinal;\n\n" +

        "-- 5. Llaves foráneas\n" +
        "SELECT t.name, fk.name, pc.name, rs.name, rt.name, rc.name\n" +
        "FROM sys.foreign_keys fk\n" +
        "JOIN sys.tables t ON t.object_id = fk.parent_object_id\n" +
        "JOIN sys.schemas s ON s.schema_id = t.schema_id\n" +
        "JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id\n" +
        "JOIN sys.schemas rs ON rs.schema_id = rt.schema_id\n" +
        "JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id\n" +
        "JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id\n" +
        "JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id\n" +
        "WHERE s.name = @schema\n" +
        "ORDER BY t.name, fk.name, fkc.constraint_column_id;";
}
