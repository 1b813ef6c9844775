/*
 * Reads one schema's tables from the DB2 LUW catalog through five queries run in sequence on one
 * connection, each bound to the normalized schema name as its only parameter. Each query fills a
 * dictionary keyed by table name: row estimates, columns mapped to canonical types, primary-key
 * columns, unique constraints and indexes sharing one map, and foreign keys. Key and index columns
 * are appended in the order the queries sort them, so multi-column entries keep their COLSEQ
 * order. A final pass builds a TableModel for each table found in both the table and column
 * results, sorted by name ignoring case.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Db2Luw;

/// <summary>
/// Reads the source schema from the DB2 system catalog (SYSCAT) and converts native
/// definitions to canonical types. Tables without primary key are captured intact.
/// </summary>
internal sealed class Db2LuwSchemaReader : ISchemaReader
{
    private readonly ConnectionSettings _settings;
    /// <summary>
    /// Turns each NativeColumnInfo built from a SYSCAT.COLUMNS row into the canonical ColumnModel.
    /// </summary>
    private readonly Db2LuwTypeMapper _mapper;

    /// <summary>
    /// TYPE = 'T' limits the result to ordinary tables, and CARD supplies the row estimate.
    /// </summary>
    private const string TablesQuery = "SELECT TABNAME, CARD FROM SYSCAT.TABLES WHERE TABSCHEMA = ? AND TYPE = 'T'";

    private const string ColumnsQuery = @"SELECT c.TABNAME, c.COLNAME, c.TYPENAME, c.LENGTH, c.SCALE, c.NULLS, c.IDENTITY, c.CODEPAGE, c.REMARKS
FROM SYSCAT.COLUMNS c
JOIN SYSCAT.TABLES t ON t.TABSCHEMA = c.TABSCHEMA AND t.TABNAME = c.TABNAME AND t.TYPE = 'T'
WHERE c.TABSCHEMA = ?
ORDER BY c.TABNAME, c.COLNO";

    /// <summary>
    /// Rows of type P become the primary key and rows of type U become unique constraints; ordering
    /// by COLSEQ keeps composite keys in column order.
    /// </summary>
    private const string KeysQuery = @"SELECT k.TABNAME, k.CONSTNAME, c.TYPE, k.COLNAME
FROM SYSCAT.KEYCOLUSE k
JOIN SYSCAT.TABCONST c ON c.CONSTNAME = k.CONSTNAME AND c.TABSCHEMA = k.TABSCHEMA AND c.TABNAME = k.TABNAME
WHERE k.TABSCHEMA = ? AND c.TYPE IN ('P', 'U')
ORDER BY k.TABNAME, k.CONSTNAME, k.COLSEQ";

    /// <summary>
    /// The second KEYCOLUSE join pairs each referencing column with the referenced key column at
    /// the same COLSEQ, so the two column lists line up position by position.
    /// </summary>
    private const string ForeignKeysQuery = @"SELECT r.TABNAME, r.CONSTNAME, fk.COLNAME, r.REFTABSCHEMA, r.REFTABNAME, pk.COLNAME
FROM SYSCAT.REFERENCES r
JOIN SYSCAT.KEYCOLUSE fk ON fk.CONSTNAME = r.CONSTNAME AND fk.TABSCHEMA = r.TABSCHEMA AND fk.TABNAME = r.TABNAME
JOIN SYSCAT.KEYCOLUSE pk ON pk.CONSTNAME = r.REFKEYNAME AND pk.TABSCHEMA = r.REFTABSCHEMA
                        AND pk.TABNAME = r.REFTABNAME AND pk.COLSEQ = fk.COLSEQ
WHERE r.TABSCHEMA = ?
ORDER BY r.TABNAME, r.CONSTNAME, fk.COLSEQ";

    /// <summary>
    /// The filter drops the index behind the primary key (UNIQUERULE 'P') and indexes marked
    /// system-required; UNIQUERULE 'U' later sets the unique flag.
    /// </summary>
    private const string IndexesQuery = @"SELECT i.TABNAME, i.INDNAME, i.UNIQUERULE, u.COLNAME
FROM SYSCAT.INDEXES i
JOIN SYSCAT.INDEXCOLUSE u ON u.INDSCHEMA = i.INDSCHEMA AND u.INDNAME = i.INDNAME
WHERE i.TABSCHEMA = ? AND i.UNIQUERULE <> 'P' AND i.SYSTEM_REQUIRED = 0
ORDER BY i.TABNAME, i.INDNAME, u.COLSEQ";

    /// <summary>Creates the reader.</summary>
    public Db2LuwSchemaReader(ConnectionSettings settings, Db2LuwTypeMapper mapper)
    {
        _settings = settings;
        _mapper = mapper;
    }

    /// <inheritdoc />
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        // The normalized name is used both as the query parameter and as the Schema of every model
        // returned.
        var name = Providers.Db2Common.Db2Names.NormalizeSchema(schema);
        var rows = new Dictionary<string, long?>(StringComparer.Ordinal);
        var columns = new Dictionary<string, List<ColumnModel>>(StringComparer.Ordinal);
        var primaryKeys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var indexes = new Dictionary<string, Dictionary<string, (bool Unique, List<string> Columns)>>(StringComparer.Ordinal);
        var foreignKeys = new Dictionary<string, Dictionary<string, (string RefSchema, string RefTable, List<string> Columns, List<string> RefColumns)>>(StringComparer.Ordinal);

        var connection = await Db2LuwConnectionFactory.OpenAsync(_settings, ct).ConfigureAwait(false);
        try
        {
            await QueryAsync(connection, TablesQuery, name, reader =>
            {
                // A null or negative CARD becomes a null estimate, so -1 yields null while 1200
                // stays 1200.
                var cardinality = reader.IsDBNull(1) ? -1L : Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture);
                rows[Text(reader, 0)] = cardinality < 0 ? null : cardinality;
            }, ct).ConfigureAwait(false);

            await QueryAsync(connection, ColumnsQuery, name, reader =>
            {
                var typeName = Text(reader, 2).ToUpperInvariant();
                // LENGTH and SCALE feed both the formatted native type and the separate fields,
                // and Precision takes LENGTH only for DECIMAL and NUMERIC.
                int? length = Int(reader, 3), scale = Int(reader, 4), codepage = Int(reader, 7);
                var native = new NativeColumnInfo(
                    Name: Text(reader, 1),
                    NativeType: FormatNative(typeName, length, scale, codepage),
                    Length: length,
                    Precision: typeName is "DECIMAL" or "NUMERIC" ? length : null,
                    Scale: scale,
                    Nullable: Text(reader, 5) == "Y",
                    IsIdentity: Text(reader, 6) == "Y",
                    DefaultExpression: null,
                    Comment: Text(reader, 8) is { Length: > 0 } c ? c : null);
                // Rows arrive sorted by COLNO, so each table's column list keeps catalog order.
                GetOrAdd(columns, Text(reader, 0)).Add(_mapper.ToCanonical(native));
            }, ct).ConfigureAwait(false);

            await QueryAsync(connection, KeysQuery, name, reader =>
            {
                var table = Text(reader, 0);
                var column = Text(reader, 3);
                if (Text(reader, 2) == "P")
                {
                    GetOrAdd(primaryKeys, table).Add(column);
                }
                else
                {
                    var constraints = GetOrAdd(indexes, table);
                    var constraint = Text(reader, 1);
                    if (!constraints.TryGetValue(constraint, out var index))
                    {
                        // Unique constraints go into the same per-table map as indexes, keyed by
                        // constraint name and flagged unique.
                        index = (true, []);
                        constraints[constraint] = index;
                    }

                    // The tuple is a copy, but its List is the same object as the stored entry's,
                    // so this Add reaches the dictionary.
                    index.Columns.Add(column);
                }
            }, ct).ConfigureAwait(false);

            await QueryAsync(connection, IndexesQuery, name, reader =>
            {
                var constraints = GetOrAdd(indexes, Text(reader, 0));
                var indexName = Text(reader, 1);
                if (!constraints.TryGetValue(indexName, out var index))
                {
                    // The unique flag comes from the first row of each index; later rows only add
                    // columns.
                    index = (Text(reader, 2) == "U", []);
                    constraints[indexName] = index;
                }

                index.Columns.Add(Text(reader, 3));
            }, ct).ConfigureAwait(false);

            await QueryAsync(connection, ForeignKeysQuery, name, reader =>
            {
                var constraints = GetOrAdd(foreignKeys, Text(reader, 0));
                var constraint = Text(reader, 1);
                if (!constraints.TryGetValue(constraint, out var foreignKey))
                {
                    // The referenced schema and table are taken once per constraint, and each row
                    // then adds one column pair.
                    foreignKey = (Text(reader, 3), Text(reader, 4), [], []);
                    constraints[constraint] = foreignKey;
                }

                foreignKey.Columns.Add(Text(reader, 2));
                foreignKey.RefColumns.Add(Text(reader, 5));
            }, ct).ConfigureAwait(false);

            // A table is emitted only with both a TABLES row and at least one column. A table with
            // no keys, indexes or foreign keys gets empty lists, so a table without a primary key
            // is still kept.
            var tables = columns.Keys
                .Where(rows.ContainsKey)
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(table => new TableModel(
                    Schema: name,
                    Name: table,
                    Columns: columns[table],
                    PrimaryKey: primaryKeys.TryGetValue(table, out var pk) ? pk : [],
                    Indexes: indexes.TryGetValue(table, out var tableIndexes)
                        ? [.. tableIndexes.Select(i => new IndexModel(i.Key, i.Value.Columns, i.Value.Unique))]
                        : [],
                    ForeignKeys: foreignKeys.TryGetValue(table, out var tableForeignKeys)
                        ? [.. tableForeignKeys.Select(f => new ForeignKeyModel(f.Key, f.Value.Columns, f.Value.RefSchema, f.Value.RefTable, f.Value.RefColumns))]
                        : [],
                    EstimatedRows: rows[table]))
                .ToList();
            return new SchemaModel(name, tables);
        }
        finally
        {
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Formats a native DB2 type using the API parts instead of the formatted TYPENAME.</summary>
    internal static string FormatNative(string typeName, int? length, int? scale, int? codepage)
    {
        // The is-pattern with or binds tighter than &&, so this requires codepage 0 and one of the
        // three character types; VARCHAR with length 50 and codepage 0 yields VARCHAR(50) FOR BIT
        // DATA.
        var forBitData = codepage == 0 && typeName is "CHARACTER" or "VARCHAR" or "LONG VARCHAR";
        var native = typeName switch
        {
            "DECIMAL" or "NUMERIC" => string.Format(CultureInfo.InvariantCulture, "{0}({1},{2})", typeName, length ?? 0, scale ?? 0),
            "TIMESTAMP" => string.Format(CultureInfo.InvariantCulture, "TIMESTAMP({0})", scale ?? 6),
            "VARCHAR" or "GRAPHIC" or "CHARACTER" or "VARBINARY" or "VARGRAPHIC" or "BINARY"
                => string.Format(CultureInfo.InvariantCulture, "{0}({1})", typeName, length ?? 0),
            _ => typeName
        };
        return forBitData ? native + " FOR BIT DATA" : native;
    }

    private static async Task QueryAsync(DbConnection connection, string sql, string schema, Action<DbDataReader> onRow, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Each catalog query is limited to 300 seconds.
        command.CommandTimeout = 300;
        // Every catalog query has exactly one ? marker, so a single parameter carrying the schema
        // name is enough.
        Db2LuwConnectionFactory.AddParameter(command, schema);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            onRow(reader);
        }
    }

    private static string Text(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty).Trim();

    private static int? Int(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the value stored for the key, or stores and returns a new empty one, so later rows
    /// for the same table extend the same entry.
    /// </summary>
    private static T GetOrAdd<T>(Dictionary<string, T> dictionary, string key) where T : new()
    {
        if (dictionary.TryGetValue(key, out var value))
        {
            return value;
        }

        value = new T();
        dictionary[key] = value;
        return value;
    }
}
