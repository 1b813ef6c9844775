/*
 * Produces Access DDL for one table and one phase at a time, and runs a DDL script against the
 * target file. GenerateDdl returns a DROP TABLE, a CREATE TABLE with an optional named primary
 * key, CREATE INDEX statements, or ALTER TABLE foreign-key constraints, depending on the phase,
 * and returns empty text for any other phase. ExecuteAsync returns early when the script has no
 * statements. Otherwise it runs CreateDatabase, opens an ODBC connection and passes the whole
 * script to OdbcSql.ExecuteDdlAsync. A FOREIGN KEY references another table, so that table must
 * exist when the foreign-key script runs.
 */
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Access;

/// <summary>
/// Escribe el esquema canónico en Access con DDL nativo. El archivo destino se
/// crea por <see cref="AccessConnectionFactory.CreateDatabase"/> y el DDL (ACE)
/// se envía vía ODBC. Sin vistas, rutinas ni checks.
/// </summary>
internal sealed class AccessSchemaWriter(
    ConnectionSettings settings, AccessDialect dialect, AccessTypeMapper types) : ISchemaWriter
{
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        var nl = Environment.NewLine;
        switch (phase)
        {
            case DdlPhase.DropExisting:
                return $"DROP TABLE {dialect.QuoteIdentifier(t.Name)};{nl}";
            case DdlPhase.Tables:
                var defs = t.Columns.Select(c =>
                    $"    {dialect.QuoteIdentifier(c.Name)} {types.ToNative(c)}"
                    + (c.Nullable || types.ToNative(c) == "COUNTER" ? string.Empty : " NOT NULL")).ToList();
                if (t.PrimaryKey.Count > 0)
                    defs.Add($"    CONSTRAINT {dialect.QuoteIdentifier(
                        Identifiers.Fit("PK_" + t.Name, dialect.MaxIdentifierLength))} PRIMARY KEY ({Columns(t.PrimaryKey)})");
                return $"CREATE TABLE {dialect.QuoteIdentifier(t.Name)} ({nl}{string.Join("," + nl, defs)}{nl});{nl}";
            case DdlPhase.Indexes:
                var indexes = new System.Text.StringBuilder();
                // An index whose columns match the primary key in the same order, ignoring case,
                // is skipped, because the key constraint already covers it.
                foreach (var i in t.Indexes.Where(i => !i.Columns.SequenceEqual(t.PrimaryKey, StringComparer.OrdinalIgnoreCase)))
                    indexes.Append("CREATE ").Append(i.Unique ? "UNIQUE " : string.Empty)
                        .Append("INDEX ").Append(dialect.QuoteIdentifier(i.Name)).Append(" ON ")
                        .Append(dialect.QuoteIdentifier(t.Name)).Append(" (").Append(Columns(i.Columns)).Append(");").Append(nl);
                return indexes.ToString();
            case DdlPhase.ForeignKeys:
                var constraints = new System.Text.StringBuilder();
                foreach (var f in t.ForeignKeys)
                    constraints.Append("ALTER TABLE ").Append(dialect.QuoteIdentifier(t.Name))
                        .Append(" ADD CONSTRAINT ").Append(dialect.QuoteIdentifier(f.Name))
                        .Append(" FOREIGN KEY (").Append(Columns(f.Columns)).Append(") REFERENCES ")
                        .Append(dialect.QuoteIdentifier(f.RefTable)).Append(" (").Append(Columns(f.RefColumns)).Append(");").Append(nl);
                return constraints.ToString();
            default:
                return string.Empty;
        }
    }

    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        // A script that SqlStatementSplitter finds empty returns here, before any database file is
        // created or connection opened.
        if (SqlStatementSplitter.Split(ddl).Count == 0) return;
        await Task.Run(() => AccessConnectionFactory.CreateDatabase(settings), ct);
        var cs = AccessConnectionFactory.BuildConnectionString(settings);
        await using var connection = await OdbcSupport.OpenAsync(cs, ct);
        await OdbcSql.ExecuteDdlAsync(connection, ddl, "Access", ct);
    }

    /// <summary>
    /// Each name is quoted by the dialect and the names are joined with commas; an empty list
    /// yields an empty string.
    /// </summary>
    private string Columns(IEnumerable<string> names) =>
        string.Join(", ", names.Select(x => dialect.QuoteIdentifier(x)));
}
