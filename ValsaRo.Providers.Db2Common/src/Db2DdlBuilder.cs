using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Db2Common;

/// <summary>Builds phased, Db2-native DDL from the canonical model for the platform migrator. An identity column is created inline (Db2 has no <c>SERIAL</c>); later identity values are aligned in a final phase.</summary>
public sealed class Db2DdlBuilder
{
    private readonly Db2Dialect _dialect;
    private readonly Func<ColumnModel, string> _toNative;
    private readonly int _maxCommentLength;
    private readonly bool _dropCascade;
    private readonly string? _recordFormatSuffix;

    /// <summary>Initializes a new instance of the <see cref="Db2DdlBuilder"/> class.</summary>
    /// <param name="dialect">The Db2 dialect used for identifier quoting and naming.</param>
    /// <param name="toNative">The canonical-type-to-Db2 projection function injected by the platform migrator.</param>
    /// <param name="maxCommentLength">The Platform-aware limit used to safely truncate the DDL comments.</param>
    /// <param name="dropCascade"><see langword="true"/> to emit a cascading drop; otherwise <see langword="false"/>.</param>
    /// <param name="recordFormatSuffix">Optional RCDFMT name suffix.</param>
    public Db2DdlBuilder(Db2Dialect dialect, Func<ColumnModel, string> toNative, int maxCommentLength, bool dropCascade, string? recordFormatSuffix = null)
    {
        _recordFormatSuffix = recordFormatSuffix;
        _dialect = dialect ?? throw new ArgumentNullException(nameof(dialect));
        _toNative = toNative ?? throw new ArgumentNullException(nameof(toNative));
        _maxCommentLength = maxCommentLength;
        _dropCascade = dropCascade;
    }

    /// <summary>Generates a specific DDL phase statement block.</summary>
    /// <param name="t">The canonical database table model to process.</param>
    /// <param name="phase">The target pipeline phase execution.</param>
    /// <returns>The formatted platform-specific native DDL fragment.</returns>
    public string Generate(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        // An unhandled phase yields an empty string, so callers emit nothing for it.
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

    /// <summary>Returns the first integer identity column of the table, or <see langword="null"/>.</summary>
    /// <param name="t">The target database table.</param>
    /// <returns>The identity column metadata model, or null if none exists.</returns>
    public static ColumnModel? IdentityColumn(TableModel t)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Only the first column that is an Int16, Int32 or Int64 identity qualifies. Any later
        // identity column is generated as an ordinary column.
        return t.Columns.FirstOrDefault(c => c.IsIdentity && c.Type is CanonicalType.Int64 or CanonicalType.Int32 or CanonicalType.Int16);
    }

    /// <summary>Prefixes a canonical index name with its table name when the name does not already contain it, since Db2 index names are not table-local.</summary>
    /// <param name="t">The canonical database table model.</param>
    /// <param name="index">The canonical database index model.</param>
    /// <returns>The identifier-safe index name, prefixed with the table name if missing.</returns>
    public string IndexName(TableModel t, IndexModel index)
    {
        ArgumentNullException.ThrowIfNull(t);
        ArgumentNullException.ThrowIfNull(index);
        // This is a case-insensitive substring test anywhere in the name. On table ORDERS,
        // IX_orders_date is kept as it is, and PK becomes ORDERS_PK, fitted to the identifier
        // limit.
        return index.Name.Contains(t.Name, StringComparison.OrdinalIgnoreCase)
            ? index.Name
            : Identifiers.Fit(t.Name + "_" + index.Name, _dialect.MaxIdentifierLength);
    }

    /// <summary>
    /// Schema and table names are quoted as they appear in the model and are not folded here, so
    /// their case carries into the DDL.
    /// </summary>
    private string Table(TableModel t) => _dialect.QuoteIdentifier(t.Schema) + "." + _dialect.QuoteIdentifier(t.Name);

    private string Columns(IEnumerable<string> names) => string.Join(", ", names.Select(_dialect.QuoteIdentifier));

    // A table may never have been created (a dry run or a filtered migration still reports the delta),
    // so the drop step must not fail the batch.
    private string Drop(TableModel t)
    {
        string drop = $"DROP TABLE {Table(t)}{(_dropCascade ? " CASCADE" : string.Empty)}";
        // The DROP is a string run with EXECUTE IMMEDIATE inside a compound block so that a
        // handler can be attached. Only SQLSTATE 42704 is ignored, and any other error still
        // fails. Names are escaped twice, once as identifiers and then again as a literal.
        return $"BEGIN DECLARE CONTINUE HANDLER FOR SQLSTATE '42704' BEGIN END; EXECUTE IMMEDIATE {Db2Dialect.Literal(drop)}; END;" + Environment.NewLine;
    }

    private string CreateTable(TableModel t)
    {
        string NL = Environment.NewLine;
        var sb = new StringBuilder();
        string schemaDdl = $"CREATE SCHEMA {_dialect.QuoteIdentifier(t.Schema)}";
        // The schema statement is emitted for every table. SQLSTATE 42710 is ignored, so a second
        // table in the same schema passes over the existing schema.
        sb.Append("BEGIN DECLARE CONTINUE HANDLER FOR SQLSTATE '42710' BEGIN END; EXECUTE IMMEDIATE ")
          .Append(Db2Dialect.Literal(schemaDdl))
          .Append("; END;").Append(NL);
        sb.Append("CREATE TABLE ").Append(Table(t)).Append(" (").Append(NL);
        ColumnModel? identity = IdentityColumn(t);
        var lines = new List<string>();
        foreach (ColumnModel c in t.Columns)
        {
            // Reference equality matches only the instance that IdentityColumn returned, never a
            // second identity column with equal data.
            bool identityColumn = ReferenceEquals(c, identity);
            var line = new StringBuilder("    ").Append(_dialect.QuoteIdentifier(c.Name)).Append(' ').Append(_toNative(c));
            // The identity column is NOT NULL even when the source marks it nullable.
            if (!c.Nullable || identityColumn)
            {
                line.Append(" NOT NULL");
            }
            if (identityColumn)
            {
                // BY DEFAULT lets imported rows keep their explicit key values. START WITH 1 is
                // corrected later by the Sequences phase.
                line.Append(" GENERATED BY DEFAULT AS IDENTITY (START WITH 1)");
            }
            else if (!string.IsNullOrWhiteSpace(c.DefaultExpression))
            {
                // The default expression is emitted verbatim and unquoted, so it must already be
                // valid Db2 syntax.
                line.Append(" DEFAULT ").Append(c.DefaultExpression);
            }
            lines.Add(line.ToString());
        }
        if (t.PrimaryKey.Count > 0)
        {
            lines.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");
        }
        sb.Append(string.Join("," + NL, lines)).Append(NL).Append(')');

        // RCDFMT names the physical record format; the injected suffix makes that name predictable.
        string? recordFormat = RecordFormat(t);
        if (recordFormat is not null)
        {
            sb.Append(" RCDFMT ").Append(_dialect.QuoteIdentifier(recordFormat));
        }
        sb.Append(';').Append(NL);
        foreach (ColumnModel c in t.Columns.Where(c => !string.IsNullOrWhiteSpace(c.Comment)))
        {
            // Line breaks become spaces so each comment stays on one line. Trimming happens before
            // the length limit is applied.
            string literal = c.Comment.ReplaceLineEndings(" ").Trim();
            if (literal.Length > _maxCommentLength)
            {
                // The limit counts UTF-16 chars, not bytes. With a limit of 5, "abcdefg" becomes
                // "abcde".
                literal = literal[.._maxCommentLength];
            }
            sb.Append("COMMENT ON COLUMN ").Append(Table(t)).Append('.').Append(_dialect.QuoteIdentifier(c.Name));
            sb.Append(" IS ").Append(Db2Dialect.Literal(literal)).Append(';').Append(NL);
        }
        return sb.ToString();
    }

    /// <summary>Derives the IBM-i record-format name from the table name, trimmed so that together with the suffix it fits in 10 characters (keeping at least one character of the table name).</summary>
    /// <param name="t">The canonical database table model.</param>
    /// <returns>The trimmed and suffixed record-format name, or null if suffixing is disabled.</returns>
    public string? RecordFormat(TableModel t)
    {
        ArgumentNullException.ThrowIfNull(t);
        if (string.IsNullOrEmpty(_recordFormatSuffix))
        {
            return null;
        }
        // With suffix R the prefix is 9 chars, so CUSTOMERSXYZ becomes CUSTOMERSR. A suffix of 10
        // or more chars keeps one char, and the result is then longer than 10.
        int prefix = Math.Max(1, 10 - _recordFormatSuffix.Length);
        string name = t.Name.Length > prefix ? t.Name[..prefix] : t.Name;
        return name + _recordFormatSuffix;
    }

    private string CreateIndexes(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (IndexModel i in t.Indexes)
        {
            sb.Append("CREATE ").Append(i.Unique ? "UNIQUE " : string.Empty).Append("INDEX ")
              .Append(_dialect.QuoteIdentifier(t.Schema)).Append('.').Append(_dialect.QuoteIdentifier(IndexName(t, i)))
              .Append(" ON ").Append(Table(t)).Append(" (").Append(Columns(i.Columns)).Append(");").Append(Environment.NewLine);
        }
        return sb.ToString();
    }

    private string CreateForeignKeys(TableModel t)
    {
        var sb = new StringBuilder();
        foreach (ForeignKeyModel fk in t.ForeignKeys)
        {
            sb.Append("ALTER TABLE ").Append(Table(t)).Append(" ADD CONSTRAINT ").Append(_dialect.QuoteIdentifier(fk.Name))
              .Append(" FOREIGN KEY (").Append(Columns(fk.Columns)).Append(") REFERENCES ")
              .Append(_dialect.QuoteIdentifier(fk.RefSchema)).Append('.').Append(_dialect.QuoteIdentifier(fk.RefTable))
              .Append(" (").Append(Columns(fk.RefColumns)).Append(");").Append(Environment.NewLine);
        }
        return sb.ToString();
    }

    // Runs after every import: restarts the identity just past the largest imported value.
    private string RestartIdentity(TableModel t)
    {
        ColumnModel? id = IdentityColumn(t);
        if (id is null)
        {
            // A table without an integer identity column gets no statement.
            return string.Empty;
        }
        string column = _dialect.QuoteIdentifier(id.Name);
        string restart = $"ALTER TABLE {Table(t)} ALTER COLUMN {column} RESTART WITH ";
        // RESTART WITH needs a constant, so the statement is assembled as a string and run with
        // EXECUTE IMMEDIATE. If MAX is 41, it runs RESTART WITH 42. An empty table gives MAX NULL,
        // which becomes 0, so the restart is at 1.
        return "BEGIN DECLARE V BIGINT; DECLARE S VARCHAR(1000); "
            + $"SET V = (SELECT COALESCE(MAX({column}), 0) + 1 FROM {Table(t)}); "
            + "SET S = " + Db2Dialect.Literal(restart) + " CONCAT CHAR(V); EXECUTE IMMEDIATE S; END;" + Environment.NewLine;
    }
}
