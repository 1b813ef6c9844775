/*
 * Reads one DB2 for i library's table definitions into a SchemaModel by running five catalog
 * queries one after another over a single ODBC connection. Each query streams rows into a callback
 * that fills dictionaries keyed by table name: row counts, columns mapped through the type mapper,
 * primary key columns, unique constraints and indexes in a shared index map, and foreign keys.
 * After every query finishes, the dictionaries are joined into TableModel objects.
 */
namespace ValsaRo.Providers.Db2i;

using System.Data.Common;
using System.Data.Odbc;
using System.Globalization;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Db2Common;
using ValsaRo.Providers.Odbc;

// DB2 for i catalog via the QSYS2 SQL services views. Schema qualifiers are the LIBRARY.
internal sealed class Db2iSchemaReader : ISchemaReader
{
    /// <summary>
    /// Row counts come through a left join, so a table with no statistics row still appears with a
    /// count of 0. The column query repeats the same type filter, so both lists cover the same
    /// tables.
    /// </summary>
    private const string TablesQuery =
        "SELECT t.TABLE_NAME, COALESCE(s.NUMBER_ROWS, 0)\nFROM QSYS2.SYSTABLES t\nLEFT JOIN QSYS2.SYSTABLESTAT s ON s.TABLE_SCHEMA = t.TABLE_SCHEMA AND s.TABLE_NAME = t.TABLE_NAME\nWHERE t.TABLE_SCHEMA = ? AND t.TABLE_TYPE IN ('T', 'P') AND t.FILE_TYPE = 'D'";

    /// <summary>
    /// Ordering by ordinal position keeps each table's column list in definition order, because
    /// rows are appended as they are read.
    /// </summary>
    private const string ColumnsQuery =
        "SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.LENGTH, c.CHARACTER_MAXIMUM_LENGTH,\n       c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.DATETIME_PRECISION, c.IS_NULLABLE, c.IS_IDENTITY,\n       c.CCSID, c.LONG_COMMENT, c.COLUMN_TEXT\nFROM QSYS2.SYSCOLUMNS c\nJOIN QSYS2.SYSTABLES t ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME\nWHERE c.TABLE_SCHEMA = ? AND t.TABLE_TYPE IN ('T', 'P') AND t.FILE_TYPE = 'D'\nORDER BY c.TABLE_NAME, c.ORDINAL_POSITION";

    /// <summary>
    /// Rows are ordered by position within each constraint, so the appended lists keep key column
    /// order.
    /// </summary>
    private const string KeysQuery =
        "SELECT k.TABLE_NAME, k.CONSTRAINT_NAME, c.CONSTRAINT_TYPE, k.COLUMN_NAME\nFROM QSYS2.SYSKEYCST k\nJOIN QSYS2.SYSCST c ON c.CONSTRAINT_SCHEMA = k.CONSTRAINT_SCHEMA AND c.CONSTRAINT_NAME = k.CONSTRAINT_NAME\nWHERE k.TABLE_SCHEMA = ? AND c.CONSTRAINT_TYPE IN ('PRIMARY KEY', 'UNIQUE')\nORDER BY k.TABLE_NAME, k.CONSTRAINT_NAME, k.ORDINAL_POSITION";

    /// <summary>
    /// Joining the referenced key on a matching ordinal position pairs each foreign key column with
    /// the referenced column at the same position, which keeps Columns and RefColumns
    /// index-aligned.
    /// </summary>
    private const string ForeignKeysQuery =
        "SELECT fk.TABLE_NAME, r.CONSTRAINT_NAME, fk.COLUMN_NAME, pk.TABLE_SCHEMA, pk.TABLE_NAME, pk.COLUMN_NAME\nFROM QSYS2.SYSREFCST r\nJOIN QSYS2.SYSKEYCST fk ON fk.CONSTRAINT_SCHEMA = r.CONSTRAINT_SCHEMA AND fk.CONSTRAINT_NAME = r.CONSTRAINT_NAME\nJOIN QSYS2.SYSKEYCST pk ON pk.CONSTRAINT_SCHEMA = r.UNIQUE_CONSTRAINT_SCHEMA\n                       AND pk.CONSTRAINT_NAME = r.UNIQUE_CONSTRAINT_NAME\n                       AND pk.ORDINAL_POSITION = fk.ORDINAL_POSITION\nWHERE fk.TABLE_SCHEMA = ?\nORDER BY fk.TABLE_NAME, r.CONSTRAINT_NAME, fk.ORDINAL_POSITION";

    private const string IndexesQuery =
        "SELECT i.TABLE_NAME, i.INDEX_NAME, i.IS_UNIQUE, k.COLUMN_NAME\nFROM QSYS2.SYSINDEXES i\nJOIN QSYS2.SYSKEYS k ON k.INDEX_SCHEMA = i.INDEX_SCHEMA AND k.INDEX_NAME = i.INDEX_NAME\nWHERE i.TABLE_SCHEMA = ?\nORDER BY i.TABLE_NAME, i.INDEX_NAME, k.ORDINAL_POSITION";
    /// <summary>
    /// Used to build a connection string on each ReadAsync call; no connection is kept between
    /// calls.
    /// </summary>
    private ConnectionSettings settings;
    /// <summary>
    /// Converts every native column description into the canonical ColumnModel.
    /// </summary>
    private Db2iTypeMapper mapper;

    public Db2iSchemaReader(ConnectionSettings settings, Db2iTypeMapper mapper)
    {
        this.settings = settings;
        this.mapper = mapper;
    }

    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);
        // Every query binds this normalized value, and it is also the schema name on the returned
        // model and on each table.
        var library = Db2Names.NormalizeSchema(schema);
        var rows = new Dictionary<string, long>();
        var columns = new Dictionary<string, List<ColumnModel>>();
        var primaryKeys = new Dictionary<string, List<string>>();
        // Unique constraints and indexes share this map, keyed by table and then by constraint or
        // index name.
        var indexes = new Dictionary<string, Dictionary<string, (bool Unique, List<string> Columns)>>();
        var foreignKeys = new Dictionary<string, Dictionary<string, (
                            string RefSchema,
                            string RefTable,
                            List<string> Columns,
                            List<string> RefColumns)>>();
        // The connection is disposed when the method returns or throws.
        await using var connection = await OdbcSupport.OpenAsync(Db2iConnectionFactory.BuildConnectionString(settings), ct);
        await QueryAsync(
            connection,
            TablesQuery,
            library,
            reader => rows[Text(reader, 0)] = Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture),
            ct);
        await QueryAsync(connection, ColumnsQuery, library, reader =>
        {
            var tableName = Text(reader, 0);
            var dataType = Text(reader, 2).ToUpperInvariant();
            var length = Int(reader, 3);
            // When CHARACTER_MAXIMUM_LENGTH or NUMERIC_PRECISION is NULL, LENGTH stands in for it.
            var characterLength = Int(reader, 4) ?? length;
            var precision = Int(reader, 5) ?? length;
            var numericScale = Int(reader, 6);
            var ccsid = Int(reader, 10);
            var name = Text(reader, 1);

            var nativeType = FormatNative(dataType, length, characterLength, precision, numericScale, ccsid);
            int? decimalPrecision = dataType is "DECIMAL" or "NUMERIC" ? precision : null;
            // For timestamps the scale slot holds fractional-second digits, defaulting to 6 when
            // DATETIME_PRECISION is NULL; other types use NUMERIC_SCALE.
            int? scaleOrFraction = dataType is "TIMESTMP" or "TIMESTAMP" ? Int(reader, 7) ?? 6 : numericScale;
            var nullable = Text(reader, 8) is "Y" or "YES";
            var identity = Text(reader, 9) is "YES" or "Y";
            // Text turns NULL into an empty string, so an absent or blank LONG_COMMENT falls back
            // to COLUMN_TEXT, and null results when both are empty.
            var comment = NullIfEmpty(Text(reader, 11)) ?? NullIfEmpty(Text(reader, 12));
            // Character types report the character length and all others the raw LENGTH.
            // IsCharacter receives the raw type code, which is why it lists the short code VARG.
            var native = new NativeColumnInfo(
                name,
                nativeType,
                IsCharacter(dataType) ? characterLength : length,
                decimalPrecision,
                scaleOrFraction,
                nullable,
                identity,
                null,
                comment);
            GetOrAdd(columns, tableName).Add(mapper.ToCanonical(native));
        }, ct);
        await QueryAsync(connection, KeysQuery, library, reader =>
        {
            var tableName = Text(reader, 0);
            var constraintName = Text(reader, 1);
            var constraintType = Text(reader, 2);
            var column = Text(reader, 3);
            // Primary key columns go to their own list. Every other row here is a UNIQUE
            // constraint and becomes a unique index entry.
            if (constraintType == "PRIMARY KEY")
            {
                GetOrAdd(primaryKeys, tableName).Add(column);
                return;
            }

            var keyIndexes = GetOrAdd(indexes, tableName);
            if (!keyIndexes.TryGetValue(constraintName, out var index))
            {
                index = (true, new List<string>());
                keyIndexes[constraintName] = index;
            }

            // The tuple is a value copy, but its List is the same object held in the dictionary,
            // so this Add updates the stored entry.
            index.Columns.Add(column);
        }, ct);
        await QueryAsync(connection, IndexesQuery, library, reader =>
        {
            var keyIndexes = GetOrAdd(indexes, Text(reader, 0));
            var indexName = Text(reader, 1);
            if (!keyIndexes.TryGetValue(indexName, out var index))
            {
                var indexType = Text(reader, 2);
                // Uniqueness is set only when an index name is first seen; IS_UNIQUE values U and
                // V count as unique.
                index = (indexType is "U" or "V", new List<string>());
                keyIndexes[indexName] = index;
            }

            index.Columns.Add(Text(reader, 3));
        }, ct);
        await QueryAsync(connection, ForeignKeysQuery, library, reader =>
        {
            var tableForeignKeys = GetOrAdd(foreignKeys, Text(reader, 0));
            var name = Text(reader, 1);
            if (!tableForeignKeys.TryGetValue(name, out var foreignKey))
            {
                // The referenced schema and table are taken from the constraint's first row; later
                // rows only add column pairs.
                foreignKey = (Text(reader, 3), Text(reader, 4), new List<string>(), new List<string>());
                tableForeignKeys[name] = foreignKey;
            }

            foreignKey.Columns.Add(Text(reader, 2));
            foreignKey.RefColumns.Add(Text(reader, 5));
        }, ct);
        // Only tables returned by both the column query and the table query are emitted, sorted
        // case-insensitively. A table with no keys, indexes or foreign keys gets empty lists.
        var tables = columns.Keys.Where(rows.ContainsKey)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(name => new TableModel(
                library,
                name,
                columns[name],
                primaryKeys.TryGetValue(name, out var primaryKey) ? primaryKey : [],
                indexes.TryGetValue(name, out var tableIndexes)
                    ? tableIndexes.Select(pair => new IndexModel(pair.Key, pair.Value.Columns, pair.Value.Unique)).ToList()
                    : [],
                foreignKeys.TryGetValue(name, out var tableForeignKeys)
                    ? tableForeignKeys.Select(pair => new ForeignKeyModel(
                        pair.Key,
                        pair.Value.Columns,
                        pair.Value.RefSchema,
                        pair.Value.RefTable,
                        pair.Value.RefColumns)).ToList()
                    : [],
                rows[name]))
            .ToList();
        return new SchemaModel(library, tables);
    }

    /// <summary>
    /// Renames short type codes, then appends length, precision or CCSID. For example, DECIMAL with
    /// precision 9 and scale 2 gives DECIMAL(9,2). CHAR of length 10 with CCSID 65535 gives
    /// CHAR(10) FOR BIT DATA, and VARCHAR of 50 with CCSID 37 gives VARCHAR(50) CCSID 37.
    /// </summary>
    internal static string FormatNative(
        string dataType,
        int? length,
        int? charLength,
        int? precision,
        int? scale,
        int? ccsid)
    {
        var culture = CultureInfo.InvariantCulture;
        // FLOAT of length 4 becomes REAL; any other length, including NULL, becomes DOUBLE.
        var nativeType = dataType.Trim().ToUpperInvariant() switch
        {
            "TIMESTMP" => "TIMESTAMP",
            "VARG" => "VARGRAPHIC",
            "VARBIN" => "VARBINARY",
            "FLOAT" => length == 4 ? "REAL" : "DOUBLE",
            var value => value
        };
        // Arms are tried in order, so the 65535 arm must stay ahead of the general CCSID arm or it
        // would print CCSID 65535. CLOB and DBCLOB get a length only with a positive CCSID;
        // otherwise they return the bare name, as unlisted types do. A missing length prints as 0.
        return nativeType switch
        {
            "DECIMAL" or "NUMERIC" => string.Format(culture, "{0}({1},{2})", nativeType, precision ?? 0, scale ?? 0),
            "VARCHAR" or "CHAR" when ccsid is 65535 => string.Format(
                culture,
                "{0}({1}) FOR BIT DATA",
                nativeType,
                charLength ?? length ?? 0),
            "VARCHAR" or "CHAR" or "GRAPHIC" or "VARGRAPHIC" or "CLOB" or "DBCLOB" when ccsid is > 0 => string.Format(
                culture,
                "{0}({1}) CCSID {2}",
                nativeType,
                charLength ?? length ?? 0,
                ccsid),
            "VARCHAR" or "CHAR" or "GRAPHIC" or "VARGRAPHIC" or "BINARY" or "VARBINARY" => string.Format(
                culture,
                "{0}({1})",
                nativeType,
                charLength ?? length ?? 0),
            _ => nativeType
        };
    }

    /// <summary>
    /// Expects the raw, uppercased catalog code rather than FormatNative's renamed form. Binary
    /// types are left out, so they report LENGTH.
    /// </summary>
    private static bool IsCharacter(string dataType)
    {
        return dataType is "CHAR" or "VARG" or "CLOB" or "VARCHAR" or "GRAPHIC" or "VARGRAPHIC" or "DBCLOB";
    }

    /// <summary>
    /// Binds the library to the single placeholder each query contains and calls onRow
    /// synchronously for each row. The reader and command are disposed before the next query starts
    /// on the shared connection.
    /// </summary>
    private static async Task QueryAsync(OdbcConnection connection, string sql, string library, Action<DbDataReader> onRow, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.CommandTimeout = 300;
        command.Parameters.Add(new OdbcParameter("library", library));
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            onRow(reader);
        }
    }

    private static string Text(DbDataReader reader, int ordinal)
    {
        // NULL becomes an empty string, and values are trimmed, so callers can compare codes such
        // as Y or YES directly.
        return reader.IsDBNull(ordinal)
            ? string.Empty
            : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty).Trim();
    }

    private static string? NullIfEmpty(string value)
    {
        return value.Length == 0 ? null : value;
    }

    private static int? Int(DbDataReader reader, int ordinal)
    {
        // NULL yields null; a value outside the Int32 range makes Convert.ToInt32 throw.
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> dictionary, string key)
        where TValue : new()
    {
        // The first use of a key creates and stores an empty value, so callers can append without
        // checking.
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = new TValue();
            dictionary[key] = value;
        }

        return value;
    }
}
