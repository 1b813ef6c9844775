/*
 * Turns a TableModel into ASE DDL one phase at a time and runs DDL text statement by statement.
 * GenerateDdl picks a builder for each DdlPhase, and all builders quote names through
 * SybaseDialect via Table and Columns; ExecuteAsync splits the text with SqlStatementSplitter and
 * runs each piece on a single connection. Because each phase yields separate text, foreign key
 * statements can be run after the tables they reference exist.
 */
using AdoNetCore.AseClient;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Sybase;

/// <summary>
/// Schema writer for the Sybase (ASE/SAP) target track. Emits native T-SQL with
/// bracketed identifiers, executes on an open ASE connection, and never
/// transforms data — value adaptation is the pipeline's job.
/// </summary>
internal sealed class SybaseSchemaWriter : ISchemaWriter
{
    private readonly ConnectionSettings _settings;
    private readonly SybaseDialect _dialect;
    private readonly SybaseTypeMapper _types;

    public SybaseSchemaWriter(ConnectionSettings settings, SybaseDialect dialect, SybaseTypeMapper types)
    {
        _settings = settings;
        _dialect = dialect;
        _types = types;
    }

    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        var NL = Environment.NewLine;

        // A phase with no case here yields an empty string.
        return phase switch
        {
            DdlPhase.DropExisting => $"IF OBJECT_ID({SybaseDialect.Literal(t.Schema + "." + t.Name)}) IS NOT NULL DROP TABLE {Table(t)};{NL}",
            DdlPhase.Tables => BuildCreateTable(t, NL),
            DdlPhase.Indexes => BuildIndexes(t, NL),
            DdlPhase.ForeignKeys => BuildForeignKeys(t, NL),
            _ => string.Empty
        };
    }

    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        var statements = SqlStatementSplitter.Split(ddl);
        // Empty input returns before any connection is opened.
        if (statements.Count == 0) return;

        var connection = await SybaseConnectionFactory.OpenAsync(_settings, ct);
        try
        {
            // Statements run in order and stop at the first failure; statements already run are
            // not undone by this method.
            foreach (var statement in statements)
            {
                var command = connection.CreateCommand();
                try
                {
                    command.CommandText = statement;
                    command.CommandTimeout = 0;
                    try
                    {
                        await command.ExecuteNonQueryAsync(ct);
                    }
                    catch (AseException ex)
                    {
                        // The wrapped exception carries the failing statement text along with the
                        // server message, and keeps the original as inner exception.
                        throw new InvalidOperationException("Sybase rechazó la sentencia: " + ex.Message + Environment.NewLine + statement, ex);
                    }
                }
                finally
                {
                    await command.DisposeAsync();
                }
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    private string BuildCreateTable(TableModel t, string NL)
    {
        // Only the first identity column whose type is Int32, Int64 or Decimal gets IDENTITY; any
        // other identity column is written as a plain NULL or NOT NULL column.
        var identity = t.Columns.FirstOrDefault(c => c.IsIdentity &&
            c.Type is CanonicalType.Int32 or CanonicalType.Int64 or CanonicalType.Decimal);
        var parts = t.Columns.Select(c =>
            $"    {_dialect.QuoteIdentifier(c.Name)} {_types.ToNative(c)}" +
            (ReferenceEquals(c, identity) ? " IDENTITY" : (c.Nullable ? " NULL" : " NOT NULL"))).ToList();

        // The primary key is added as an unnamed table constraint, and only when the table has key
        // columns.
        if (t.PrimaryKey.Count > 0)
            parts.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");

        return $"CREATE TABLE {Table(t)} ({NL}{string.Join("," + NL, parts)}{NL});{NL}";
    }

    private string BuildIndexes(TableModel t, string NL)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var ix in t.Indexes)
            sb.Append($"CREATE {(ix.Unique ? "UNIQUE " : string.Empty)}INDEX {_dialect.QuoteIdentifier(ix.Name)} ON {Table(t)} ({Columns(ix.Columns)});{NL}");
        return sb.ToString();
    }

    private string BuildForeignKeys(TableModel t, string NL)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var fk in t.ForeignKeys)
        {
            // A blank referenced schema falls back to the table's own schema.
            var refSchema = string.IsNullOrWhiteSpace(fk.RefSchema) ? t.Schema : fk.RefSchema!;
            sb.Append($"ALTER TABLE {Table(t)} ADD CONSTRAINT {_dialect.QuoteIdentifier(fk.Name)} FOREIGN KEY ({Columns(fk.Columns)}) " +
                      $"REFERENCES {_dialect.QuoteIdentifier(refSchema)}.{_dialect.QuoteIdentifier(fk.RefTable)} ({Columns(fk.RefColumns)});{NL}");
        }
        return sb.ToString();
    }

    private string Table(TableModel t) => $"{_dialect.QuoteIdentifier(t.Schema)}.{_dialect.QuoteIdentifier(t.Name)}";

    private string Columns(IEnumerable<string> names) => string.Join(", ", names.Select(_dialect.QuoteIdentifier));
}
