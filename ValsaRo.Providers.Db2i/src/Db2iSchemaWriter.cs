using System;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.Db2Common;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Genera el DDL de IBM i y lo ejecuta. La generación común la hace <see cref="Db2DdlBuilder"/>
/// con la traducción de tipos de <see cref="Db2iTypeMapper"/>; en la fase posterior a la tabla
/// se ajustan las columnas de texto a la fila y se activa el registro por diario.
/// </summary>
internal sealed class Db2iSchemaWriter : ISchemaWriter
{
    /// <summary>
    /// Settings and type mapper are kept as given; the statements and connection are built from
    /// them on each call.
    /// </summary>
    private ConnectionSettings _settings;
    private Db2iTypeMapper _types;
    private readonly Db2DdlBuilder _ddl;

    // Longitud máxima de la fila en DB2 for i y longitud máxima de un VARCHAR.
    internal const int MaxRowBytes = 32_766;
    internal const int MaxVarchar = 32_740;

    public Db2iSchemaWriter(ConnectionSettings settings, Db2Dialect dialect, Db2iTypeMapper types)
    {
        _settings = settings; _types = types;
        _ddl = new Db2DdlBuilder(dialect, _types.ToNative, 2000, true, "F");
    }

    /// <summary>
    /// En la fase de creación de la tabla, si el texto lleva CCSID forzado se ajustan las columnas
    /// de texto a la fila (<see cref="FitTextToRow"/>); después se añade el registro por diario.
    /// </summary>
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        // Only the Tables phase is rewritten; every other phase gets the model exactly as
        // passed in.
        if (phase != DdlPhase.Tables) return _ddl.Generate(t, phase);
        // Without a forced CCSID the text columns are left alone and the fitted model is never
        // built.
        var usable = _types.TextCcsid is null ? t : FitTextToRow(t);
        // Journaling is appended to whichever model was used, so it follows the CREATE TABLE of
        // every table.
        return _ddl.Generate(usable, phase) + Journal(usable);
    }

    /// <summary>
    /// Convierte las columnas que irían como LOB en <c>VARCHAR</c> de una misma longitud,
    /// repartiendo entre ellas lo que queda libre de la fila. Si no caben al menos 256
    /// caracteres por columna, la tabla se deja como está.
    /// </summary>
    internal static TableModel FitTextToRow(TableModel tbl)
    {
        var grow = tbl.Columns.Count(ShouldGrow);
        if (grow == 0) return tbl;

        int fixedBytes = tbl.Columns.Where(c => !ShouldGrow(c)).Sum(RowBytes);
        // Each grown column also needs a 2-byte length prefix, as RowBytes counts for String.
        // For example, with INTEGER NOT NULL (4) plus a nullable String(100) (103), fixedBytes
        // is 107 and two grown columns give (32766 - 107 - 64) / 2 - 2 = 16295 each.
        int each = Math.Min(MaxVarchar, (MaxRowBytes - fixedBytes - 64) / grow - 2);
        if (each < 256) return tbl;

        return tbl with { Columns = tbl.Columns.Select(c =>
            ShouldGrow(c) ? c with { Type = CanonicalType.String, Length = each } : c).ToList() };
    }

    /// <summary>
    /// Nullable null counts as nullable, so unknown nullability costs the extra byte. A Decimal
    /// with no precision is sized as 31 digits, giving 31 / 2 + 1 = 16.
    /// </summary>
    private static int RowBytes(ColumnModel c) => (c.Type switch
    {
        CanonicalType.Boolean or CanonicalType.Int16 => 2,
        CanonicalType.Int32 or CanonicalType.Single or CanonicalType.Date => 4,
        CanonicalType.Int64 or CanonicalType.Double => 8,
        CanonicalType.Time => 3,
        CanonicalType.DateTime or CanonicalType.DateTimeOffset => 13,
        CanonicalType.Decimal => (c.Precision ?? 31) / 2 + 1,
        CanonicalType.String => (c.Length ?? 0) + 2,
        CanonicalType.FixedString => c.Length ?? 1,
        CanonicalType.Guid => 36,
        CanonicalType.Binary => c.Length is > 0 and <= 32_739 ? c.Length.Value + 2 : 64,
        _ => 64,
    }) + (c.Nullable != false ? 1 : 0);

    /// <summary>
    /// Crea el receptor y el diario <c>QSQJRN</c> en la biblioteca del sistema de la tabla e
    /// inicia su registro por diario. Los errores de cada paso se ignoran.
    /// </summary>
    internal static string Journal(TableModel tbl)
    {
        string schema = Db2Dialect.Literal(tbl.Schema);
        string name = Db2Dialect.Literal(tbl.Name);
        // The continue handler lets the later steps run when an earlier one fails. The system
        // names are read into 10-character variables because the CL commands take system names.
        return "BEGIN DECLARE L VARCHAR(10); DECLARE F VARCHAR(10); DECLARE CONTINUE HANDLER FOR SQLEXCEPTION BEGIN END; "
            + $"SELECT SYSTEM_TABLE_SCHEMA, SYSTEM_TABLE_NAME INTO L, F FROM QSYS2.SYSTABLES WHERE TABLE_SCHEMA = {schema} AND TABLE_NAME = {name}; "
            + "CALL QSYS2.QCMDEXC('CRTJRNRCV JRNRCV(' CONCAT TRIM(L) CONCAT '/QSQJRN0001)'); "
            + "CALL QSYS2.QCMDEXC('CRTJRN JRN(' CONCAT TRIM(L) CONCAT '/QSQJRN) JRNRCV(' CONCAT TRIM(L) CONCAT '/QSQJRN0001)'); "
            + "CALL QSYS2.QCMDEXC('STRJRNPF FILE(' CONCAT TRIM(L) CONCAT '/' CONCAT TRIM(F) CONCAT ') JRN(' CONCAT TRIM(L) CONCAT '/QSQJRN) IMAGES(*BOTH)'); END;"
            + Environment.NewLine;
    }

    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        var statements = SqlStatementSplitter.Split(ddl);
        // An empty script returns before any connection is opened.
        if (statements.Count == 0) return;
        await using var conn = await OdbcSupport.OpenAsync(Db2iConnectionFactory.BuildConnectionString(_settings), ct);
        // All statements run in order on one connection, and the first rejected one stops the
        // rest.
        foreach (var sql in statements)
        {
            await using var cmd = conn.CreateCommand();
            // A timeout of 0 lets long DDL run without a time limit.
            cmd.CommandText = sql; cmd.CommandTimeout = 0;
            try { await cmd.ExecuteNonQueryAsync(ct); }
            catch (OverflowException) { }
            catch (OdbcException ex)
            {
                // The failing statement text is attached so the rejected one can be identified.
                throw new InvalidOperationException($"IBM i rechazó la sentencia: {OdbcSupport.Describe(ex)}{Environment.NewLine}{sql}", ex);
            }
        }
    }

    // Columnas que irían como LOB: texto largo, JSON, XML o texto sin una longitud que quepa
    // en VARCHAR/CHAR.
    internal static bool ShouldGrow(ColumnModel c) =>
        c.Type is CanonicalType.Text or CanonicalType.Json or CanonicalType.Xml
        || c.Type == CanonicalType.String && c.Length is not (> 0 and <= MaxVarchar)
        || c.Type == CanonicalType.FixedString && c.Length is not (> 0 and <= MaxRowBytes);
}
