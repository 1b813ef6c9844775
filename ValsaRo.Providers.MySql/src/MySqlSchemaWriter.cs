/*
 * Builds MySQL DDL text for one table model at a time, one phase per call, and runs any such DDL
 * over a fresh connection built from the stored settings. GenerateDdl returns a drop script, a
 * CREATE TABLE, CREATE INDEX statements or ALTER TABLE foreign keys, depending on the phase. Each
 * piece quotes names through the dialect, and the type mapper supplies column types. A foreign key
 * needs its referenced table to exist, so the foreign-key phase can only succeed after the tables
 * it points to have been created.
 */
using System.Data.Common;
using System.Text;
using MySqlConnector;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.MySql;

internal sealed class MySqlSchemaWriter : ISchemaWriter
{
    private readonly ConnectionSettings _s;
    private readonly MySqlDialect _d;
    private readonly MySqlTypeMapper _t;

    public MySqlSchemaWriter(ConnectionSettings settings, MySqlDialect dialect, MySqlTypeMapper types)
    {
        _s = settings;
        _d = dialect;
        _t = types;
    }

    /// <summary>
    /// Any phase value not matched here yields an empty string, which ExecuteAsync then skips
    /// without connecting.
    /// </summary>
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);

        // The drop turns foreign key checks off for the session, so a table that other tables
        // still reference can be dropped; all three statements go to the server as one command
        // text.
        return phase switch
        {
            DdlPhase.DropExisting => $"SET FOREIGN_KEY_CHECKS = 0;{Environment.NewLine}DROP TABLE IF EXISTS {Table(t)};{Environment.NewLine}SET FOREIGN_KEY_CHECKS = 1;{Environment.NewLine}",
            DdlPhase.Tables => CreateTable(t),
            DdlPhase.Indexes => CreateIndexes(t),
            DdlPhase.ForeignKeys => CreateForeignKeys(t),
            _ => string.Empty
        };
    }

    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);

        // Null input throws above, but blank text returns early here, before any connection is
        // opened.
        if (string.IsNullOrWhiteSpace(ddl))
        {
            return;
        }

        await using MySqlConnection con = await MySqlConnectionFactory.OpenAsync(_s, ct);
        await using MySqlCommand cmd = con.CreateCommand();
        cmd.CommandText = ddl;
        // A timeout of zero removes the command time limit, so long DDL batches are not cut off.
        cmd.CommandTimeout = 0;
        _ = await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// The schema is used as a MySQL database name, which is why CreateTable creates that database
    /// first.
    /// </summary>
    private string Table(TableModel t) => _d.QuoteIdentifier(t.Schema) + "." + _d.QuoteIdentifier(t.Name);
    private string Columns(IEnumerable<string> names) => string.Join(", ", names.Select(_d.QuoteIdentifier));

    private string CreateTable(TableModel t)
    {
        var sb = new StringBuilder();
        _ = sb.Append("CREATE DATABASE IF NOT EXISTS ").Append(_d.QuoteIdentifier(t.Schema)).AppendLine(" CHARACTER SET utf8mb4;");
        _ = sb.Append("CREATE TABLE ").Append(Table(t)).AppendLine(" (");

        var lines = new List<string>();
        string? identity = null;

        foreach (ColumnModel c in t.Columns)
        {
            // Only the first identity column whose native type is not DECIMAL gets AUTO_INCREMENT;
            // later identity columns, DECIMAL columns and other types are written as plain columns.
            string native = _t.ToNative(c);
            // For example, two Int64 identity columns mapped to BIGINT: the first sets identity,
            // and the second fails the null check.
            bool id = c.IsIdentity
                      && c.Type is CanonicalType.Int32 or CanonicalType.Int64 or CanonicalType.Decimal
                      && !native.TrimStart().StartsWith("DECIMAL", StringComparison.OrdinalIgnoreCase)
                      && identity is null;

            if (id)
            {
                identity = c.Name;
            }

            // The identity column is forced to NOT NULL even when the model marks it nullable, and
            // it never receives a DEFAULT.
            var line = new StringBuilder("    ").Append(_d.QuoteIdentifier(c.Name)).Append(' ').Append(native).Append(c.Nullable && !id ? " NULL" : " NOT NULL");
            if (id)
            {
                _ = line.Append(" AUTO_INCREMENT");
            }
            else if (!string.IsNullOrWhiteSpace(c.DefaultExpression))
            {
                _ = line.Append(" DEFAULT ").Append(c.DefaultExpression);
            }

            if (!string.IsNullOrEmpty(c.Comment))
            {
                _ = line.Append(" COMMENT '").Append(MySqlDialect.EscapeLiteral(c.Comment!)).Append('\'');
            }

            lines.Add(line.ToString());
        }

        if (t.PrimaryKey.Count > 0)
        {
            lines.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");
        }

        // MySQL requires an AUTO_INCREMENT column to lead some key; with primary key (TenantId,
        // Id) and identity Id, this adds KEY (`Id`).
        if (identity is not null && (t.PrimaryKey.Count == 0 || !string.Equals(t.PrimaryKey[0], identity, StringComparison.Ordinal)))
        {
            lines.Add("    KEY (" + _d.QuoteIdentifier(identity) + ")");
        }

        // Joining the lines with separators keeps a trailing comma out of the column list.
        _ = sb.AppendLine(string.Join("," + Environment.NewLine, lines));
        _ = sb.AppendLine(") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;");
        return sb.ToString();
    }

    private string CreateIndexes(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (IndexModel i in t.Indexes)
        {
            // One statement is written per index; a table with no indexes produces an empty
            // string.
            _ = sb.Append("CREATE ").Append(i.Unique ? "UNIQUE " : string.Empty).Append("INDEX ").Append(_d.QuoteIdentifier(i.Name)).Append(" ON ").Append(Table(t)).Append(" (").Append(Columns(i.Columns)).AppendLine(");");
        }

        return sb.ToString();
    }

    private string CreateForeignKeys(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (ForeignKeyModel f in t.ForeignKeys)
        {
            // Each constraint references its schema-qualified target table by name.
            _ = sb.Append("ALTER TABLE ").Append(Table(t)).Append(" ADD CONSTRAINT ").Append(_d.QuoteIdentifier(f.Name)).Append(" FOREIGN KEY (").Append(Columns(f.Columns)).Append(") REFERENCES ")
              .Append(_d.QuoteIdentifier(f.RefSchema)).Append('.').Append(_d.QuoteIdentifier(f.RefTable)).Append(" (").Append(Columns(f.RefColumns)).AppendLine(");");
        }

        return sb.ToString();
    }
}
