using System.Text;
using ValsaRo.Abstractions;
using System.Data.Odbc;
using ValsaRo.Providers.Odbc;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.ActianZen;

/// <summary>Escritura del esquema de destino en Zen: genera las fases de DDL y las ejecuta.</summary>
/// <param name="settings">Cadena de conexión al servidor destino (resuelta desde <see cref="ConnectionSettings"/>).</param>
/// <param name="dialect">SQL particular de Zen: entrecomillado y longitud máxima de identificadores.</param>
/// <param name="types">Conversión de los tipos canónicos de la tabla a los nativos de Zen.</param>
/// <remarks>
/// <para>
/// Genera el DDL por fases: eliminación de la tabla, creación de la tabla con su clave primaria, índices y,
/// por último, claves foráneas, de modo que la tabla a la que se hace referencia existe antes de crear una
/// restricción sobre ella.
/// </para>
/// </remarks>
internal sealed class ZenSchemaWriter(ConnectionSettings settings, ActianZenDialect dialect, ActianZenTypeMapper types) : ISchemaWriter
{
    /// <summary>
    /// Genera el DDL de una fase.
    /// </summary>
    /// <param name="t">Tabla de destino con su definición canónica completa (columnas, clave primaria, índices).</param>
    /// <param name="phase">Fase a generar (véase <see cref="DdlPhase"/>).</param>
    /// <returns>Sentencias SQL en texto plano, separadas por <see cref="Environment.NewLine"/>.</returns>
    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        string eol = Environment.NewLine;

        switch (phase)
        {
            case DdlPhase.DropExisting:
                // This phase runs before Tables, so the table is recreated from scratch each
                // time the phases run.
                return "DROP TABLE " + dialect.QuoteIdentifier(t.Name) + ";" + eol;

            // IDENTITY is detected from the mapper's native text, which must end in upper-case
            // IDENTITY (ordinal comparison). Every other non-nullable column gets NOT NULL.
            case DdlPhase.Tables:
                // Las columnas IDENTITY no llevan NOT NULL explícito.
                List<string> parts = t.Columns
                    .Select(c => { string native = types.ToNative(c); bool ident = native.EndsWith("IDENTITY", StringComparison.Ordinal); return $"    {dialect.QuoteIdentifier(c.Name)} {native}{(c.Nullable || ident ? string.Empty : " NOT NULL")}"; })
                    .ToList();
                // The clause is added only for a key with columns, and it keeps the order of
                // t.PrimaryKey.
                if (t.PrimaryKey.Count > 0)
                {
                    parts.Add("    PRIMARY KEY (" + Columns(t.PrimaryKey) + ")");
                }

                // The result is CREATE TABLE "T" ( then one column or key definition per line,
                // comma-separated, then );.
                return $"CREATE TABLE {dialect.QuoteIdentifier(t.Name)} ({eol}{string.Join("," + eol, parts)}{eol});{eol}";

            case DdlPhase.Indexes:
                // Los índices por tabla se prefijan con el nombre de esta para que sean únicos y claros.
                StringBuilder indexes = new();
                foreach (IndexModel index in t.Indexes)
                {
                    // Index names go through IndexName, which adds the table prefix and fits the
                    // name to the dialect's length limit.
                    _ = indexes.Append("CREATE ").Append(index.Unique ? "UNIQUE " : string.Empty).Append("INDEX ").Append(dialect.QuoteIdentifier(IndexName(t, index))).Append(" ON ").Append(dialect.QuoteIdentifier(t.Name)).Append(" (").Append(Columns(index.Columns)).Append(");").Append(eol);
                }

                return indexes.ToString();

            case DdlPhase.ForeignKeys:
                StringBuilder constraints = new();
                foreach (ForeignKeyModel fk in t.ForeignKeys)
                {
                    // Constraint names are quoted as they stand. Unlike index names, they are
                    // neither prefixed nor fitted to MaxIdentifierLength.
                    _ = constraints.Append("ALTER TABLE ").Append(dialect.QuoteIdentifier(t.Name)).Append(" ADD CONSTRAINT ").Append(dialect.QuoteIdentifier(fk.Name)).Append(" FOREIGN KEY (").Append(Columns(fk.Columns)).Append(") REFERENCES ").Append(dialect.QuoteIdentifier(fk.RefTable)).Append(" (").Append(Columns(fk.RefColumns)).Append(");").Append(eol);
                }

                return constraints.ToString();

            default:
                // Unknown phases yield empty text, which ExecuteAsync skips without connecting.
                return string.Empty;
        }
    }

    /// <summary>
    /// Ejecuta el DDL de una fase en una conexión ODBC propia.
    /// </summary>
    /// <param name="ddl">Texto plano devuelto por <see cref="GenerateDdl"/>; se ignora si no tiene ninguna sentencia.</param>
    /// <param name="ct">Cancelación de la conexión y de la ejecución.</param>
    /// <returns>Tarea completada tras ejecutar todas las sentencias de la fase.</returns>
    public async Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        // The split is used only to detect a phase with no statements, such as a table without
        // indexes, so no connection is opened for it. The full text is then passed on unsplit.
        if (SqlStatementSplitter.Split(ddl).Count == 0)
        {
            return;
        }

        // Each phase gets its own connection, disposed when the statements finish.
        await using OdbcConnection connection = await OdbcSupport.OpenAsync(ZenConnectionFactory.BuildConnectionString(settings), ct);
        await OdbcSql.ExecuteDdlAsync(connection, ddl, "Actian Zen", ct);
    }

    /// <summary>
    /// Nombre del índice en el destino: se prefija con el nombre de la tabla para evitar colisiones entre 
    /// tablas distintas y se ajusta a la longitud máxima de identificador del dialecto.
    /// </summary>
    /// <param name="t">Tabla de destino; solo se usa su nombre como prefijo.</param>
    /// <param name="index">Índice cuyo nombre se compone con el de la tabla.</param>
    /// <returns>Nombre del índice sin repetir el de la tabla si ya lo contenía y sin pasarse de Zen.</returns>
    internal string IndexName(TableModel t, IndexModel index) => index.Name.Contains(t.Name, StringComparison.OrdinalIgnoreCase)
            ? Identifiers.Fit(index.Name, dialect.MaxIdentifierLength)
            : Identifiers.Fit(t.Name + "_" + index.Name, dialect.MaxIdentifierLength);

    /// <summary>Une nombres entrecomillados separados por comas y espacio.</summary>
    /// <param name="names">Nombres de columna a entrecomillar.</param>
    /// <returns>Lista lista para incrustar en un DDL (p. ej. <c>"A", "B"</c>).</returns>
    private string Columns(IEnumerable<string> names) => string.Join(", ", names.Select(dialect.QuoteIdentifier));
}
