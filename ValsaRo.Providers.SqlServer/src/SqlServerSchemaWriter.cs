/*
 * Renders SQL Server DDL for one table and one phase, and runs such scripts against the configured
 * server. GenerateDdl picks a single phase body and ends it with a GO line. ExecuteAsync splits
 * text on that same separator pattern, makes sure the database exists, and runs each batch in
 * order on one open connection. When the target is Azure SQL Database, the table is adapted before
 * rendering and the script is filtered before execution. Every name goes through the dialect's
 * bracket quoting, and names placed inside N'...' literals are also quote-escaped.
 */
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;
using ValsaRo.Abstractions;
using ValsaRo.Providers.SqlServer.Azure;
using Microsoft.Data.SqlClient;

namespace ValsaRo.Providers.SqlServer;

/// <summary>Creates SQL Server schema and applies statements batch by batch.</summary>
internal sealed partial class SqlServerSchemaWriter : ISchemaWriter
{
    private static readonly SqlServerTypeMapper Types = new();
    private readonly ConnectionSettings _settings;
    private readonly SqlServerDialect _dialect;

    public SqlServerSchemaWriter(ConnectionSettings settings, SqlServerDialect dialect)
    {
        _settings = settings;
        _dialect = dialect;
    }

    /// <summary>True if target is SQL Database (not Managed Instance).</summary>
    private bool AzureSqlDatabase => SqlServerConnectionFactory.IsAzure(_settings)
        && AzureSqlConnection.IsSqlDatabase(_settings);

    /// <summary>
    /// Renders DDL statements for given phase with GO separator.
    /// For SQL Database, adapts the table first.
    /// </summary>
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Adapting before the phase switch means every phase renders from the same adapted table.
        if (AzureSqlDatabase) t = AzureDdl.Adapt(t);
        var body = phase switch
        {
            DdlPhase.DropExisting => DropTable(t),
            DdlPhase.Tables => CreateTable(t),
            DdlPhase.Indexes => CreateIndexes(t),
            DdlPhase.ForeignKeys => CreateForeignKeys(t),
            DdlPhase.Sequences => ReseedIdentity(t),
            _ => string.Empty
        };

        // An empty or whitespace body yields an empty string rather than a lone GO, for example
        // ReseedIdentity on a table without identity columns.
        return string.IsNullOrWhiteSpace(body) ? string.Empty : body.TrimEnd() + Environment.NewLine + "GO" + Environment.NewLine;
    }

    /// <summary>
    /// Executes statements in a script. Splits on GO separator.
    /// For SQL Database, strips single-database-incompatible statements.
    /// </summary>
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        if (AzureSqlDatabase) ddl = AzureDdl.RemoveUse(ddl);
        // A separator is a line holding only GO, in any case, with an optional semicolon, so
        // "A\nGO\nB" gives the batches "A\n" and "\nB"; whitespace-only pieces are dropped.
        var batches = BatchSeparator().Split(ddl).Where(b => !string.IsNullOrWhiteSpace(b)).ToList();
        // Returning here means an empty script neither creates the database nor opens a
        // connection.
        if (batches.Count == 0) return;
        await SqlServerConnectionFactory.EnsureDatabaseAsync(_settings, ct);
        await using var connection = SqlServerConnectionFactory.Create(_settings);
        await connection.OpenAsync(ct);
        foreach (var batch in batches)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = batch;
            // A timeout of 0 lets long DDL batches run without a client-side time limit.
            command.CommandTimeout = 0;
            SqlServerConnectionFactory.Configure(command, _settings);
            // Batches run one after another, and this method opens no transaction, so an exception
            // stops the remaining batches while earlier ones stay applied.
            await command.ExecuteNonQueryAsync(ct);
        }
    }

    private string Table(TableModel t) => _dialect.QuoteIdentifier(t.Schema) + "." + _dialect.QuoteIdentifier(t.Name);

    private string CreateTable(TableModel t)
    {
        var sb = new StringBuilder();
        // CREATE SCHEMA has to be alone in its batch, so it runs through EXEC. The bracketed name
        // is escaped again because it sits inside N'...', so schema o'x becomes N'CREATE SCHEMA
        // [o''x]'.
        sb.Append("IF SCHEMA_ID(N'").Append(SqlServerDialect.EscapeLiteral(t.Schema))
            .Append("') IS NULL EXEC(N'CREATE SCHEMA ").Append(SqlServerDialect.EscapeLiteral(_dialect.QuoteIdentifier(t.Schema))).AppendLine("');");
        sb.Append("CREATE TABLE ").Append(Table(t)).AppendLine(" (");
        var lines = new List<string>();
        foreach (var c in t.Columns)
        {
            var line = new StringBuilder("    ").Append(_dialect.QuoteIdentifier(c.Name)).Append(' ').Append(Types.ToNative(c));
            // IDENTITY applies only to integer types and DECIMAL(x,0).
            var identity = c.IsIdentity && (c.Type is CanonicalType.Int16 or CanonicalType.Int32 or CanonicalType.Int64 ||
                                            (c.IsIdentity && c.Type == CanonicalType.Decimal && (c.Scale ?? 0) == 0));
            if (identity) line.Append(" IDENTITY(1,1)");
            // Identity columns are always NOT NULL, whatever c.Nullable says.
            line.Append(c.Nullable && !identity ? " NULL" : " NOT NULL");
            // An identity column gets no DEFAULT, and any other default expression is inserted
            // verbatim.
            if (!identity && !string.IsNullOrWhiteSpace(c.DefaultExpression)) line.Append(" DEFAULT ").Append(c.DefaultExpression);
            lines.Add(line.ToString());
        }
        // The key name is passed through Identifiers.Fit with the dialect's 128-character limit
        // before quoting.
        if (t.PrimaryKey.Count > 0)
            lines.Add($"    CONSTRAINT {_dialect.QuoteIdentifier(Identifiers.Fit("PK_" + t.Name, _dialect.MaxIdentifierLength))} PRIMARY KEY ({Columns(t.PrimaryKey)})");
        // Joining the entries with comma and newline avoids a trailing comma before the closing
        // parenthesis.
        sb.AppendLine(string.Join("," + Environment.NewLine, lines));
        sb.AppendLine(");");
        return sb.ToString();
    }

    private string CreateIndexes(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (var i in t.Indexes)
            sb.Append("CREATE ").Append(i.Unique ? "UNIQUE " : string.Empty).Append("INDEX ").Append(_dialect.QuoteIdentifier(i.Name)).Append(" ON ")
                .Append(Table(t)).Append(" (").Append(Columns(i.Columns)).AppendLine(");");
        return sb.ToString();
    }

    private string CreateForeignKeys(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (var fk in t.ForeignKeys)
            sb.Append("ALTER TABLE ").Append(Table(t)).Append(" WITH CHECK ADD CONSTRAINT ").Append(_dialect.QuoteIdentifier(fk.Name))
                .Append(" FOREIGN KEY (").Append(Columns(fk.Columns)).Append(") REFERENCES ")
                .Append(_dialect.QuoteIdentifier(fk.RefSchema)).Append('.').Append(_dialect.QuoteIdentifier(fk.RefTable))
                .Append(" (").Append(Columns(fk.RefColumns)).AppendLine(");");
        return sb.ToString();
    }

    private string ReseedIdentity(TableModel t)
    {
        if (!t.Columns.Any(c => c.IsIdentity)) return string.Empty;
        // RESEED is given no explicit value, so SQL Server works out the identity value from the
        // rows already in the table.
        return "DBCC CHECKIDENT (N'" + SqlServerDialect.EscapeLiteral(Table(t)) + "', RESEED) WITH NO_INFOMSGS;";
    }

    private string DropTable(TableModel t)
    {
        var escaped = SqlServerDialect.EscapeLiteral(Table(t));
        // Foreign keys in other tables that reference this table block DROP TABLE, so SELECT +=
        // first builds their DROP CONSTRAINT statements and runs them.
        return "IF OBJECT_ID(N'" + escaped + "', N'U') IS NOT NULL\n"
            + "BEGIN\n"
            + "    DECLARE @drop_fk nvarchar(max) = N'';\n"
            + "    SELECT @drop_fk += N'ALTER TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(fk.parent_object_id)) + N'.'\n"
            + "                     + QUOTENAME(OBJECT_NAME(fk.parent_object_id)) + N' DROP CONSTRAINT ' + QUOTENAME(fk.name) + N';'\n"
            + "    FROM sys.foreign_keys fk\n"
            + "    WHERE fk.referenced_object_id = OBJECT_ID(N'" + escaped + "');\n"
            + "    IF LEN(@drop_fk) > 0 EXEC sys.sp_executesql @drop_fk;\n"
            + "    DROP TABLE " + Table(t) + ";\n"
            + "END;";
    }

    /// <summary>
    /// Quotes each name and joins the results with ", ", so a and b become "[a], [b]".
    /// </summary>
    private string Columns(IEnumerable<string> names) => string.Join(", ", names.Select(_dialect.QuoteIdentifier));

    [GeneratedRegex(@"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex BatchSeparator();
}
