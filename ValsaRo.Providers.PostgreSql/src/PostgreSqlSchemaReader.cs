/*
 * Reads PostgreSQL catalog metadata for one schema into a SchemaModel of tables with columns,
 * primary keys, indexes, foreign keys and estimated row counts, and lists the schemas that hold
 * tables. ReadAsync sends one batch of five SELECT statements and walks its result sets in order,
 * so the statement order in CatalogQuery and the NextResultAsync sequence must stay aligned. Each
 * result set fills a dictionary keyed by table name, and the tables are then assembled from the
 * column dictionary. Column rows pass through the injected type mapper before being stored.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using Npgsql;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.PostgreSql;

/// <summary>
/// Each call opens and disposes its own connection from the settings, so nothing is kept between
/// calls.
/// </summary>
internal sealed class PostgreSqlSchemaReader(
    ConnectionSettings settings,
    PostgreSqlTypeMapper mapper) : ISchemaReader, ISchemaLister
{
    private const string CatalogQuery = """
SELECT c.table_name, c.column_name, c.udt_name,
       c.character_maximum_length, c.numeric_precision, c.numeric_scale, c.datetime_precision,
       c.is_nullable = 'YES',
       (c.is_identity = 'YES' OR coalesce(c.column_default, '') LIKE 'nextval(%') AS is_identity,
       c.column_default,
       col_description(format('%I.%I', c.table_schema, c.table_name)::regclass, c.ordinal_position::int) AS comment,
       c.data_type
FROM information_schema.columns c
JOIN information_schema.tables t
  ON t.table_schema = c.table_schema AND t.table_name = c.table_name AND t.table_type = 'BASE TABLE'
WHERE c.table_schema = @schema
ORDER BY c.table_name, c.ordinal_position;

SELECT cl.relname, cl.reltuples::bigint
FROM pg_class cl
JOIN pg_namespace n ON n.oid = cl.relnamespace
WHERE n.nspname = @schema AND cl.relkind IN ('r', 'p');

SELECT tc.table_name, kcu.column_name
FROM information_schema.table_constraints tc
JOIN information_schema.key_column_usage kcu
  ON kcu.constraint_schema = tc.constraint_schema AND kcu.constraint_name = tc.constraint_name
 AND kcu.table_name = tc.table_name
WHERE tc.table_schema = @schema AND tc.constraint_type = 'PRIMARY KEY'
ORDER BY tc.table_name, kcu.ordinal_position;

SELECT t.relname, i.relname, ix.indisunique, a.attname
FROM pg_index ix
JOIN pg_class t ON t.oid = ix.indrelid
JOIN pg_class i ON i.oid = ix.indexrelid
JOIN pg_namespace n ON n.oid = t.relnamespace
JOIN LATERAL unnest(ix.indkey::int2[]) WITH ORDINALITY AS k(attnum, ord) ON true
JOIN pg_attribute a ON a.attrelid = t.oid AND a.attnum = k.attnum
WHERE n.nspname = @schema AND NOT ix.indisprimary
  AND ix.indexprs IS NULL AND ix.indpred IS NULL AND k.ord <= ix.indnkeyatts
ORDER BY t.relname, i.relname, k.ord;

SELECT cl.relname, con.conname, a.attname, rn.nspname, rcl.relname, ra.attname
FROM pg_constraint con
JOIN pg_class cl ON cl.oid = con.conrelid
JOIN pg_namespace n ON n.oid = cl.relnamespace
JOIN pg_class rcl ON rcl.oid = con.confrelid
JOIN pg_namespace rn ON rn.oid = rcl.relnamespace
JOIN LATERAL unnest(con.conkey, con.confkey) WITH ORDINALITY AS k(attnum, refattnum, ord) ON true
JOIN pg_attribute a ON a.attrelid = con.conrelid AND a.attnum = k.attnum
JOIN pg_attribute ra ON ra.attrelid = con.confrelid AND ra.attnum = k.refattnum
WHERE con.contype = 'f' AND n.nspname = @schema
ORDER BY cl.relname, con.conname, k.ord;
""";

    public async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct)
    {
        // When the factory yields no connection, an empty list is returned instead of throwing.
        await using var connection = await PostgreSqlConnectionFactory.OpenForReadAsync(settings, ct);
        if (connection is null)
            return Array.Empty<string>();
        await using var command = connection.CreateCommand();
        // Keeps schemas holding at least one ordinary or partitioned table that is not itself a
        // partition. The escaped underscore in 'pg\_%' makes LIKE match a literal "pg_" prefix, so
        // a schema named "pgdata" is still listed.
        command.CommandText = "SELECT DISTINCT n.nspname FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace\n" +
                              "WHERE c.relkind IN ('r', 'p') AND NOT c.relispartition\n" +
                              "  AND n.nspname NOT IN ('pg_catalog', 'information_schema') AND n.nspname NOT LIKE 'pg\\_%'\n" +
                              "ORDER BY n.nspname;";
        var schemas = new List<string>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            schemas.Add(reader.GetString(0));
        return schemas;
    }

    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        // Null, empty or whitespace schema names throw before any connection is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        var columns = new Dictionary<string, List<ColumnModel>>(StringComparer.Ordinal);
        var rows = new Dictionary<string, long>(StringComparer.Ordinal);
        var primaryKeys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var indexes = new Dictionary<string, Dictionary<string, (bool Unique, List<string> Columns)>>(StringComparer.Ordinal);
        var foreignKeys = new Dictionary<string, Dictionary<string, (string Schema, string Table, List<string> Columns, List<string> ReferencedColumns)>>(StringComparer.Ordinal);

        await using var connection = await PostgreSqlConnectionFactory.OpenForReadAsync(settings, ct);
        // Without a connection the result is a schema with no tables, not an exception.
        if (connection is null)
            return new SchemaModel(schema, Array.Empty<TableModel>());
        await using var command = connection.CreateCommand();
        command.CommandText = CatalogQuery;
        // Allows the whole five-statement batch up to 300 seconds.
        command.CommandTimeout = 300;
        // One parameter value binds every @schema reference in the batch.
        command.Parameters.AddWithValue("schema", schema);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var nativeType = reader.GetString(2);
            var dataType = reader.GetString(11);
            // For time types precision comes from datetime_precision, for others from
            // numeric_precision. For example, timestamptz(3) yields 3 and numeric(10,2) yields 10.
            var isTimeType = nativeType is "time" or "timetz" or "timestamp" or "timestamptz";
            var precision = isTimeType ? Int(reader, 6) : Int(reader, 5);
            var nullable = reader.GetBoolean(8);
            var defaultValue = reader.IsDBNull(9) ? null : reader.GetString(9);
            if (nullable)
                defaultValue = null;
            var column = new NativeColumnInfo(
                reader.GetString(1),
                dataType == "ARRAY" || dataType == "USER-DEFINED" ? "text-cast:" + nativeType : nativeType,
                Int(reader, 3),
                Int(reader, 4),
                precision,
                reader.GetBoolean(7),
                nullable,
                defaultValue,
                reader.IsDBNull(10) ? null : reader.GetString(10));
            // Rows arrive ordered by table and ordinal position, so each table's list keeps the
            // column order of the table definition.
            GetOrAdd(columns, reader.GetString(0)).Add(mapper.ToCanonical(column));
        }

        // Each NextResultAsync moves to the next statement of the batch; skipping or reordering
        // one would read rows with the wrong shape.
        await reader.NextResultAsync(ct);
        while (await reader.ReadAsync(ct))
            rows[reader.GetString(0)] = Math.Max(0, reader.GetInt64(1));

        await reader.NextResultAsync(ct);
        while (await reader.ReadAsync(ct))
            GetOrAdd(primaryKeys, reader.GetString(0)).Add(reader.GetString(1));

        await reader.NextResultAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var tableIndexes = GetOrAdd(indexes, reader.GetString(0));
            var indexName = reader.GetString(1);
            if (!tableIndexes.TryGetValue(indexName, out var index))
            {
                // The tuple is a copy, but its List is the one stored in the dictionary, so
                // index.Columns.Add below updates the stored entry. Uniqueness is taken from the
                // first row of each index.
                index = (reader.GetBoolean(2), []);
                tableIndexes[indexName] = index;
            }
            index.Columns.Add(reader.GetString(3));
        }

        await reader.NextResultAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var tableForeignKeys = GetOrAdd(foreignKeys, reader.GetString(0));
            var constraintName = reader.GetString(1);
            if (!tableForeignKeys.TryGetValue(constraintName, out var foreignKey))
            {
                // Referenced schema and table come from the first row of each constraint. Later
                // rows only append column pairs in key order, so Columns[i] pairs with
                // ReferencedColumns[i].
                foreignKey = (reader.GetString(3), reader.GetString(4), [], []);
                tableForeignKeys[constraintName] = foreignKey;
            }
            foreignKey.Columns.Add(reader.GetString(2));
            foreignKey.ReferencedColumns.Add(reader.GetString(5));
        }

        // Only tables that produced at least one column row become TableModels, and keys, indexes
        // or row counts under any other name are dropped. Output is sorted case-insensitively
        // although lookups are ordinal.
        var tables = columns.Keys.Order(StringComparer.OrdinalIgnoreCase).Select(name =>
        {
            var pk = primaryKeys.TryGetValue(name, out var cols) ? cols : [];
            var tableIndexes = indexes.TryGetValue(name, out var values)
                ? values.Select(p => new IndexModel(p.Key, p.Value.Columns, p.Value.Unique)).ToList()
                : [];
            var fks = foreignKeys.TryGetValue(name, out var foreignKeyValues)
                ? foreignKeyValues.Select(p => new ForeignKeyModel(p.Key, p.Value.Columns, p.Value.Schema, p.Value.Table, p.Value.ReferencedColumns)).ToList()
                : [];
            // Null marks a table with no pg_class row estimate, which is distinct from an estimate
            // of 0.
            var approximateRows = rows.TryGetValue(name, out var approximateRowCount) ? approximateRowCount : (long?)null;
            return new TableModel(schema, name, columns[name], pk, tableIndexes, fks, approximateRows);
        }).ToList();
        return new SchemaModel(schema, tables);
    }

    /// <summary>
    /// Converts whatever numeric type the provider returns to int using invariant culture. DBNull,
    /// such as character_maximum_length on a non-character column, gives null.
    /// </summary>
    private static int? Int(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the existing value for a key, or stores and returns a fresh one the first time the
    /// key is seen, so callers can append without checking.
    /// </summary>
    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> dictionary, string key)
        where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = new TValue();
            dictionary[key] = value;
        }
        return value;
    }
}
