/*
 * Reads one owner's tables from the Informix system catalog into a SchemaModel with row estimates,
 * canonical columns, primary keys, unique and plain indexes, and foreign keys. ReadAsync runs five
 * owner-filtered queries in order on one connection and fills dictionaries keyed by tabid. The
 * column query must run first, because every later step turns key-part column numbers into names
 * through columnNames. Foreign keys are held back until the column names of referenced tables
 * owned by others are fetched, and only then are they resolved and attached.
 */
using System.Data.Common;
using System.Globalization;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Informix;

/// <summary>Reads table structures from the Informix system catalog.</summary>
internal sealed class InformixSchemaReader(ConnectionSettings settings, InformixTypeMapper mapper) : ISchemaReader
{
    /// <summary>The sixteen key-part slots of sysindexes, 1 … 16.</summary>
    private static readonly string Parts = string.Join(", ", Enumerable.Range(1, 16).Select(i => $"i.part{i}"));

    /// <summary>The same slots of the referenced primary-key index.</summary>
    private static readonly string RefParts = string.Join(", ", Enumerable.Range(1, 16).Select(i => $"pi.part{i}"));

    /// <summary>The owner filter shared by every child query.</summary>
    private const string OwnerFilter = "t.tabtype = 'T' AND t.tabid >= 100 AND LOWER(t.owner) = ?";

    /// <inheritdoc />
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schema);

        // Surrounding spaces and double quotes are removed and the name is lowercased to match
        // LOWER(t.owner). For example, ` "Sales" ` becomes `sales`.
        string owner = schema.Trim().Trim('"').ToLowerInvariant();
        Dictionary<int, (string Name, string Schema, long? Rows)> tables = new();
        Dictionary<int, List<ColumnModel>> columns = new();
        Dictionary<(int Tabid, int Colno), string> columnNames = new();
        Dictionary<int, List<string>> primaryKeys = new();
        Dictionary<int, List<IndexModel>> indexes = new();
        Dictionary<int, List<ForeignKeyModel>> foreignKeys = new();
        // Foreign keys wait here because their referenced table may belong to another owner whose
        // column names are not yet in columnNames.
        List<(int Tabid, string Name, int[] Columns, string RefSchema, string RefTable, int RefTabid, int[] RefColumns)> pendingForeignKeys = new();

        await using var connection = await OdbcSupport.OpenAsync(InformixConnectionFactory.BuildConnectionString(settings), ct).ConfigureAwait(false);

        // nrows is read as a double and rounded to a long, and a null count stays null.
        await QueryAsync(connection, "SELECT t.tabid, t.tabname, t.owner, t.nrows FROM systables t WHERE t.tabtype = 'T' AND t.tabid >= 100 AND LOWER(t.owner) = ?", owner, reader => tables[Int(reader, 0)] = (Text(reader, 1), Text(reader, 2), reader.IsDBNull(3) ? null : (long?)Math.Round(Convert.ToDouble(reader.GetValue(3), CultureInfo.InvariantCulture))), ct).ConfigureAwait(false);

        // The extended type name is joined only when extended_id > 0. Ordering by colno keeps each
        // table's column list in declared order.
        await QueryAsync(connection, """
            SELECT c.tabid, c.colno, c.colname, c.coltype, c.collength, x.name
            FROM syscolumns c
            JOIN systables t ON t.tabid = c.tabid
            LEFT JOIN sysxtdtypes x ON x.extended_id = c.extended_id AND c.extended_id > 0
            WHERE t.tabtype = 'T' AND t.tabid >= 100 AND LOWER(t.owner) = ?
            ORDER BY c.tabid, c.colno
            """, owner, reader =>
        {
            int tabid = Int(reader, 0);
            string name = Text(reader, 2);
            int coltype = Int(reader, 3);
            int collength = Int(reader, 4);
            // Every (tabid, colno) pair is recorded so that Resolve can later turn key parts into
            // names.
            columnNames[(tabid, Int(reader, 1))] = name;
            GetOrAdd(columns, tabid).Add(mapper.ToCanonical(Native(name, coltype, collength, reader.IsDBNull(5) ? null : Text(reader, 5))));
        }, ct).ConfigureAwait(false);

        // Parts puts part1 to part16 at ordinals 3 to 18, which is where ReadParts starts.
        await QueryAsync(connection, "SELECT co.tabid, co.constrname, co.constrtype, " + Parts + """

            FROM sysconstraints co
            JOIN systables t ON t.tabid = co.tabid
            JOIN sysindexes i ON i.idxname = co.idxname AND i.tabid = co.tabid
            WHERE co.constrtype IN ('P', 'U') AND t.tabtype = 'T' AND t.tabid >= 100 AND LOWER(t.owner) = ?
            """, owner, reader =>
        {
            int tabid = Int(reader, 0);
            List<string> resolved = Resolve(columnNames, tabid, ReadParts(reader, 3));
            // 'P' becomes the table's primary key. The only other value this query admits, 'U',
            // becomes a unique index named after the constraint.
            if (Text(reader, 2) == "P")
            {
                primaryKeys[tabid] = resolved;
                return;
            }

            GetOrAdd(indexes, tabid).Add(new IndexModel(Text(reader, 1), resolved, Unique: true));
        }, ct).ConfigureAwait(false);

        // Indexes that back a constraint are excluded, so keys already read by the previous query
        // are not listed twice.
        await QueryAsync(connection, $"""
            SELECT i.tabid, i.idxname, i.idxtype, {Parts}
            FROM sysindexes i
            JOIN systables t ON t.tabid = i.tabid
            WHERE {OwnerFilter}
              AND NOT EXISTS (SELECT 1 FROM sysconstraints co WHERE co.tabid = i.tabid AND co.idxname = i.idxname)
            """, owner, reader =>
        {
            string name = reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
            // Empty names and names beginning with a space are skipped. Other names are trimmed
            // before use.
            if (name.Length == 0 || name[0] == ' ')
            {
                return;
            }

            int tabid = Int(reader, 0);
            GetOrAdd(indexes, tabid).Add(new IndexModel(name.Trim(), Resolve(columnNames, tabid, ReadParts(reader, 3)), Unique: Text(reader, 2) == "U"));
        }, ct).ConfigureAwait(false);

        // The columns are laid out as tabid, name, owner, tabname and referenced tabid at 0 to 4,
        // the child's parts at 5 to 20, and the referenced index's parts at 21 to 36.
        await QueryAsync(connection, $"""
            SELECT co.tabid, co.constrname, pt.owner, pt.tabname, pt.tabid, {Parts}, {RefParts}
            FROM sysconstraints co
            JOIN systables t ON t.tabid = co.tabid
            JOIN sysreferences r ON r.constrid = co.constrid
            JOIN sysconstraints pc ON pc.constrid = r.primary
            JOIN systables pt ON pt.tabid = r.ptabid
            JOIN sysindexes i ON i.idxname = co.idxname AND i.tabid = co.tabid
            JOIN sysindexes pi ON pi.idxname = pc.idxname AND pi.tabid = pc.tabid
            WHERE co.constrtype = 'R' AND {OwnerFilter}
            """, owner, reader => pendingForeignKeys.Add((
                Int(reader, 0),
                Text(reader, 1),
                ReadParts(reader, 5),
                Text(reader, 2),
                Text(reader, 3),
                Int(reader, 4),
                ReadParts(reader, 21))), ct).ConfigureAwait(false);

        // Referenced columns can live behind tables selected out, so fetch any
        // that were not already seen.
        foreach (int tabid in pendingForeignKeys.Select(f => f.RefTabid).Distinct().Where(id => !tables.ContainsKey(id)))
        {
            // Only distinct referenced tabids missing from tables are queried, by tabid and
            // without the owner filter.
            await using var command = connection.CreateCommand();

            command.CommandText = "SELECT colno, colname FROM syscolumns WHERE tabid = ?";
            command.Parameters.Add(new System.Data.Odbc.OdbcParameter("tabid", tabid));

            await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                columnNames[(tabid, Int(reader, 0))] = Text(reader, 1);
            }
        }

        foreach (var fk in pendingForeignKeys)
        {
            // Both sides are resolved now that every referenced column name is known. Unknown
            // numbers fall back to digits.
            GetOrAdd(foreignKeys, fk.Tabid).Add(new ForeignKeyModel(fk.Name, Resolve(columnNames, fk.Tabid, fk.Columns), fk.RefSchema, fk.RefTable, Resolve(columnNames, fk.RefTabid, fk.RefColumns)));
        }

        // With no tables found, the normalised owner stands in as the schema name. Otherwise the
        // trimmed catalog owner of the first entry is used.
        string schemaName = tables.Count > 0 ? tables.Values.First().Schema : owner;
        // Tables without any column rows are dropped. The rest are sorted by name, ignoring case,
        // and missing key, index or foreign key lists become empty.
        List<TableModel> ordered = tables
            .Where(p => columns.ContainsKey(p.Key))
            .OrderBy(p => p.Value.Name, StringComparer.OrdinalIgnoreCase)
            .Select(p => new TableModel(
                p.Value.Schema,
                p.Value.Name,
                columns[p.Key],
                primaryKeys.TryGetValue(p.Key, out var pk) ? pk : [],
                indexes.TryGetValue(p.Key, out var idx) ? idx : [],
                foreignKeys.TryGetValue(p.Key, out var fks) ? fks : [],
                p.Value.Rows))
            .ToList();

        return new SchemaModel(schemaName, ordered);
    }

    /// <summary>
    /// Only the low byte selects the type, so a coltype of 258 gives type 2. The full coltype is
    /// still passed to the nullability and serial checks.
    /// </summary>
    internal static NativeColumnInfo Native(string name, int coltype, int collength, string? extendedName)
    {
        // coltype carries flags such as NOT NULL above its low byte, so only
        // the low byte names the type.
        int type = coltype & 0xFF;
        // Some types take the whole collength and some only its low byte. Types 40 and 41 carry a
        // length only when their extended name is lvarchar, and all others have none.
        int? length = type switch
        {
            0 or 15 or 43 => collength,
            13 or 16 => collength & 0xFF,
            40 or 41 when string.Equals(extendedName?.Trim(), "lvarchar", StringComparison.OrdinalIgnoreCase) => collength,
            _ => null,
        };

        // DECIMAL and MONEY keep the precision in the high byte and the scale
        // in the low byte, where 255 means no fixed scale.
        int? precision = type is 5 or 8 ? collength >> 8 : null;
        // For example, collength 4098 (0x1002) gives precision 16 and scale 2, while 0x10FF gives
        // precision 16 and no scale.
        int? scale = type is 5 or 8 && (collength & 0xFF) != 0xFF ? collength & 0xFF : null;

        return new NativeColumnInfo(
            name,
            InformixCatalogTypes.Describe(coltype, collength, extendedName),
            length,
            precision,
            scale,
            InformixCatalogTypes.IsNullable(coltype),
            InformixCatalogTypes.IsSerial(coltype),
            null,
            null);
    }

    /// <summary>
    /// Reads up to 16 slots starting at the given ordinal and stops at the first null or zero.
    /// Negative values are stored as positive, so 3, -5, 0, 7 yields [3, 5].
    /// </summary>
    private static int[] ReadParts(DbDataReader reader, int first)
    {
        List<int> parts = new(16);

        for (int i = 0; i < 16; i++)
        {
            int value = reader.IsDBNull(first + i) ? 0 : Convert.ToInt32(reader.GetValue(first + i), CultureInfo.InvariantCulture);
            if (value == 0)
            {
                break;
            }

            parts.Add(Math.Abs(value));
        }

        return parts.ToArray();
    }

    /// <summary>
    /// A column number with no known name is returned as its digits, e.g. "7".
    /// </summary>
    private static List<string> Resolve(Dictionary<(int Tabid, int Colno), string> names, int tabid, int[] parts) =>
        parts.Select(colno => names.TryGetValue((tabid, colno), out var name) ? name : colno.ToString(CultureInfo.InvariantCulture)).ToList();

    /// <summary>
    /// Every query binds owner as its single positional parameter and runs with a 300-second
    /// timeout. onRow is called once per row, in order, before the reader is disposed.
    /// </summary>
    private static async Task QueryAsync(System.Data.Odbc.OdbcConnection connection, string sql, string owner, Action<DbDataReader> onRow, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();

        command.CommandText = sql;
        command.CommandTimeout = 300;
        command.Parameters.Add(new System.Data.Odbc.OdbcParameter("owner", owner));

        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            onRow(reader);
        }
    }

    /// <summary>
    /// A null value becomes an empty string. Values are trimmed because catalog text can carry
    /// padding.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? string.Empty : (Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty).Trim();

    /// <summary>
    /// A null value reads as 0, which ReadParts treats as the end of the key parts.
    /// </summary>
    private static int Int(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static List<T> GetOrAdd<T>(Dictionary<int, List<T>> dictionary, int key)
    {
        // Creates and stores an empty list on first use, so callers can add without checking for
        // the key.
        if (!dictionary.TryGetValue(key, out var list))
        {
            list = [];
            dictionary[key] = list;
        }

        return list;
    }
}
