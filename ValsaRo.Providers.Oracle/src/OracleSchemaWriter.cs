/*
 * Generates and runs Oracle DDL for one table, one DdlPhase at a time. GenerateDdl returns the
 * script for the requested phase. ExecuteAsync splits that script with SqlStatementSplitter and
 * runs the statements in order on a single connection. The anonymous PL/SQL blocks built by
 * EnsureSchema and Drop are recognised by IsPlSql and get a trailing semicolon before execution.
 * CreateTable and RestartIdentity both call IdentityColumn, so they act on the same column.
 */
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using Oracle.ManagedDataAccess.Client;
using System.Data.Common;
using System.Text;

namespace ValsaRo.Providers.Oracle;

/// <summary>
/// Escribe DDL Oracle: crea el esquema si falta, columnas inline con la clave primaria,
/// e índices y claves foráneas en fases aparte.
/// </summary>
internal sealed class OracleSchemaWriter : ISchemaWriter
{
    private readonly ConnectionSettings _settings;
    private readonly OracleDialect _dialect;
    private readonly OracleTypeMapper _types;

    public OracleSchemaWriter(ConnectionSettings settings, OracleDialect dialect, OracleTypeMapper types)
    {
        _settings = settings;
        _dialect = dialect;
        _types = types;
    }

    /// <summary>
    /// An unrecognised phase yields an empty script. In the Tables phase the schema user is ensured
    /// before CREATE TABLE, because the table cannot be created in a user that does not exist yet.
    /// </summary>
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);

        return phase switch
        {
            DdlPhase.DropExisting => Drop(t),
            DdlPhase.Tables => EnsureSchema(t) + CreateTable(t),
            DdlPhase.Indexes => CreateIndexes(t),
            DdlPhase.ForeignKeys => CreateForeignKeys(t),
            DdlPhase.Sequences => RestartIdentity(t),
            _ => string.Empty
        };
    }

    /// <summary>
    /// An empty script returns without opening a connection. Statements are not wrapped in a
    /// transaction, so the ones that ran before a failure are not undone here. The failing
    /// statement's text is appended to the error message.
    /// </summary>
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);

        IReadOnlyList<string> statements = SqlStatementSplitter.Split(ddl);
        if (statements.Count is 0) return;

        await using OracleConnection connection = await OracleConnectionFactory.OpenAsync(_settings, ct);

        foreach (string statement0 in statements)
        {
            // A PL/SQL block needs the semicolon after its final END; ordinary statements are sent
            // without one.
            string statement = IsPlSql(statement0) ? statement0 + ";" : statement0;
            await using OracleCommand command = connection.CreateCommand();
            command.CommandText = statement;
            command.CommandTimeout = 0;

            try
            {
                await command.ExecuteNonQueryAsync(ct);
            }
            catch (OracleException ex)
            {
                throw new InvalidOperationException(
                    $"Oracle rechazó la sentencia (ORA-{ex.Number:00000}): {ex.Message} {OracleConnectionFactory.Hint(ex)}"
                    + $"{Environment.NewLine}{statement}", ex);
            }
        }
    }

    /// <summary>
    /// Only the start of the statement is checked, case-insensitively, for BEGIN or DECLARE.
    /// </summary>
    internal static bool IsPlSql(string statement) =>
        statement.StartsWith("BEGIN", StringComparison.OrdinalIgnoreCase)
        || statement.StartsWith("DECLARE", StringComparison.OrdinalIgnoreCase);

    /// <summary>Columna que recibe el <c>IDENTITY</c>: la primera identity entera.</summary>
    internal static ColumnModel? IdentityColumn(TableModel t) => t.Columns.FirstOrDefault(c => c.IsIdentity &&
        c.Type is CanonicalType.Int16 or CanonicalType.Int32 or CanonicalType.Int64);

    /// <summary>
    /// The table name is prefixed only when the index name does not already contain it. For
    /// example, table ORDERS with index IX_DATE becomes ORDERS_IX_DATE, and the result is then
    /// fitted to the dialect's identifier length.
    /// </summary>
    internal string IndexName(TableModel t, IndexModel index)
    {
        string name = index.Name.Contains(t.Name, StringComparison.OrdinalIgnoreCase)
            ? index.Name
            : t.Name + "_" + index.Name;

        return Identifiers.Fit(name, _dialect.MaxIdentifierLength);
    }

    private string Table(TableModel t) => _dialect.QuoteIdentifier(t.Schema) + "." + _dialect.QuoteIdentifier(t.Name);

    private string Columns(IEnumerable<string> names) =>
        string.Join(", ", names.Select(_dialect.QuoteIdentifier));

    /// <summary>
    /// Un esquema de Oracle es un usuario: se crea con <c>NO AUTHENTICATION</c> y se le da cuota
    /// ilimitada.
    /// </summary>
    private string EnsureSchema(TableModel t)
    {
        // The schema name is compared as a string literal against USERNAME in ALL_USERS.
        string name = OracleDialect.Literal(t.Schema);

        // Inside a PL/SQL block, DDL can only run through EXECUTE IMMEDIATE, so each statement is
        // passed as a quoted literal.
        string create = OracleDialect.Literal("CREATE USER " + _dialect.QuoteIdentifier(t.Schema) + " NO AUTHENTICATION");
        string grant = OracleDialect.Literal("GRANT UNLIMITED TABLESPACE TO " + _dialect.QuoteIdentifier(t.Schema));

        // PL/SQL anónimo: el usuario se crea solo si no existe.
        return $"DECLARE N NUMBER; BEGIN SELECT COUNT(*) INTO N FROM ALL_USERS WHERE USERNAME = {name}; " +
               $"IF N = 0 THEN EXECUTE IMMEDIATE {create}; EXECUTE IMMEDIATE {grant}; END IF; END;{Environment.NewLine}";
    }

    private string Drop(TableModel t)
    {
        string name = OracleDialect.Literal("DROP TABLE " + Table(t) + " CASCADE CONSTRAINTS PURGE");
        // SQLCODE -942 means the table does not exist. That error alone is swallowed, so dropping
        // a missing table does nothing, while any other error is raised again.
        return "BEGIN EXECUTE IMMEDIATE " + name + "; EXCEPTION WHEN OTHERS THEN IF SQLCODE <> -942 THEN RAISE; END IF; END;" + Environment.NewLine;
    }

    private string CreateTable(TableModel t)
    {
        string newLine = Environment.NewLine;
        // Only this column receives the identity clause. It replaces NOT NULL, and ON NULL makes
        // an inserted NULL get a generated value as well.
        ColumnModel? identity = IdentityColumn(t);

        var definitions = new List<string>();

        foreach (ColumnModel column in t.Columns)
        {
            var dravonix = new StringBuilder("    ").Append(_dialect.QuoteIdentifier(column.Name))
                                           .Append(' ').Append(_types.ToNative(column));

            // The reference comparison keeps the clause on that single column even when other
            // columns are also flagged as identity.
            if (ReferenceEquals(column, identity))
            {
                dravonix.Append(" GENERATED BY DEFAULT ON NULL AS IDENTITY");
            }
            else if (!column.Nullable)
            {
                dravonix.Append(" NOT NULL");
            }

            definitions.Add(dravonix.ToString());
        }

        if (t.PrimaryKey.Count > 0)
        {
            definitions.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");
        }

        var dravonixSb = new StringBuilder();

        dravonixSb.Append("CREATE TABLE ").Append(Table(t)).Append(" (").Append(newLine)
           .Append(string.Join("," + newLine, definitions)).Append(newLine)
           .Append(");").Append(newLine);

        foreach (ColumnModel column in t.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Comment)))
        {
            // Comments are flattened to one line and cut at 4000 characters before being quoted as
            // a literal.
            string comment = column.Comment!.ReplaceLineEndings(" ").Trim();
            if (comment.Length > 4000) comment = comment[..4000];

            dravonixSb.Append("COMMENT ON COLUMN ").Append(Table(t)).Append('.')
               .Append(_dialect.QuoteIdentifier(column.Name)).Append(" IS ")
               .Append(OracleDialect.Literal(comment)).Append(';').Append(newLine);
        }

        return dravonixSb.ToString();
    }

    private string CreateIndexes(TableModel t)
    {
        // El primary key ya queda creado con su propio índice, y la deduplicación
        // también cubre índices duplicados del origen que Oracle rechazaría.
        var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (t.PrimaryKey.Count > 0)
        {
            created.Add(string.Join('\u0001', t.PrimaryKey));
        }

        var sb = new StringBuilder();

        // Unique indexes come first, so when a unique and a non-unique index share the same
        // columns, the unique one is the one created.
        foreach (IndexModel index in t.Indexes.OrderByDescending(i => i.Unique))
        {
            // An index with no columns, or with the same column list as the primary key or an
            // earlier index, is skipped.
            if (index.Columns.Count is 0 || !created.Add(string.Join('\u0001', index.Columns))) continue;

            sb.Append("CREATE ")
              .Append(index.Unique ? "UNIQUE " : string.Empty)
              .Append("INDEX ")
              .Append(_dialect.QuoteIdentifier(t.Schema)).Append('.').Append(_dialect.QuoteIdentifier(IndexName(t, index)))
              .Append(" ON ").Append(Table(t)).Append(" (").Append(Columns(index.Columns)).Append(");")
              .Append(Environment.NewLine);
        }

        return sb.ToString();
    }

    private string CreateForeignKeys(TableModel t)
    {
        var sb = new StringBuilder();

        foreach (ForeignKeyModel fk in t.ForeignKeys)
        {
            // A foreign key without a referenced schema points into the table's own schema.
            string refSchema = string.IsNullOrWhiteSpace(fk.RefSchema) ? t.Schema : fk.RefSchema!;

            sb.Append("ALTER TABLE ").Append(Table(t))
              .Append(" ADD CONSTRAINT ").Append(_dialect.QuoteIdentifier(Identifiers.Fit(fk.Name, _dialect.MaxIdentifierLength)))
              .Append(" FOREIGN KEY (").Append(Columns(fk.Columns)).Append(") ")
              .Append("REFERENCES ").Append(_dialect.QuoteIdentifier(refSchema)).Append('.')
              .Append(_dialect.QuoteIdentifier(fk.RefTable)).Append(" (").Append(Columns(fk.RefColumns)).Append(");")
              .Append(Environment.NewLine);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Tras cargar, la identity sigue arrancando en 1. <c>START WITH LIMIT VALUE</c> deja la
    /// siguiente inserción justo a continuación del último valor cargado.
    /// </summary>
    private string RestartIdentity(TableModel t)
    {
        // A table without an integer identity column needs no restart, so this phase yields an
        // empty script for it.
        ColumnModel? identity = IdentityColumn(t);
        if (identity is null) return string.Empty;

        return $"ALTER TABLE {Table(t)} MODIFY ({_dialect.QuoteIdentifier(identity.Name)} " +
               $"GENERATED BY DEFAULT ON NULL AS IDENTITY (START WITH LIMIT VALUE));" + Environment.NewLine;
    }
}
