using System.Data.Common;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Firebird;

/// <summary>
/// Schema writer Firebird 4+/5. A diferencia de Postgres y MariaDB, el DDL
/// <b>no</b> es portable: Firebird no admite varias sentencias en una sola
/// orden y no trae <c>DROP TABLE IF EXISTS</c> ni <c>RESET IDENTITY</c>, de
/// modo que el writer emite sentencias discretas y sustituye los condicionales
/// por <c>EXECUTE BLOCK</c> cuando necesita un cheque condicional en tiempo de
/// ejecución.
/// </summary>
internal sealed class FirebirdSchemaWriter : ISchemaWriter
{
    private readonly ConnectionSettings _settings;
    private readonly FirebirdDialect _dialect;
    private readonly FirebirdTypeMapper _types;

    public FirebirdSchemaWriter(
        ConnectionSettings settings,
        FirebirdDialect dialect,
        FirebirdTypeMapper types)
    {
        _settings = settings;
        _dialect = dialect;
        _types = types;
    }

    /// <inheritdoc />
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);

        return phase switch
        {
            DdlPhase.DropExisting => Drop(t),
            DdlPhase.Tables => CreateTable(t),
            DdlPhase.Indexes => CreateIndexes(t),
            DdlPhase.ForeignKeys => CreateForeignKeys(t),
            DdlPhase.Sequences => RestartIdentity(t),
            _ => string.Empty,
        };
    }

    /// <inheritdoc />
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);

        // Each statement runs as its own command because Firebird accepts one statement per
        // command. When the split yields nothing, no connection is opened.
        var statements = SqlStatementSplitter.Split(ddl);
        if (statements.Count is 0)
        {
            return;
        }

        // Misma conexión para todas las sentencias: en Firebird el DDL es
        // transaccional y una tabla creada en una conexión no se ve desde otra
        // hasta que se confirma su transacción.
        await using var connection = await FirebirdConnectionFactory
            .OpenAsync(_settings, requireWrite: true, ct)
            .ConfigureAwait(false);
        // Statements run in the order produced by the split, and the loop stops at the first one
        // that fails.
        foreach (var statement in statements)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = statement;
            // Zero removes the client timeout, so long DDL such as index builds on already loaded
            // tables is not cut off.
            command.CommandTimeout = 0;
            try
            {
                await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            catch (FbException e)
            {
                // The failing statement text follows the engine message so the exact DDL is
                // visible. The engine error is kept as InnerException.
                throw new InvalidOperationException(
                    "Firebird rechazó la sentencia: " + e.Message + Environment.NewLine + statement,
                    e);
            }
        }
    }

    /// <summary>
    /// A name that already contains the table name (case-insensitive) is kept. Any other name gets
    /// the table name as a prefix, so table ORDERS with index IX_DATE becomes ORDERS_IX_DATE. Both
    /// paths go through Identifiers.Fit with MaxIdentifierLength.
    /// </summary>
    internal string IndexName(TableModel t, IndexModel index)
    {
        // Los índices de Firebird viven en un espacio de nombres global: dos
        // tablas del mismo esquema no pueden reutilizar el nombre.
        return index.Name.Contains(t.Name, StringComparison.OrdinalIgnoreCase)
            ? Identifiers.Fit(index.Name, _dialect.MaxIdentifierLength)
            : Identifiers.Fit(t.Name + "_" + index.Name, _dialect.MaxIdentifierLength);
    }

    /// <summary>
    /// Only the first identity column of Int32, Int64 or Int16 type counts. Any other
    /// identity column is created as a plain column and never restarted. Returns null when there is
    /// none.
    /// </summary>
    internal static ColumnModel? IdentityColumn(TableModel t) =>
        t.Columns.FirstOrDefault(c => c.IsIdentity
            && c.Type is CanonicalType.Int32 or CanonicalType.Int64 or CanonicalType.Int16);

    private string Table(TableModel t) => _dialect.QuoteIdentifier(t.Name);

    private string Columns(IEnumerable<string> names) =>
        string.Join(", ", names.Select(_dialect.QuoteIdentifier));

    private string Drop(TableModel t)
    {
        // Antes de borrar la tabla se quitan las claves foráneas de otras
        // tablas que apuntan a una restricción única o primaria de esta.
        var escaped = FirebirdDialect.Literal(t.Name);
        // The DROP text becomes a string literal because EXECUTE STATEMENT takes its SQL as a
        // string.
        var drop = FirebirdDialect.Literal("DROP TABLE " + Table(t));
        // El bloque busca esas restricciones en el catálogo y las elimina con
        // EXECUTE STATEMENT, citando los identificadores.
        return "EXECUTE BLOCK AS DECLARE C VARCHAR(63); DECLARE R VARCHAR(63); BEGIN FOR " +
               "SELECT TRIM(rc.RDB$CONSTRAINT_NAME), TRIM(rc.RDB$RELATION_NAME) " +
               "FROM RDB$RELATION_CONSTRAINTS rc " +
               "JOIN RDB$REF_CONSTRAINTS ref ON ref.RDB$CONSTRAINT_NAME = rc.RDB$CONSTRAINT_NAME " +
               "JOIN RDB$RELATION_CONSTRAINTS uq ON uq.RDB$CONSTRAINT_NAME = ref.RDB$CONST_NAME_UQ " +
               "WHERE uq.RDB$RELATION_NAME = " + escaped +
               " INTO :C, :R DO EXECUTE STATEMENT " +
               "'ALTER TABLE \"' || REPLACE(R, '\"', '\"\"') || '\" DROP CONSTRAINT \"' || REPLACE(C, '\"', '\"\"') || '\"'; " +
               "IF (EXISTS (SELECT 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME = " + escaped + ")) THEN " +
               "EXECUTE STATEMENT " + drop + "; END;" + Environment.NewLine;
    }

    private string CreateTable(TableModel t)
    {
        var nl = Environment.NewLine;
        var identity = IdentityColumn(t);
        var columns = new List<string>();
        foreach (var c in t.Columns)
        {
            var def = new StringBuilder("    ")
                .Append(_dialect.QuoteIdentifier(c.Name))
                .Append(' ')
                .Append(_types.ToNative(c));
            // ReferenceEquals ties the clause to the exact column IdentityColumn picked, so at
            // most one column gets it.
            if (ReferenceEquals(c, identity))
            {
                // BY DEFAULT deja al cliente fijar el valor explícito que se
                // traslada desde el origen, y el motor sigue numerando el resto.
                def.Append(" GENERATED BY DEFAULT AS IDENTITY");
            }
            else if (!c.Nullable)
            {
                def.Append(" NOT NULL");
            }

            columns.Add(def.ToString());
        }

        // A table without a primary key gets no constraint line, since an empty column list would
        // not parse.
        if (t.PrimaryKey.Count > 0)
        {
            columns.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");
        }

        var sb = new StringBuilder();
        // Joining with a comma and newline leaves no trailing comma after the last definition.
        sb.Append("CREATE TABLE ").Append(Table(t)).Append(" (")
          .Append(nl).Append(string.Join("," + nl, columns)).Append(nl).Append(");").Append(nl);

        foreach (var c in t.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Comment)))
        {
            // Line breaks become spaces and the text is trimmed, so each COMMENT ON stays on one
            // line. Blank comments are filtered out above.
            var comment = c.Comment!.ReplaceLineEndings(" ").Trim();
            sb.Append("COMMENT ON COLUMN ").Append(Table(t)).Append('.')
              .Append(_dialect.QuoteIdentifier(c.Name)).Append(" IS ")
              .Append(FirebirdDialect.Literal(comment)).Append(';').Append(nl);
        }

        return sb.ToString();
    }

    private string CreateIndexes(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (var index in t.Indexes)
        {
            // No indexes means an empty string for this phase.
            sb.Append("CREATE ")
              .Append(index.Unique ? "UNIQUE " : string.Empty)
              .Append("INDEX ").Append(_dialect.QuoteIdentifier(IndexName(t, index)))
              .Append(" ON ").Append(Table(t)).Append(" (")
              .Append(Columns(index.Columns)).Append(");").Append(Environment.NewLine);
        }

        return sb.ToString();
    }

    private string CreateForeignKeys(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (var fk in t.ForeignKeys)
        {
            // The referenced table is quoted without a schema, the same as this table.
            sb.Append("ALTER TABLE ").Append(Table(t))
              .Append(" ADD CONSTRAINT ").Append(_dialect.QuoteIdentifier(fk.Name))
              .Append(" FOREIGN KEY (").Append(Columns(fk.Columns)).Append(") REFERENCES ")
              .Append(_dialect.QuoteIdentifier(fk.RefTable)).Append(" (")
              .Append(Columns(fk.RefColumns)).Append(");").Append(Environment.NewLine);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Los valores explícitos copiados desde el origen no avanzan el generador
    /// de la columna de identidad, así que tras la carga se calcula el
    /// siguiente valor libre y se reinicia la identidad con él. En una tabla
    /// vacía <c>COALESCE(MAX, 0) + 1</c> da 1.
    /// </summary>
    private string RestartIdentity(TableModel t)
    {
        var identity = IdentityColumn(t);
        if (identity is null)
        {
            // A table without a qualifying identity column produces no statement for this phase.
            return string.Empty;
        }

        var col = _dialect.QuoteIdentifier(identity.Name);
        // ALTER COLUMN no admite host variables en su cláusula, de ahí el
        // EXECUTE STATEMENT con el valor concatenado.
        var alter = FirebirdDialect.Literal(
            $"ALTER TABLE {Table(t)} ALTER COLUMN {col} RESTART WITH ");
        // V is BIGINT so BigInt identity values fit. Example: if MAX is 41, V is 42 and the
        // identity restarts with 42.
        return "EXECUTE BLOCK AS DECLARE V BIGINT; BEGIN " +
               $"SELECT COALESCE(MAX({col}), 0) + 1 FROM {Table(t)} INTO :V; " +
               $"EXECUTE STATEMENT {alter} || V; END;" + Environment.NewLine;
    }
}
