/*
 * Produces Informix DDL for one table per phase and runs DDL text over ODBC. GenerateDdl returns a
 * drop, a CREATE TABLE with the primary key inline, CREATE INDEX statements, or ALTER TABLE
 * foreign key statements, and an empty string for any other phase. Foreign keys are kept in their
 * own phase, apart from table creation. ExecuteAsync splits the text into statements and runs them
 * one by one on a single connection, stopping at the first statement the server rejects.
 */
using System.Text;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Informix;

/// <summary>Realises a schema snapshot on Informix through ODBC.</summary>
internal sealed class InformixSchemaWriter(ConnectionSettings settings, InformixDialect dialect, InformixTypeMapper types) : ISchemaWriter
{
    /// <inheritdoc />
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);

        return phase switch
        {
            DdlPhase.DropExisting => "DROP TABLE IF EXISTS " + Table(t) + ";" + Environment.NewLine,
            DdlPhase.Tables => CreateTable(t),
            DdlPhase.Indexes => CreateIndexes(t),
            DdlPhase.ForeignKeys => CreateForeignKeys(t),
            _ => string.Empty,
        };
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);

        // If there is nothing to run, no connection is opened.
        var statements = ValsaRo.Abstractions.Helpers.SqlStatementSplitter.Split(ddl);
        if (statements.Count == 0)
        {
            return;
        }

        await using var connection = await OdbcSupport.OpenAsync(InformixConnectionFactory.BuildConnectionString(settings), ct).ConfigureAwait(false);

        foreach (string statement in statements)
        {
            await using var command = connection.CreateCommand();

            command.CommandText = statement;
            // A timeout of 0 means no time limit for slow DDL.
            command.CommandTimeout = 0;

            try
            {
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            catch (System.Data.Odbc.OdbcException ex)
            {
                // No transaction is opened, so statements before the failing one stay applied. The
                // message includes the driver's description and the rejected statement.
                throw new InvalidOperationException("Informix rechazó la sentencia: " + OdbcSupport.Describe(ex) + Environment.NewLine + statement, ex);
            }
        }
    }

    /// <summary>Index names are instance-wide, so they are prefixed with the table.</summary>
    internal string IndexName(TableModel t, IndexModel index) =>
        index.Name.Contains(t.Name, StringComparison.OrdinalIgnoreCase) ? index.Name : Identifiers.Fit(t.Name + "_" + index.Name, dialect.MaxIdentifierLength);

    private string Table(TableModel t) => dialect.QuoteIdentifier(t.Schema) + "." + dialect.QuoteIdentifier(t.Name);

    private string Columns(IEnumerable<string> names) => string.Join(", ", names.Select(dialect.QuoteIdentifier));

    private string CreateTable(TableModel t)
    {
        string nl = Environment.NewLine;
        StringBuilder ddl = new();

        ddl.Append("CREATE TABLE ").Append(Table(t)).Append(" (").Append(nl);

        // The first integer identity column becomes Informix's SERIAL, which
        // generates the value itself.
        ColumnModel? identity = t.Columns.FirstOrDefault(c => c.IsIdentity && c.Type is CanonicalType.Int16 or CanonicalType.Int32 or CanonicalType.Int64);

        // Only the first integer identity column matches identity. Any later identity column falls
        // through to its normal mapped type.
        List<string> definitions = [];
        foreach (ColumnModel c in t.Columns)
        {
            StringBuilder def = new("    ");

            def.Append(dialect.QuoteIdentifier(c.Name)).Append(' ');

            if (ReferenceEquals(c, identity))
            {
                // Int64 becomes BIGSERIAL, and Int16 or Int32 becomes SERIAL, always NOT NULL.
                def.Append(c.Type == CanonicalType.Int64 ? "BIGSERIAL" : "SERIAL").Append(" NOT NULL");
            }
            else
            {
                def.Append(types.ToNative(c));
                if (!c.Nullable)
                {
                    def.Append(" NOT NULL");
                }
            }

            definitions.Add(def.ToString());
        }

        // The primary key is an unnamed table constraint and is omitted when it has no columns.
        if (t.PrimaryKey.Count > 0)
        {
            definitions.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");
        }

        // Definitions are separated by a comma and newline, giving CREATE TABLE s.t (, one line
        // per column, then );.
        ddl.Append(string.Join("," + nl, definitions)).Append(nl).Append(");").Append(nl);

        return ddl.ToString();
    }

    private string CreateIndexes(TableModel t)
    {
        StringBuilder ddl = new();

        foreach (IndexModel index in t.Indexes)
        {
            // The index is created in the table's schema. For table orders, index idx_date becomes
            // orders_idx_date, while a name that already contains "orders" is kept as is.
            ddl.Append("CREATE ").Append(index.Unique ? "UNIQUE " : string.Empty).Append("INDEX ")
                .Append(dialect.QuoteIdentifier(t.Schema)).Append('.')
                .Append(dialect.QuoteIdentifier(IndexName(t, index)))
                .Append(" ON ").Append(Table(t)).Append(" (").Append(Columns(index.Columns)).Append(");").Append(Environment.NewLine);
        }

        return ddl.ToString();
    }

    private string CreateForeignKeys(TableModel t)
    {
        StringBuilder ddl = new();

        foreach (ForeignKeyModel fk in t.ForeignKeys)
        {
            // The constraint name follows the REFERENCES clause, e.g. ALTER TABLE s.a ADD
            // CONSTRAINT FOREIGN KEY (b_id) REFERENCES s.b (id) CONSTRAINT fk1;.
            ddl.Append("ALTER TABLE ").Append(Table(t))
                .Append(" ADD CONSTRAINT FOREIGN KEY (").Append(Columns(fk.Columns)).Append(") REFERENCES ")
                .Append(dialect.QuoteIdentifier(fk.RefSchema)).Append('.').Append(dialect.QuoteIdentifier(fk.RefTable))
                .Append(" (").Append(Columns(fk.RefColumns)).Append(')')
                .Append(" CONSTRAINT ").Append(dialect.QuoteIdentifier(fk.Name)).Append(';').Append(Environment.NewLine);
        }

        return ddl.ToString();
    }
}
