/*
 * Reads the user tables of a Firebird database from its system catalog and builds a SchemaModel
 * from them. ReadAsync opens one connection and runs four catalog queries through QueryAsync, in
 * this order: columns, primary and unique keys, plain indexes, then foreign keys. Each row
 * callback appends to per-table dictionaries keyed by relation name. The tables are then assembled
 * from those dictionaries. FormatNative rebuilds a type declaration from the numeric catalog
 * codes, and Text and Int read nullable result columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Firebird;

internal sealed class FirebirdSchemaReader : ISchemaReader
{
    private ConnectionSettings _settings;

    private FirebirdTypeMapper _mapper;

    public FirebirdSchemaReader(ConnectionSettings settings, FirebirdTypeMapper mapper)
    {
        _settings = settings;
        _mapper = mapper;
    }

    /// <summary>
    /// Skips system relations, views (rows with view BLR) and relations with a non-zero relation
    /// type. The null flag falls back from column to domain to 0. Rows are ordered by field
    /// position, so appending keeps each table's columns in declared order.
    /// </summary>
    private const string ColumnsQuery =
        """
        SELECT TRIM(rf.RDB$RELATION_NAME), TRIM(rf.RDB$FIELD_NAME), f.RDB$FIELD_TYPE, f.RDB$FIELD_SUB_TYPE,
               f.RDB$FIELD_LENGTH, f.RDB$FIELD_PRECISION, f.RDB$FIELD_SCALE, f.RDB$CHARACTER_LENGTH, f.RDB$CHARACTER_SET_ID,
               COALESCE(rf.RDB$NULL_FLAG, f.RDB$NULL_FLAG, 0), rf.RDB$IDENTITY_TYPE, rf.RDB$DESCRIPTION
        FROM RDB$RELATION_FIELDS rf
        JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
        JOIN RDB$RELATIONS r ON r.RDB$RELATION_NAME = rf.RDB$RELATION_NAME
        WHERE COALESCE(r.RDB$SYSTEM_FLAG, 0) = 0 AND r.RDB$VIEW_BLR IS NULL AND COALESCE(r.RDB$RELATION_TYPE, 0) = 0
        ORDER BY rf.RDB$RELATION_NAME, rf.RDB$FIELD_POSITION
        """;

    /// <summary>
    /// Returns one row per key column, ordered by segment position, so each key's column list keeps
    /// its index order.
    /// </summary>
    private const string KeysQuery =
        """
        SELECT TRIM(rc.RDB$RELATION_NAME), TRIM(rc.RDB$CONSTRAINT_NAME), TRIM(rc.RDB$CONSTRAINT_TYPE), TRIM(s.RDB$FIELD_NAME)
        FROM RDB$RELATION_CONSTRAINTS rc
        JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = rc.RDB$INDEX_NAME
        WHERE rc.RDB$CONSTRAINT_TYPE IN ('PRIMARY KEY', 'UNIQUE')
        ORDER BY rc.RDB$RELATION_NAME, rc.RDB$CONSTRAINT_NAME, s.RDB$FIELD_POSITION
        """;

    /// <summary>
    /// Joins each foreign-key segment to the referenced constraint's segment at the same position.
    /// Local and referenced column lists therefore line up element by element.
    /// </summary>
    private const string ForeignKeysQuery =
        """
        SELECT TRIM(rc.RDB$RELATION_NAME), TRIM(rc.RDB$CONSTRAINT_NAME), TRIM(s.RDB$FIELD_NAME), TRIM(uq.RDB$RELATION_NAME), TRIM(us.RDB$FIELD_NAME)
        FROM RDB$RELATION_CONSTRAINTS rc
        JOIN RDB$REF_CONSTRAINTS ref ON ref.RDB$CONSTRAINT_NAME = rc.RDB$CONSTRAINT_NAME
        JOIN RDB$RELATION_CONSTRAINTS uq ON uq.RDB$CONSTRAINT_NAME = ref.RDB$CONST_NAME_UQ
        JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = rc.RDB$INDEX_NAME
        JOIN RDB$INDEX_SEGMENTS us ON us.RDB$INDEX_NAME = uq.RDB$INDEX_NAME AND us.RDB$FIELD_POSITION = s.RDB$FIELD_POSITION
        WHERE rc.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'
        ORDER BY rc.RDB$RELATION_NAME, rc.RDB$CONSTRAINT_NAME, s.RDB$FIELD_POSITION
        """;

    /// <summary>
    /// Leaves out system indexes, expression indexes and any index that backs a constraint.
    /// Key-backing indexes are thus not reported twice.
    /// </summary>
    private const string IndexesQuery =
        """
        SELECT TRIM(i.RDB$RELATION_NAME), TRIM(i.RDB$INDEX_NAME), COALESCE(i.RDB$UNIQUE_FLAG, 0), TRIM(s.RDB$FIELD_NAME)
        FROM RDB$INDICES i
        JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME = i.RDB$INDEX_NAME
        WHERE COALESCE(i.RDB$SYSTEM_FLAG, 0) = 0 AND i.RDB$EXPRESSION_BLR IS NULL
          AND NOT EXISTS (SELECT 1 FROM RDB$RELATION_CONSTRAINTS rc WHERE rc.RDB$INDEX_NAME = i.RDB$INDEX_NAME)
        ORDER BY i.RDB$RELATION_NAME, i.RDB$INDEX_NAME, s.RDB$FIELD_POSITION
        """;

    public async Task<SchemaModel> ReadAsync(string? schema, CancellationToken ct)
    {
        // The schema argument only labels the result. No query filters on it, and the label is
        // reused as the schema of every table and foreign-key target.
        string label = (string.IsNullOrWhiteSpace(schema) ? "FIREBIRD" : schema);
        // Ordinal keys work because names are trimmed both in SQL and by Text, so the same table
        // matches across all four queries.
        Dictionary<string, List<ColumnModel>> columns = new Dictionary<string, List<ColumnModel>>(StringComparer.Ordinal);
        Dictionary<string, List<string>> primaryKeys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Maps table to index name to (unique flag, ordered column names).
        Dictionary<string, Dictionary<string, (bool, List<string>)>> indexes = new Dictionary<string, Dictionary<string, (bool, List<string>)>>(StringComparer.Ordinal);
        // Maps table to constraint name to (referenced table, local columns, referenced columns).
        Dictionary<string, Dictionary<string, (string, List<string>, List<string>)>> foreignKeys = new Dictionary<string, Dictionary<string, (string, List<string>, List<string>)>>(StringComparer.Ordinal);
        FbConnection connection = await FirebirdConnectionFactory.OpenAsync(_settings, false, ct);
        try
        {
            await QueryAsync(connection, ColumnsQuery, delegate(DbDataReader r)
            {
                string text = Text(r, 1);
                // Character length is preferred over byte length. Precision is passed only when
                // positive. The catalog stores scale as a negative number, so -2 becomes 2. The
                // column is nullable when the null flag is 0, and it is an identity when the
                // identity type is non-null.
                NativeColumnInfo native = new NativeColumnInfo(
                    text,
                    FormatNative(Int(r, 2) ?? 0, Int(r, 3) ?? 0, Int(r, 4), Int(r, 5), Int(r, 6), Int(r, 7), Int(r, 8)),
                    Int(r, 7) ?? Int(r, 4),
                    ((Int(r, 5) > 0) ? Int(r, 5) : null),
                    ((Int(r, 6) is int num) ? new int?(-num) : null),
                    (Int(r, 9) ?? 0) == 0,
                    !r.IsDBNull(10),
                    null,
                    (r.IsDBNull(11) ? null : Text(r, 11)));
                GetOrAdd(columns, Text(r, 0)).Add(_mapper.ToCanonical(native));
            }, ct);
            await QueryAsync(connection, KeysQuery, delegate(DbDataReader r)
            {
                string key = Text(r, 0);
                // Text trims the constraint type, so an exact comparison is enough.
                if (Text(r, 2) == "PRIMARY KEY")
                {
                    GetOrAdd(primaryKeys, key).Add(Text(r, 3));
                }
                else
                {
                    // Unique constraints are stored as indexes, with the unique flag forced to
                    // true.
                    Dictionary<string, (bool, List<string>)> dictionary = GetOrAdd(indexes, key);
                    string key2 = Text(r, 1);
                    if (!dictionary.TryGetValue(key2, out (bool, List<string>) value))
                    {
                        // The tuple is a value copy, but its list is shared with the stored entry.
                        // Appending through value.Item2 therefore updates the dictionary.
                        value = (true, new List<string>());
                        dictionary[key2] = value;
                    }
                    value.Item2.Add(Text(r, 3));
                }
            }, ct);
            await QueryAsync(connection, IndexesQuery, delegate(DbDataReader r)
            {
                Dictionary<string, (bool, List<string>)> dictionary = GetOrAdd(indexes, Text(r, 0));
                string key = Text(r, 1);
                if (!dictionary.TryGetValue(key, out (bool, List<string>) value))
                {
                    // A unique flag of 1 means unique; NULL or 0 means non-unique.
                    value = ((Int(r, 2) ?? 0) == 1, new List<string>());
                    dictionary[key] = value;
                }
                value.Item2.Add(Text(r, 3));
            }, ct);
            await QueryAsync(connection, ForeignKeysQuery, delegate(DbDataReader r)
            {
                Dictionary<string, (string, List<string>, List<string>)> dictionary = GetOrAdd(foreignKeys, Text(r, 0));
                string key = Text(r, 1);
                if (!dictionary.TryGetValue(key, out (string, List<string>, List<string>) value))
                {
                    // The referenced table is taken from the constraint's first row; later rows
                    // only append column pairs.
                    value = (Text(r, 3), new List<string>(), new List<string>());
                    dictionary[key] = value;
                }
                value.Item2.Add(Text(r, 2));
                value.Item3.Add(Text(r, 4));
            }, ct);
            // Tables come only from the column results, so keys or indexes of a relation with no
            // column rows are dropped. Tables are sorted case-insensitively by name.
            List<TableModel> tables = columns.Keys
                .OrderBy((string name) => name, StringComparer.OrdinalIgnoreCase)
                .Select((string name) => new TableModel(
                    label,
                    name,
                    columns[name],
                    primaryKeys.TryGetValue(name, out List<string>? keys) ? keys : new List<string>(),
                    indexes.TryGetValue(name, out Dictionary<string, (bool, List<string>)>? tableIndexes)
                        ? tableIndexes.Select((KeyValuePair<string, (bool, List<string>)> p) => new IndexModel(p.Key, p.Value.Item2, p.Value.Item1)).ToList()
                        : new List<IndexModel>(),
                    foreignKeys.TryGetValue(name, out Dictionary<string, (string, List<string>, List<string>)>? tableForeignKeys)
                        ? tableForeignKeys.Select((KeyValuePair<string, (string, List<string>, List<string>)> p) => new ForeignKeyModel(p.Key, p.Value.Item2, label, p.Value.Item1, p.Value.Item3)).ToList()
                        : new List<ForeignKeyModel>(),
                    (long?)null))
                .ToList();
            return new SchemaModel(label, tables);
        }
        finally
        {
            if (connection != null)
            {
                await ((DbConnection)connection).DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Integer storage types become NUMERIC or DECIMAL when the subtype is 1 or 2 or the scale is
    /// negative. For example, type 8, subtype 1, no precision and scale -2 gives "NUMERIC(9,2)".
    /// Anything else maps through the type switch, and unknown codes come out as "TYPE" plus the
    /// code, such as "TYPE40".
    /// </summary>
    internal static string FormatNative(int fieldType, int subType, int? length, int? precision, int? scale, int? charLength, int? charsetId)
    {
        CultureInfo invariantCulture = CultureInfo.InvariantCulture;
        bool isExactNumeric = fieldType == 7 || fieldType == 8 || fieldType == 16 || fieldType == 26;
        if (isExactNumeric)
        {
            // With subtype 0 and scale 0 or null, for example type 16, the result stays a plain
            // integer name such as BIGINT.
            isExactNumeric = subType == 1 || subType == 2 || (scale.HasValue && scale.GetValueOrDefault() < 0);
        }
        if (isExactNumeric)
        {
            int numericPrecision;
            // When the catalog gives no positive precision, the width implied by the storage type
            // is used. After the switch, any other integer-family code falls to 38.
            if (precision.HasValue && precision.GetValueOrDefault() > 0)
            {
                numericPrecision = precision.Value;
            }
            else
            {
                switch (fieldType)
                {
                    case 7:
                        numericPrecision = 4;
                        break;
                    case 8:
                        numericPrecision = 9;
                        break;
                    case 16:
                        numericPrecision = 18;
                        break;
                    default:
                        numericPrecision = 38;
                        break;
                }
            }
            // Subtype 2 selects DECIMAL, and any other qualifying subtype selects NUMERIC. The
            // stored negative scale is negated, and a null scale becomes 0.
            return string.Format(invariantCulture, "{0}({1},{2})", (subType == 2) ? "DECIMAL" : "NUMERIC", numericPrecision, -scale.GetValueOrDefault());
        }
        // CHAR and VARCHAR lengths use the character count when present and otherwise the byte
        // length.
        int textLength = charLength.HasValue ? charLength.GetValueOrDefault() : length.GetValueOrDefault();
        // Character set id 1 appends the OCTETS clause; every other id appends nothing.
        string text = (charsetId.GetValueOrDefault() == 1) ? " CHARACTER SET OCTETS" : string.Empty;
        return fieldType switch
        {
            7 => "SMALLINT",
            8 => "INTEGER",
            16 => "BIGINT",
            26 => "INT128",
            10 => "FLOAT",
            27 => "DOUBLE PRECISION",
            24 or 25 => "DECFLOAT",
            12 => "DATE",
            13 => "TIME",
            35 => "TIMESTAMP",
            28 => "TIME WITH TIME ZONE",
            29 => "TIMESTAMP WITH TIME ZONE",
            23 => "BOOLEAN",
            14 => string.Format(invariantCulture, "CHAR({0}){1}", textLength, text),
            37 => string.Format(invariantCulture, "VARCHAR({0}){1}", textLength, text),
            261 => (subType == 1) ? "BLOB SUB_TYPE TEXT" : "BLOB SUB_TYPE BINARY",
            _ => string.Format(invariantCulture, "TYPE{0}", fieldType)
        };
    }

    /// <summary>
    /// Runs one statement and calls onRow synchronously for every row. The callback must read the
    /// current row only and must not keep the reader. The reader is disposed before the command,
    /// including when a callback throws.
    /// </summary>
    private static async Task QueryAsync(FbConnection connection, string sql, Action<DbDataReader> onRow, CancellationToken ct)
    {
        FbCommand command = connection.CreateCommand();
        try
        {
            command.CommandText = sql;
            // ADO.NET measures CommandTimeout in seconds.
            command.CommandTimeout = 300;
            FbDataReader reader = await command.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct))
                {
                    onRow(reader);
                }
            }
            finally
            {
                if (reader != null)
                {
                    await ((DbDataReader)reader).DisposeAsync();
                }
            }
        }
        finally
        {
            if (command != null)
            {
                await ((DbCommand)command).DisposeAsync();
            }
        }
    }

    private static string Text(DbDataReader reader, int ordinal)
    {
        // Returns an empty string for NULL. Otherwise it converts the value to an invariant string
        // and trims it, which also trims column descriptions.
        return reader.IsDBNull(ordinal) ? string.Empty : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty).Trim();
    }

    private static int? Int(DbDataReader reader, int ordinal)
    {
        // Returns null for NULL. Convert.ToInt32 accepts the catalog's short and long integer
        // columns and throws OverflowException outside the int range.
        return reader.IsDBNull(ordinal) ? new int?() : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Creates an empty value on the first lookup of a key and returns that same instance
    /// afterwards, so callers can append to it in place.
    /// </summary>
    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> dictionary, string key) where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out TValue? value))
        {
            value = new TValue();
            dictionary[key] = value;
        }

        return value;
    }
}
