using System.Data.Common;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sqlite;

/// <summary>Reads a SQLite database through the PRAGMA table-valued functions into the canonical model, table by table over
/// one connection.</summary>
internal sealed class SqliteSchemaReader : ISchemaReader
{
    private readonly ConnectionSettings _settings;
    private readonly SqliteTypeMapper _mapper;

    /// <summary>Creates the component.</summary>
    public SqliteSchemaReader(ConnectionSettings settings, SqliteTypeMapper mapper)
    {
        _settings = settings;
        _mapper = mapper;
    }

    /// <summary>Reads every user table, in name order, into the canonical model labelled <paramref name="schema"/> — <c>main</c>
    /// if the argument is empty. It opens a read-only connection and reads each table's columns, primary key, indexes,
    /// foreign keys and row count.</summary>
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        var label = string.IsNullOrWhiteSpace(schema) ? "main" : schema;
        var connection = SqliteConnectionFactory.Create(_settings, SqliteOpenMode.ReadOnly);
        try
        {
            await connection.OpenAsync(ct);
            var names = new List<string>();
            var command = connection.CreateCommand();
            try
            {
                // Views and SQLite's internal tables are excluded. Names come back sorted, so
                // tables are read in name order.
                command.CommandText =
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
                var reader = await command.ExecuteReaderAsync(ct);
                try
                {
                    while (await reader.ReadAsync(ct)) names.Add(reader.GetString(0));
                }
                finally
                {
                    if (reader is not null) await reader.DisposeAsync();
                }
            }
            finally
            {
                if (command is not null) await command.DisposeAsync();
            }
            // All names are read and their reader disposed before the per-table queries run on the
            // same connection.
            var tables = new List<TableModel>();
            foreach (var table in names) tables.Add(await ReadTableAsync(connection, label, table, ct));
            return new SchemaModel(label, tables);
        }
        finally
        {
            if (connection is not null) await connection.DisposeAsync();
        }
    }

    /// <summary>Reads one table: the columns in declaration order with the declared size split from the type, a single
    /// <c>INTEGER</c> primary-key column marked as a non-nullable identity; the primary key ordered by position; the indexes
    /// other than the primary-key index, skipping those on expressions and naming automatic ones <c>UQ_table_n</c>; the
    /// foreign keys grouped by id, falling back to the parent's primary key when the referenced columns are not named; and
    /// the row count.</summary>
    async Task<TableModel> ReadTableAsync(SqliteConnection connection, string label, string table, CancellationToken ct)
    {
        var raw = new List<(string Name, string Type, bool NotNull, int Pk)>();
        await QueryAsync(connection,
            "SELECT name, type, \"notnull\", pk FROM pragma_table_info(@t) ORDER BY cid",
            table, r => raw.Add((r.GetString(0), r.IsDBNull(1) ? string.Empty : r.GetString(1), r.GetInt64(2) != 0, (int)r.GetInt64(3))), ct);
        // pk is the 1-based position within the key and 0 for other columns, so this keeps key
        // order.
        var primaryKey = raw.Where(c => c.Pk > 0).OrderBy(c => c.Pk).Select(c => c.Name).ToList();
        // SQLite treats only a single-column key declared exactly as INTEGER as a rowid alias, so
        // INT or BIGINT keys are not marked identity. Such a column is reported non-nullable
        // whatever its NOT NULL flag says.
        var rowidAlias = primaryKey.Count == 1 && raw.First(c => c.Name == primaryKey[0]).Type.Trim().Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
        var columns = raw.Select(c =>
        {
            var (size, precision, scale) = ParseSize(c.Type);
            return _mapper.ToCanonical(new NativeColumnInfo(c.Name, c.Type, size, precision, scale,
                Nullable: !c.NotNull && !(rowidAlias && c.Name == primaryKey[0]),
                IsIdentity: rowidAlias && c.Name == primaryKey[0],
                DefaultExpression: null, Comment: null));
        }).ToList();
        var indexes = new List<IndexModel>();
        var indexNames = new List<(string Name, bool Unique)>();
        await QueryAsync(connection,
            "SELECT name, \"unique\", origin FROM pragma_index_list(@t)",
            table, r =>
            {
                // The primary-key index is left out because the key is carried separately. A null
                // origin counts as a created index.
                if ((r.IsDBNull(2) ? "c" : r.GetString(2)) != "pk")
                    indexNames.Add((r.GetString(0), r.GetInt64(1) != 0));
            }, ct);
        foreach (var (name, unique) in indexNames)
        {
            List<string?> parts = [];
            await QueryAsync(connection,
                "SELECT name FROM pragma_index_info(@t) ORDER BY seqno",
                name, r => parts.Add(r.IsDBNull(0) ? null : r.GetString(0)), ct);
            if (parts.Count == 0) continue;
            if (parts.Any(p => p is null)) continue;
            // Automatic indexes from UNIQUE constraints get a stable name. The number counts every
            // index kept so far, so with two indexes already added the next becomes UQ_table_3.
            var canonical = name.StartsWith("sqlite_autoindex_", StringComparison.Ordinal) ? $"UQ_{table}_{indexes.Count + 1}" : name;
            indexes.Add(new IndexModel(canonical, parts.Select(p => p!).ToList(), unique));
        }
        var foreignKeys = new List<ForeignKeyModel>();
        var grouped = new Dictionary<long, (string ParentTable, List<string> Columns, List<string?> Referenced)>();
        await QueryAsync(connection,
            "SELECT id, \"table\", \"from\", \"to\" FROM pragma_foreign_key_list(@t) ORDER BY id, seq",
            table, r =>
            {
                var id = r.GetInt64(0);
                // The tuple is copied out, but its lists are shared references, so the adds below
                // land in the stored group.
                if (!grouped.TryGetValue(id, out var group)) grouped[id] = group = (r.GetString(1), [], []);
                group.Columns.Add(r.GetString(2));
                group.Referenced.Add(r.IsDBNull(3) ? null : r.GetString(3));
            }, ct);
        foreach (var (id, (parentTable, columnNames, referenced)) in grouped)
        {
            var names = referenced.Any(c => c is null) ? null : referenced.Cast<string>().ToList();
            // A foreign key that names no referenced columns points at the parent's primary key.
            // If the parent has none, the list stays empty.
            if (names is null)
            {
                List<string> parentPk = [];
                await QueryAsync(connection,
                    "SELECT name FROM pragma_table_info(@t) WHERE pk > 0 ORDER BY pk",
                    parentTable, r => parentPk.Add(r.GetString(0)), ct);
                names = parentPk.Cast<string>().ToList();
            }
            // The id is formatted invariantly, for example FK_orders_customers_0.
            foreignKeys.Add(new ForeignKeyModel(string.Create(CultureInfo.InvariantCulture, $"FK_{table}_{parentTable}_{id}"), columnNames, label, parentTable, names.Select(c => c ?? string.Empty).ToList()));
        }
        long count;
        var countCommand = connection.CreateCommand();
        try
        {
            // A table name cannot be a parameter, so it is quoted into the text.
            countCommand.CommandText = "SELECT COUNT(*) FROM " + new SqliteDialect().QuoteIdentifier(table);
            count = Convert.ToInt64(await countCommand.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }
        finally
        {
            if (countCommand is not null) await countCommand.DisposeAsync();
        }
        return new TableModel(label, table, columns, primaryKey, indexes, foreignKeys, count);
    }

    /// <summary>Splits a declared size into its length, precision and scale — the length or precision first, the scale second,
    /// a spaced comma tolerated — and yields no size at all for no parenthesised declaration.</summary>
    internal static (int? Length, int? Precision, int? Scale) ParseSize(string declared)
    {
        var open = declared.IndexOf('(', StringComparison.Ordinal);
        var close = declared.IndexOf(')', StringComparison.Ordinal);
        // A missing parenthesis, or a ')' before the '(', means no size.
        if (open < 0 || close <= open) return (null, null, null);
        // Entries are trimmed, and NumberStyles.None rejects signs. DECIMAL(10, 2) gives (10, 10,
        // 2), VARCHAR(255) gives (255, 255, null), and a non-numeric entry gives null.
        var parts = declared[(open + 1)..close].Split(',', StringSplitOptions.TrimEntries);
        var first = int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var f) ? f : (int?)null;
        var scale = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var s) ? s : (int?)null;
        return (first, first, scale);
    }

    /// <summary>Runs a one-argument PRAGMA table-valued query and invokes the callback for every row.</summary>
    static async Task QueryAsync(SqliteConnection connection, string sql, string argument,
        Action<SqliteDataReader> onRow, CancellationToken ct)
    {
        var command = connection.CreateCommand();
        try
        {
            command.CommandText = sql;
            // Every query passes its single argument, a table or index name, as @t.
            command.Parameters.AddWithValue("@t", argument);
            var reader = await command.ExecuteReaderAsync(ct);
            try
            {
                while (await reader.ReadAsync(ct)) onRow(reader);
            }
            finally
            {
                if (reader is not null) await reader.DisposeAsync();
            }
        }
        finally
        {
            if (command is not null) await command.DisposeAsync();
        }
    }
}
