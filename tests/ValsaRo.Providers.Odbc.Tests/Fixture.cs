/*
 * Shared builders for the ODBC provider tests. Col makes a column model, Orders a table with an
 * identity key, an index and a foreign key under a given schema, and Settings a connection. Ddl
 * gives the full script a schema writer produces for one table.
 */
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Odbc.Tests;

/// <summary>A table with an identity key, an index and a foreign key, and small builders.</summary>
internal static class Fixture
{
    public static ColumnModel Col(string name, CanonicalType type, int? length = null, int? precision = null,
        int? scale = null, bool nullable = true, bool identity = false) =>
        new(name, type, length, precision, scale, nullable, identity, null, null, null);

    public static TableModel Orders(string schema) => new(schema, "Orders",
        [Col("Id", CanonicalType.Int32, nullable: false, identity: true), Col("CustomerId", CanonicalType.Int32, nullable: false),
         Col("Note", CanonicalType.String, 40)],
        ["Id"], [new IndexModel("IX_Customer", ["CustomerId"], false)],
        [new ForeignKeyModel("FK_Orders_Customers", ["CustomerId"], schema, "Customers", ["Id"])], null);

    public static ConnectionSettings Settings(string provider, params (string Key, string Value)[] values) =>
        new(provider, values.ToDictionary(v => v.Key, v => v.Value));

    public static string Ddl(IDbProvider provider, ConnectionSettings s, TableModel t) =>
        string.Concat(new[] { DdlPhase.DropExisting, DdlPhase.Tables, DdlPhase.Indexes, DdlPhase.ForeignKeys }
            .Select(p => provider.CreateSchemaWriter(s).GenerateDdl(t, p))).ReplaceLineEndings("\n");
}
