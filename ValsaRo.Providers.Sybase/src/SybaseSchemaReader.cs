/*
 * Reads one owner's user tables from the ASE system catalogs into a SchemaModel, and lists the
 * owners that have user tables. ReadAsync opens one connection, reads the server's nchar size,
 * then runs three owner-filtered queries in turn through QueryAsync, each row callback filling a
 * dictionary keyed by table name. The columns dictionary decides which tables exist: keys, indexes
 * and references are attached only to tables found there. Column types pass through Known and
 * Describe before SybaseTypeMapper turns them into canonical columns.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using AdoNetCore.AseClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sybase;

/// <summary>
/// Schema reader for Sybase ASE snapshot mode. Column metadata is resolved
/// with <c>systypes</c> matched on <c>type</c> + <c>usertype &lt; 100</c> so user-defined /
/// bit / vendor types resolve correctly; keys, indexes and references are
/// shipped as single whole-schema set queries.
/// </summary>
internal sealed class SybaseSchemaReader : ISchemaReader, ISchemaLister
{
    private readonly ConnectionSettings _settings;
    private readonly SybaseTypeMapper _types;

    public SybaseSchemaReader(ConnectionSettings settings, SybaseTypeMapper mapper)
    {
        _settings = settings;
        _types = mapper;
    }

    /// <summary>
    /// Returns each owner that has at least one user table ('U'), once per owner, trimmed and in
    /// the order the server sorts the names; the reader, command and connection are disposed in
    /// reverse order of creation.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListSchemasAsync(CancellationToken ct)
    {
        var connection = await SybaseConnectionFactory.OpenAsync(_settings, ct);
        try
        {
            var command = connection.CreateCommand();
            try
            {
                command.CommandText = "SELECT DISTINCT u.name FROM sysobjects o JOIN sysusers u ON u.uid = o.uid WHERE o.type = 'U' ORDER BY u.name";
                var owners = new List<string>();
                var reader = await command.ExecuteReaderAsync(ct);
                try
                {
                    while (await reader.ReadAsync(ct)) owners.Add(reader.GetString(0).Trim());
                    return owners;
                }
                finally { await reader.DisposeAsync(); }
            }
            finally { await command.DisposeAsync(); }
        }
        finally { await connection.DisposeAsync(); }
    }

    /// <summary>
    /// A blank or whitespace schema falls back to the connection's default owner; any other value
    /// is trimmed, and the same owner string is bound to all three queries and stamped on every
    /// table.
    /// </summary>
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        var owner = string.IsNullOrWhiteSpace(schema) ? SybaseConnectionFactory.DefaultOwner(_settings) : schema.Trim();

        // All four maps use ordinal keys, so table names must match exactly as the catalog returns
        // them across the three queries.
        var columns = new Dictionary<string, List<ColumnModel>>(StringComparer.Ordinal);
        var primaryKeys = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var indexes = new Dictionary<string, Dictionary<string, (bool Unique, List<string> Columns)>>(StringComparer.Ordinal);
        var foreignKeys = new Dictionary<string, List<ForeignKeyModel>>(StringComparer.Ordinal);

        var connection = await SybaseConnectionFactory.OpenAsync(_settings, ct);
        try
        {
            // nchar/nvarchar lengths are stored in bytes; divide by the server's
            // bytes-per-character for the char count.
            int ncharSize;
            var size = connection.CreateCommand();
            try
            {
                size.CommandText = "SELECT @@ncharsize";
                var ncharSizeValue = await size.ExecuteScalarAsync(ct);
                // Math.Max keeps the divisor at least 1, so a zero or negative result cannot cause
                // a division by zero below.
                ncharSize = Math.Max(1, Convert.ToInt32(ncharSizeValue, CultureInfo.InvariantCulture));
            }
            finally { await size.DisposeAsync(); }

            await QueryAsync(connection, ColumnsQuery, owner, r =>
            {
                var sqlType = Text(r, 2).ToLowerInvariant();
                var udtName = Text(r, 3).ToLowerInvariant();
                // When the type name is not a known base type, the base name found by the query's
                // systypes subselect is used instead.
                var baseType = Known(sqlType) ? sqlType : udtName;

                var length = Int(r, 4);
                // Byte lengths become character lengths: a unichar of 20 bytes gives 10, and an
                // nvarchar of 30 bytes with an nchar size of 3 gives 10; a null length stays null.
                var lengthForDescribe = baseType switch
                {
                    "unichar" or "univarchar" => length.HasValue ? length.Value / 2 : (int?)null,
                    "nchar" or "nvarchar" => length.HasValue ? length.Value / ncharSize : (int?)null,
                    _ => length
                };

                var info = new NativeColumnInfo(
                    Text(r, 1),
                    Describe(baseType, lengthForDescribe, Int(r, 5), Int(r, 6)),
                    baseType == "float" ? length : lengthForDescribe,
                    Int(r, 5),
                    Int(r, 6),
                    ((Int(r, 7) ?? 0) & 0x08) != 0,
                    ((Int(r, 7) ?? 0) & 0x80) != 0,
                    null,
                    null);

                // Rows arrive ordered by table and column id, so each table's column list is built
                // in column order.
                GetOrAdd(columns, Text(r, 0)).Add(_types.ToCanonical(info));
            }, ct);

            await QueryAsync(connection, IndexesQuery, owner, r =>
            {
                var column = Text(r, 4);
                if (column.Length == 0) return; // unused key slot above keycnt
                var table = Text(r, 0);
                var status = Int(r, 2) ?? 0;
                // Primary key columns are kept apart from ordinary indexes and, because rows are
                // ordered by key slot, are added in key order.
                if ((status & 0x0800) != 0) // primary key constraint
                {
                    GetOrAdd(primaryKeys, table).Add(column);
                    return;
                }
                var byIndex = GetOrAdd(indexes, table);
                var name = Text(r, 1);
                // The uniqueness flag is read from the status of the first row seen for an index;
                // later rows only add columns.
                if (!byIndex.TryGetValue(name, out var entry))
                {
                    entry = ((status & 0x02) != 0, new List<string>());
                    byIndex[name] = entry;
                }
                entry.Columns.Add(column);
            }, ct);

            await QueryAsync(connection, ForeignKeysQuery, owner, r =>
            {
                var keyCount = Int(r, 4) ?? 0;
                var keys = new List<string>();
                var refKeys = new List<string>();
                // The loop stops at 16 because the query returns exactly 16 column pairs; a larger
                // key count would read past the selected columns.
                for (int i = 0; i < keyCount && i < 16; i++)
                {
                    keys.Add(Text(r, 5 + i * 2));
                    refKeys.Add(Text(r, 6 + i * 2));
                }
                GetOrAdd(foreignKeys, Text(r, 1)).Add(new ForeignKeyModel(
                    Name: Text(r, 0), Columns: keys,
                    RefSchema: Text(r, 2), RefTable: Text(r, 3), RefColumns: refKeys));
            }, ct);

            // Tables are sorted ignoring case, and a table with no primary key, index or reference
            // gets empty lists rather than null.
            var tables = columns.Keys
                .Order(StringComparer.OrdinalIgnoreCase)
                .Select(name => new TableModel(
                    Schema: owner,
                    Name: name,
                    Columns: columns[name],
                    PrimaryKey: primaryKeys.TryGetValue(name, out var pk) ? pk : new List<string>(),
                    Indexes: indexes.TryGetValue(name, out var ix)
                        ? ix.Select(p => new IndexModel(p.Key, p.Value.Columns, p.Value.Unique)).ToList()
                        : new List<IndexModel>(),
                    ForeignKeys: foreignKeys.TryGetValue(name, out var fk) ? fk : new List<ForeignKeyModel>(),
                    EstimatedRows: null))
                .ToList();

            return new SchemaModel(owner, tables);
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    // One row per (table, column) with its real base type. systypes is matched on
    // type + usertype < 100 to resolve user-defined types to their base type.
    private const string ColumnsQuery = """
        SELECT o.name, c.name, t.name, (SELECT MIN(b.name) FROM systypes b WHERE b.type = t.type AND b.usertype < 100),
               c.length, c.prec, c.scale, c.status, c.colid
        FROM syscolumns c
        JOIN sysobjects o ON o.id = c.id
        JOIN sysusers u ON u.uid = o.uid
        JOIN systypes t ON t.usertype = c.usertype
        WHERE o.type = 'U' AND u.name = @owner
        ORDER BY o.name, c.colid
        """;

    // One row per (table, index, key slot) for every real index.
    private static readonly string IndexesQuery = $"""
        SELECT o.name, i.name, i.status, k.n, index_col(o.name, i.indid, k.n, o.uid)
        FROM sysindexes i
        JOIN sysobjects o ON o.id = i.id
        JOIN sysusers u ON u.uid = o.uid
        JOIN ({string.Join(" UNION ALL ", Enumerable.Range(1, 31).Select(n => $"SELECT {n} AS n"))}) k ON k.n <= i.keycnt
        WHERE o.type = 'U' AND u.name = @owner AND i.indid BETWEEN 1 AND 250
        ORDER BY o.name, i.name, k.n
        """;

    // References within the current database: one row holding all key pairs.
    private static readonly string ForeignKeysQuery = $"""
        SELECT object_name(r.constrid), o.name, user_name(ro.uid), ro.name, r.keycnt,
               {string.Join(", ", Enumerable.Range(1, 16).Select(n => $"col_name(r.tableid, r.fokey{n}), col_name(r.reftabid, r.refkey{n})"))}
        FROM sysreferences r
        JOIN sysobjects o ON o.id = r.tableid
        JOIN sysusers u ON u.uid = o.uid
        JOIN sysobjects ro ON ro.id = r.reftabid
        WHERE u.name = @owner AND r.frgndbname IS NULL
        """;

    /// <summary>
    /// True for the type names that are used as the column's base type directly; anything else
    /// falls back to the resolved systypes name.
    /// </summary>
    private static bool Known(string type) => type switch
    {
        "bit" or "int" or "tinyint" or "integer" or "numeric" or "decimal" or "unichar"
            or "unitext" or "varchar" or "sysname" or "bigtime" or "smallint" or "nvarchar" or "datetime"
            or "bigint" or "binary" or "unsigned smallint" or "unsigned int" or "unsigned bigint"
            or "money" or "float" or "nchar" or "image" or "smallmoney" or "univarchar" or "real"
            or "char" or "text" or "time" or "date" or "double precision" or "longsysname" or "bigdatetime"
            or "varbinary" or "timestamp" or "smalldatetime" => true,
        _ => false
    };

    /// <summary>Rebuilds the vendor type string from its base type, lengths and scale.</summary>
    internal static string Describe(string type, int? length, int? precision, int? scale)
    {
        var inv = CultureInfo.InvariantCulture;
        // numeric and decimal default to precision 18 and scale 0 when null, so numeric with no
        // precision becomes numeric(18,0); sized types take the length, so varchar with length 10
        // becomes varchar(10); other types are returned unchanged.
        return type switch
        {
            "numeric" or "decimal" => string.Format(inv, "{0}({1},{2})", type, precision ?? 18, scale ?? 0),
            "varchar" or "unichar" or "char" or "nchar" or "nvarchar" or "univarchar" or "binary" or "varbinary"
                => string.Format(inv, "{0}({1})", type, length),
            _ => type
        };
    }

    /// <summary>
    /// Runs one owner-filtered query and passes each row to onRow while the reader is open, so the
    /// callback must copy what it needs rather than keep the reader; the reader is disposed before
    /// the command, and before the next query starts on the same connection.
    /// </summary>
    private static async Task QueryAsync(AseConnection connection, string sql, string owner, Action<DbDataReader> onRow, CancellationToken ct)
    {
        var command = connection.CreateCommand();
        try
        {
            command.CommandText = sql;
            // Catalog queries get 300 seconds rather than the default.
            command.CommandTimeout = 300;
            var owner_param = command.CreateParameter();
            owner_param.ParameterName = "@owner";
            owner_param.DbType = DbType.String;
            owner_param.Value = owner;
            command.Parameters.Add(owner_param);
            var reader = await command.ExecuteReaderAsync(ct);
            try { while (await reader.ReadAsync(ct)) onRow(reader); }
            finally { await reader.DisposeAsync(); }
        }
        finally
        {
            await command.DisposeAsync();
        }
    }

    /// <summary>
    /// Turns a database null into an empty string and trims padding, so fixed-width catalog names
    /// compare equal across queries.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty).Trim();

    /// <summary>
    /// Converts the value to int; a null stays null so callers can choose their own default.
    /// </summary>
    private static int? Int(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the existing value for the key, or stores and returns a new empty one, so callers
    /// can append without checking first.
    /// </summary>
    private static TValue GetOrAdd<TValue>(Dictionary<string, TValue> dictionary, string key) where TValue : new()
    {
        if (!dictionary.TryGetValue(key, out var value))
        {
            value = new TValue();
            dictionary[key] = value;
        }
        return value;
    }
}
