/*
 * Builds SQLite DDL text from a table model for one lifecycle phase (drop, create table or create
 * indexes) and runs DDL blocks against the database. ExecuteAsync takes the same per-database
 * semaphore that SqliteBulkWriter uses, so schema changes and bulk inserts to one database run one
 * at a time. CreateTable decides whether the primary key becomes an inline auto-increment column
 * or a table-level constraint. CreateIndexes names each index through IndexName.
 */
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Sqlite;

/// <summary>
/// Emits and applies simplified SQLite DDL and indexes.
/// </summary>
internal sealed class SqliteSchemaWriter : ISchemaWriter
{
    private ConnectionSettings _settings;
    private SqliteDialect _dialect;
    private SqliteTypeMapper _types;

    /// <summary>
    /// Initializes a SQLite schema writer.
    /// </summary>
    /// <param name="settings">Destination settings.</param>
    /// <param name="dialect">SQLite dialect.</param>
    /// <param name="types">Type mapper.</param>
    public SqliteSchemaWriter(ConnectionSettings settings, SqliteDialect dialect, SqliteTypeMapper types)
    {
        _settings = settings;
        _dialect = dialect;
        _types = types;
    }

    /// <summary>
    /// Generates DDL for a lifecycle phase.
    /// </summary>
    /// <param name="t">Table model.</param>
    /// <param name="phase">Lifecycle phase.</param>
    /// <returns>DDL text.</returns>
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Phases other than these three yield an empty string, which ExecuteAsync skips without
        // opening a connection.
        return phase switch
        {
            DdlPhase.DropExisting => "DROP TABLE IF EXISTS " + _dialect.QuoteIdentifier(t.Name) + ";" + Environment.NewLine,
            DdlPhase.Tables => CreateTable(t),
            DdlPhase.Indexes => CreateIndexes(t),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Executes a DDL block.
    /// </summary>
    /// <param name="ddl">DDL statements.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task that completes when execution ends.</returns>
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        // Blank DDL returns before the gate is taken, so a phase with nothing to emit costs no
        // lock or connection.
        if (string.IsNullOrWhiteSpace(ddl))
        {
            return;
        }

        // Gate is keyed by SqliteConnectionFactory.LockKey, so this waits for any bulk write or
        // other DDL on the same database to finish.
        var gate = SqliteBulkWriter.Gate(_settings);
        await gate.WaitAsync(ct);
        try
        {
            await using var connection = SqliteConnectionFactory.Create(_settings, SqliteOpenMode.ReadWriteCreate);
            await connection.OpenAsync(ct);
            await using var command = connection.CreateCommand();
            // The whole block, possibly several semicolon-separated statements, is sent as one
            // command text.
            command.CommandText = ddl;
            await command.ExecuteNonQueryAsync(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Computes a target index name.
    /// </summary>
    /// <param name="t">Table.</param>
    /// <param name="index">Index.</param>
    /// <returns>Index name.</returns>
    internal string IndexName(TableModel t, IndexModel index)
    {
        // Example: table "Orders" keeps index "IX_Orders_Date" unchanged, but "IX_Date" becomes
        // "Orders_IX_Date"; the match ignores case.
        return index.Name.Contains(t.Name, StringComparison.OrdinalIgnoreCase)
            ? index.Name
            : t.Name + "_" + index.Name;
    }

    private string Columns(IEnumerable<string> names)
    {
        return string.Join(", ", names.Select(_dialect.QuoteIdentifier));
    }

    private string CreateTable(TableModel t)
    {
        var n = Environment.NewLine;
        // Set only for a single-column key whose column is an identity of type Int16, Int32 or
        // Int64; a composite or non-identity key leaves it null.
        var pk = t.PrimaryKey.Count == 1
            ? t.Columns.FirstOrDefault(c => c.IsIdentity && c.Name == t.PrimaryKey[0] &&
                (c.Type == CanonicalType.Int16 || c.Type == CanonicalType.Int32 || c.Type == CanonicalType.Int64))
            : null;
        var parts = new List<string>();
        foreach (var column in t.Columns)
        {
            var definition = new StringBuilder("    ").Append(_dialect.QuoteIdentifier(column.Name)).Append(' ');
            if (column == pk)
            {
                // The native type, NOT NULL and default are not emitted for this column; only this
                // exact clause is written.
                definition.Append("INTEGER PRIMARY KEY AUTOINCREMENT");
            }
            else
            {
                definition.Append(_types.ToNative(column));
                if (!column.Nullable)
                {
                    definition.Append(" NOT NULL");
                }

                if (!string.IsNullOrWhiteSpace(column.DefaultExpression))
                {
                    // The default expression is appended as raw text, so it must already be valid
                    // SQLite.
                    definition.Append(" DEFAULT ").Append(column.DefaultExpression);
                }
            }

            parts.Add(definition.ToString());
        }

        // A key not written inline becomes a table constraint, e.g. PRIMARY KEY ("A", "B") for a
        // two-column key.
        if (pk is null && t.PrimaryKey.Count > 0)
        {
            parts.Add($"    PRIMARY KEY ({Columns(t.PrimaryKey)})");
        }

        foreach (var key in t.ForeignKeys)
        {
            parts.Add(
                $"    CONSTRAINT {_dialect.QuoteIdentifier(key.Name)} FOREIGN KEY ({Columns(key.Columns)}) " +
                $"REFERENCES {_dialect.QuoteIdentifier(key.RefTable)} ({Columns(key.RefColumns)})");
        }

        // Column lines and constraints are joined by a comma and newline, one per line inside the
        // parentheses.
        return $"CREATE TABLE {_dialect.QuoteIdentifier(t.Name)} ({n}{string.Join(","+n, parts)}{n});{n}";
    }

    private string CreateIndexes(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (var index in t.Indexes)
        {
            // IF NOT EXISTS lets the index phase run again without failing on an index that
            // already has this name.
            sb.Append("CREATE ").Append(index.Unique ? "UNIQUE " : string.Empty)
              .Append("INDEX IF NOT EXISTS ")
              .Append(_dialect.QuoteIdentifier(IndexName(t, index)))
              .Append(" ON ")
              .Append(_dialect.QuoteIdentifier(t.Name))
              .Append(" (")
              .Append(Columns(index.Columns))
              .Append(");")
              .Append(Environment.NewLine);
        }

        return sb.ToString();
    }
}
