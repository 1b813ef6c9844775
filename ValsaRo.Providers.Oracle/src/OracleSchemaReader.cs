/*
 * Reads an Oracle owner's catalog metadata over one connection and builds a schema model from it.
 * ReadAsync runs five owner-filtered queries one after another through QueryAsync, and each row
 * callback folds its values into dictionaries keyed by table name. Row estimates, mapped columns,
 * primary keys, unique constraints with plain indexes, and foreign keys are collected this way.
 * They are then joined into table models for names that appear in both the table and column
 * results. Text and Int turn database nulls into empty strings or nulls before comparison.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Oracle;

/// <summary>Reads Oracle schema metadata into a schema model.</summary>
internal sealed class OracleSchemaReader : ISchemaReader
{
    private ConnectionSettings _settings;
    private OracleTypeMapper _mapper;

    /// <summary>Permanent tables of the owner plus row estimates.</summary>
    private const string TablesQuery =
        """
        SELECT t.TABLE_NAME, t.NUM_ROWS
        FROM ALL_TABLES t
        WHERE t.OWNER = :owner AND t.TEMPORARY = 'N' AND t.NESTED = 'NO' AND t.SECONDARY = 'N'
          AND t.TABLE_NAME NOT LIKE 'BIN$%' AND (t.IOT_TYPE IS NULL OR t.IOT_TYPE = 'IOT')
          AND NOT EXISTS (SELECT 1 FROM ALL_MVIEWS m WHERE m.OWNER = t.OWNER AND m.MVIEW_NAME = t.TABLE_NAME)
        """;

    /// <summary>
    /// The {0} slot receives the identity-column expression chosen in ReadAsync, and ordering by
    /// COLUMN_ID makes each table's column list follow declared column order.
    /// </summary>
    private const string ColumnsQuery =
        """
        SELECT c.TABLE_NAME, c.COLUMN_NAME, c.DATA_TYPE, c.DATA_LENGTH, c.DATA_PRECISION, c.DATA_SCALE,
               c.NULLABLE, c.CHAR_LENGTH, c.CHAR_USED, {0}, cc.COMMENTS
        FROM ALL_TAB_COLUMNS c
        LEFT JOIN ALL_COL_COMMENTS cc ON cc.OWNER = c.OWNER AND cc.TABLE_NAME = c.TABLE_NAME AND cc.COLUMN_NAME = c.COLUMN_NAME
        WHERE c.OWNER = :owner
        ORDER BY c.TABLE_NAME, c.COLUMN_ID
        """;

    /// <summary>
    /// Rows come ordered by POSITION, so appending each row's column rebuilds every key in its
    /// declared column order.
    /// </summary>
    private const string KeysQuery =
        """
        SELECT c.TABLE_NAME, c.CONSTRAINT_NAME, c.CONSTRAINT_TYPE, cc.COLUMN_NAME
        FROM ALL_CONSTRAINTS c
        JOIN ALL_CONS_COLUMNS cc ON cc.OWNER = c.OWNER AND cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME AND cc.TABLE_NAME = c.TABLE_NAME
        WHERE c.OWNER = :owner AND c.CONSTRAINT_TYPE IN ('P', 'U')
        ORDER BY c.TABLE_NAME, c.CONSTRAINT_NAME, cc.POSITION
        """;

    /// <summary>
    /// Each local column is paired with the referenced column at the same POSITION, so row n of a
    /// constraint gives the nth column pair.
    /// </summary>
    private const string ForeignKeysQuery =
        """
        SELECT c.TABLE_NAME, c.CONSTRAINT_NAME, cc.COLUMN_NAME, r.OWNER, r.TABLE_NAME, rc.COLUMN_NAME
        FROM ALL_CONSTRAINTS c
        JOIN ALL_CONSTRAINTS r ON r.OWNER = c.R_OWNER AND r.CONSTRAINT_NAME = c.R_CONSTRAINT_NAME
        JOIN ALL_CONS_COLUMNS cc ON cc.OWNER = c.OWNER AND cc.CONSTRAINT_NAME = c.CONSTRAINT_NAME
        JOIN ALL_CONS_COLUMNS rc ON rc.OWNER = r.OWNER AND rc.CONSTRAINT_NAME = r.CONSTRAINT_NAME AND rc.POSITION = cc.POSITION
        WHERE c.OWNER = :owner AND c.CONSTRAINT_TYPE = 'R'
        ORDER BY c.TABLE_NAME, c.CONSTRAINT_NAME, cc.POSITION
        """;

    /// <summary>
    /// Indexes that back a primary or unique constraint are excluded, because KeysQuery already
    /// reports those constraints.
    /// </summary>
    private const string IndexesQuery =
        """
        SELECT i.TABLE_NAME, i.INDEX_NAME, i.UNIQUENESS, ic.COLUMN_NAME
        FROM ALL_INDEXES i
        JOIN ALL_IND_COLUMNS ic ON ic.INDEX_OWNER = i.OWNER AND ic.INDEX_NAME = i.INDEX_NAME
        WHERE i.TABLE_OWNER = :owner AND i.INDEX_TYPE IN ('NORMAL', 'BITMAP')
          AND NOT EXISTS (SELECT 1 FROM ALL_CONSTRAINTS c
                          WHERE c.OWNER = i.TABLE_OWNER AND c.TABLE_NAME = i.TABLE_NAME
                            AND c.INDEX_NAME = i.INDEX_NAME AND c.CONSTRAINT_TYPE IN ('P', 'U'))
        ORDER BY i.TABLE_NAME, i.INDEX_NAME, ic.COLUMN_POSITION
        """;

    /// <summary>Initialises the reader with settings and mapper.</summary>
    public OracleSchemaReader(ConnectionSettings settings, OracleTypeMapper mapper)
    {
        _settings = settings;
        _mapper = mapper;
    }

    /// <inheritdoc />
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        // A blank schema falls back to the schema derived from the connection settings, and any
        // other value is passed through OracleNames.Normalize.
        string owner = string.IsNullOrWhiteSpace(schema)
            ? OracleConnectionFactory.Schema(_settings)
            : OracleNames.Normalize(schema);
        // All maps use ordinal comparison, so names that differ only in case stay separate
        // entries.
        var rows = new Dictionary<string, long?>(StringComparer.Ordinal);
        var columns = new Dictionary<string, List<ColumnModel>>(StringComparer.Ordinal);
        var primaryKeys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var indexes = new Dictionary<string, Dictionary<string, (bool Unique, List<string> Columns)>>(StringComparer.Ordinal);
        var foreignKeys = new Dictionary<string, Dictionary<string, (string TargetSchema, string TargetTable, List<string> Columns, List<string> ReferencedColumns)>>(StringComparer.Ordinal);

        await using OracleConnection connection = await OracleConnectionFactory.OpenAsync(_settings, ct);
        // On servers below major version 12 the query selects the constant 'NO' instead, so
        // ordinal 9 never reads as "YES" and no column is marked identity.
        string identity = OracleConnectionFactory.MajorVersion(connection) >= 12
            ? "c.IDENTITY_COLUMN"
            : "'NO'";
        // A NULL NUM_ROWS (no gathered statistics) is stored as a null estimate, and the key is
        // still added so the table counts as present.
        await QueryAsync(connection, TablesQuery, owner, reader => rows[Text(reader, 0)] = reader.IsDBNull(1) ? null : Convert.ToInt64(reader.GetValue(1), CultureInfo.InvariantCulture), ct);
        await QueryAsync(connection, string.Format(CultureInfo.InvariantCulture, ColumnsQuery, identity), owner, reader =>
        {
            string dataType = Text(reader, 2).ToUpperInvariant();
            int? dataLength = Int(reader, 3);
            int? precision = Int(reader, 4);
            int? scale = Int(reader, 5);
            int? charLength = Int(reader, 7);
            // Character types report their length in characters (CHAR_LENGTH), while every other
            // type reports DATA_LENGTH in bytes.
            bool chars = dataType is "VARCHAR2" or "NVARCHAR2" or "CHAR" or "NCHAR";
            string native = FormatNative(
                dataType,
                dataLength,
                precision,
                scale,
                charLength,
                Text(reader, 8));
            // NULLABLE "Y" becomes true, identity is true only for "YES", and an empty comment
            // becomes null.
            var info = new NativeColumnInfo(
                Text(reader, 1),
                native,
                chars ? charLength : dataLength,
                precision,
                scale,
                Text(reader, 6) == "Y",
                Text(reader, 9) == "YES",
                null,
                Text(reader, 10) is { Length: > 0 } comment ? comment : null);
            GetOrAdd(columns, Text(reader, 0)).Add(_mapper.ToCanonical(info));
        }, ct);
        await QueryAsync(connection, KeysQuery, owner, r =>
        {
            string table = Text(r, 0);
            // Type "P" rows build the primary key list, and "U" rows become unique index entries
            // named after the constraint.
            if (Text(r, 2) == "P")
            {
                GetOrAdd(primaryKeys, table).Add(Text(r, 3));
            }
            else
            {
                AddIndexColumn(indexes, table, Text(r, 1), true, Text(r, 3));
            }
        }, ct);
        await QueryAsync(connection, IndexesQuery, owner, r => AddIndexColumn(indexes, Text(r, 0), Text(r, 1), Text(r, 2) == "UNIQUE", Text(r, 3)), ct);
        await QueryAsync(connection, ForeignKeysQuery, owner, r =>
        {
            var constraints = GetOrAdd(foreignKeys, Text(r, 0));
            string name = Text(r, 1);
            // The first row of a constraint creates its entry with the target owner and table, and
            // later rows only append column pairs.
            if (!constraints.TryGetValue(name, out var constraint))
            {
                constraint = (Text(r, 3), Text(r, 4), [], []);
                constraints[name] = constraint;
            }
            // The tuple is a copy, but its lists are shared references, so these appends update
            // the entry stored in the dictionary.
            constraint.Columns.Add(Text(r, 2));
            constraint.ReferencedColumns.Add(Text(r, 5));
        }, ct);
        // ALL_TAB_COLUMNS also lists objects the tables query filtered out, so only names present
        // in rows survive, sorted case-insensitively.
        IReadOnlyList<TableModel> tables = columns.Keys
            .Where(rows.ContainsKey)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(name => new TableModel(
                owner,
                name,
                columns[name],
                primaryKeys.TryGetValue(name, out List<string>? key) ? key : [],
                indexes.TryGetValue(name, out Dictionary<string, (bool Unique, List<string> Columns)>? tableIndexes)
                    ? [.. tableIndexes.Select(p => new IndexModel(p.Key, p.Value.Columns, p.Value.Unique))]
                    : [],
                foreignKeys.TryGetValue(name, out Dictionary<string, (string TargetSchema, string TargetTable, List<string> Columns, List<string> ReferencedColumns)>? tableForeignKeys)
                    ? [.. tableForeignKeys.Select(p => new ForeignKeyModel(p.Key, p.Value.Columns, p.Value.TargetSchema, p.Value.TargetTable, p.Value.ReferencedColumns))]
                    : [],
                rows[name]))
            .ToList();
        return new SchemaModel(owner, tables);
    }

    /// <summary>Formats Oracle metadata as native column type text.</summary>
    internal static string FormatNative(string dataType, int? dataLength, int? precision, int? scale, int? charLength, string charUsed) =>
        dataType switch
        {
            "NUMBER" when precision.HasValue => string.Format(CultureInfo.InvariantCulture, "NUMBER({0},{1})", precision, scale ?? 0),
            "NUMBER" when scale == 0 => "NUMBER(*,0)",
            "FLOAT" => string.Format(CultureInfo.InvariantCulture, "FLOAT({0})", precision ?? 126),
            "VARCHAR2" or "CHAR" => string.Format(CultureInfo.InvariantCulture, "{0}({1} {2})", dataType, charLength ?? dataLength, charUsed == "C" ? "CHAR" : "BYTE"),
            "NCHAR" or "NVARCHAR2" => string.Format(CultureInfo.InvariantCulture, "{0}({1})", dataType, charLength ?? dataLength),
            "RAW" => string.Format(CultureInfo.InvariantCulture, "RAW({0})", dataLength),
            _ => dataType
        };

    /// <summary>
    /// Adds one column to a named index of a table, creating the index on first sight with the
    /// uniqueness flag from that first row. Later flags for the same name are ignored, and columns
    /// append through the shared list reference.
    /// </summary>
    private static void AddIndexColumn(
        Dictionary<string, Dictionary<string, (bool Unique, List<string> Columns)>> indexes,
        string table,
        string name,
        bool unique,
        string column)
    {
        var tableIndexes = GetOrAdd(indexes, table);
        if (!tableIndexes.TryGetValue(name, out var index))
        {
            index = (unique, []);
            tableIndexes[name] = index;
        }
        index.Columns.Add(column);
    }

    /// <summary>
    /// Binds the owner by name, since BindByName is set. It then runs the query with a 300-second
    /// timeout and invokes onRow synchronously for each row before the reader is disposed.
    /// </summary>
    private static async Task QueryAsync(
        OracleConnection connection,
        string sql,
        string owner,
        Action<DbDataReader> onRow,
        CancellationToken ct)
    {
        await using OracleCommand command = connection.CreateCommand();
        command.BindByName = true;
        command.CommandText = sql;
        command.CommandTimeout = 300;
        command.Parameters.Add(new OracleParameter("owner", OracleDbType.Varchar2, owner, ParameterDirection.Input));
        await using OracleDataReader reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            onRow(reader);
        }
    }

    /// <summary>
    /// A NULL value becomes an empty string, and other values are converted invariantly and
    /// trimmed. For example, a padded "P " still matches the "P" comparison.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty).Trim();

    /// <summary>
    /// Values outside the int range make Convert.ToInt32 throw an OverflowException rather than
    /// return null.
    /// </summary>
    private static int? Int(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the value stored under key, first inserting a new TValue when the key is absent. A
    /// list or map created here is therefore shared with the dictionary.
    /// </summary>
    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> dictionary, string key)
        where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out TValue? value))
        {
            value = new TValue();
            dictionary[key] = value;
        }
        return value;
    }
}
