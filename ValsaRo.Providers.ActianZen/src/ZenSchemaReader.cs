using System.Data;
using System.Data.Odbc;
using System.Globalization;
using ValsaRo.Abstractions;
using ValsaRo.Providers.Odbc;

namespace ValsaRo.Providers.ActianZen;

/// <summary>Lee el catálogo vía ODBC: tablas, columnas, claves primarias, índices y claves foráneas de cada tabla.</summary>
/// <remarks>
/// <para>
/// Las tablas del sistema (<c>X$*</c>) se excluyen. Las columnas y los índices se leen con
/// <see cref="OdbcMetadata"/>; la clave primaria y las claves foráneas, con <see cref="OdbcNativeKeys"/>.
/// </para>
/// </remarks>
internal sealed class ZenSchemaReader(ConnectionSettings settings, ActianZenTypeMapper mapper) : ISchemaReader
{
    /// <summary>Lee el esquema del catálogo (tablas, columnas, claves primarias, índices y claves foráneas).</summary>
    /// <param name="schema">Se ignora: desde ODBC se lee el esquema propio de la conexión.</param>
    /// <param name="ct">Cancelación de la conexión y de la lectura tabla a tabla.</param>
    /// <returns>Esquema canónico con tablas, columnas, claves primarias, índices y claves foráneas.</returns>
    public async Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        // El parámetro es la firma del contrato: desde ODBC se lee el esquema propio de la conexión.
        _ = schema;

        string connectionString = ZenConnectionFactory.BuildConnectionString(settings);

        await using OdbcConnection connection = await OdbcSupport.OpenAsync(connectionString, ct);

        // The catalogue calls below are synchronous, so they run on the thread pool. The token
        // passed to Task.Run only stops a start that has not yet happened; cancellation inside the
        // loop is handled per table.
        List<TableModel> tables = await Task.Run(() =>
        {
            List<TableModel> result = [];
            // System tables whose names begin with X$ are skipped, matched case-insensitively.
            // Sorting by name makes the table order the same whatever order the driver returns
            // them in.
            foreach (OdbcTableInfo table in OdbcMetadata.Tables(connection)
                .Where(t => !t.Name.StartsWith("X$", StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Cancellation is checked between tables, so a table that is already being read is
                // finished first.
                ct.ThrowIfCancellationRequested();
                result.Add(ReadTable(connection, connectionString, table));
            }

            return result;
        }, ct);

        return new SchemaModel("zen", tables);
    }

    /// <summary>Arma la definición canónica de una tabla a partir de sus metadatos ODBC.</summary>
    /// <param name="connection">Conexión ODBC abierta y lista para consultar el catálogo.</param>
    /// <param name="connectionString">Cadena de conexión con la que se leen las claves nativas.</param>
    /// <param name="table">Tabla ya descubierta y filtrada por el lector.</param>
    /// <returns>Tabla canónica con columnas, clave primaria, índices y claves foráneas.</returns>
    /// <remarks>
    /// Un índice cuyo conjunto de columnas coincide con la clave primaria se detecta comparándolo con ella y no
    /// se incluye entre los índices.
    /// </remarks>
    private TableModel ReadTable(OdbcConnection connection, string connectionString, OdbcTableInfo table)
    {
        List<ColumnModel> columns = OdbcMetadata.Columns(connection, table.Schema, table.Name)
            .Select(c =>
            {
                // Describe el tipo como el texto SQL que reconoce el mapeador (CHAR(10), DECIMAL(10,2)...),
                // con longitud o precisión/escala opcionales.
                string nativeType = Describe(c);

                NativeColumnInfo native = new(
                    c.Name, nativeType, c.Size, c.Size, c.Decimals, c.Nullable, false, null, c.Remarks);

                ColumnModel column = mapper.ToCanonical(native);

                // Si el mapeador no reconoce el nombre de tipo del catálogo, se usa el tipo SQL que informa ODBC.
                if (ActianZenTypeMapper.IsKnown(c.TypeName))
                {
                    // The catalogue type name is known, so the mapper's result is used as it
                    // stands.
                    return column;
                }

                (CanonicalType type, int? length, int? precision, int? scale) = OdbcSql.FromSqlType(c.DataType, c.Size, c.Decimals);
                // Only the type, length, precision and scale are replaced. The name, nullability
                // and remarks from the mapper stay.
                return column with { Type = type, Length = length, Precision = precision, Scale = scale };
            })
            .ToList();

        IReadOnlyList<OdbcIndexColumn> indexes = OdbcMetadata.Indexes(connection, table.Schema, table.Name);

        // A null result counts as no primary key. Every index group has at least one column, so
        // with an empty key no index is excluded.
        IReadOnlyList<string> primaryKey = OdbcNativeKeys.PrimaryKey(connectionString, table.Schema, table.Name) ?? [];

        // Indexes are grouped by exact name, and columns keep the order the catalogue returns them
        // in. Uniqueness comes from the first row of each group. The exclusion compares columns in
        // order, so an index on the key columns in a different order is kept.
        List<IndexModel> modeledIndexes = indexes
            .GroupBy(i => i.IndexName, StringComparer.Ordinal)
            .Select(g => new IndexModel(g.Key, g.Select(i => i.Column).ToList(), g.First().Unique))
            // El índice de la clave primaria se excluye del listado de índices secundarios.
            .Where(i => !i.Columns.SequenceEqual(primaryKey, StringComparer.OrdinalIgnoreCase))
            .ToList();

        IReadOnlyList<OdbcForeignKeyColumn> foreignKeys = OdbcNativeKeys.ForeignKeys(connectionString, table.Schema, table.Name) ?? [];

        // Columns and RefColumns pair up by position within each group. The referenced table is
        // taken from the first row of the group.
        List<ForeignKeyModel> modeledForeignKeys = foreignKeys
            .GroupBy(f => f.Name, StringComparer.Ordinal)
            .Select(g => new ForeignKeyModel(
                g.Key,
                g.Select(f => f.Column).ToList(),
                "zen",
                g.First().RefTable,
                g.Select(f => f.RefColumn).ToList()))
            .ToList();

        return new TableModel("zen", table.Name, columns, primaryKey, modeledIndexes, modeledForeignKeys, null);
    }

    /// <summary>
    /// Arma el texto SQL del tipo nativo de una columna del catálogo ODBC (p. ej. <c>CHAR(10)</c>, 
    /// <c>NUMERIC(10,2)</c>), con longitud o precisión y escala opcionales.
    /// </summary>
    /// <param name="c">Metadatos de la columna devueltos por <see cref="OdbcMetadata"/>.</param>
    /// <returns>Texto del tipo nativo en mayúsculas.</returns>
    private static string Describe(OdbcColumnInfo c)
    {
        // The invariant culture keeps the numbers out of the thread culture's formatting.
        CultureInfo culture = CultureInfo.InvariantCulture;
        // Decimals defaults to 0, so a DECIMAL with Size 10 and no Decimals gives DECIMAL(10,0).
        // Unlisted types return the bare upper-cased name, e.g. integer gives INTEGER.
        string name = c.TypeName.ToUpperInvariant();
        return name switch
        {
            "CHAR" or "VARCHAR" or "NCHAR" or "NVARCHAR" or "BINARY" or "VARBINARY" => string.Format(culture, "{0}({1})", name, c.Size),
            "DECIMAL" or "NUMERIC" or "NUMERICSA" or "NUMERICSTS" => string.Format(culture, "{0}({1},{2})", name, c.Size, c.Decimals ?? 0),
            _ => name
        };
    }
}
