/*
 * Exercises the Zen provider from type mapping through DDL text to a live round trip. The mapper
 * is checked in both directions, and the schema writer's output is compared to exact script text.
 * One test drives the schema writer, bulk writer, connection test, schema reader and row reader in
 * that order against a throwaway database file. The helpers Col, Settings, Ddl and Orders come
 * from Fixture through the static using.
 */
using System.Data;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Providers.ActianZen;
using static ValsaRo.Providers.Odbc.Tests.Fixture;

namespace ValsaRo.Providers.Odbc.Tests;

public class ZenTests
{
    private readonly ActianZenProvider _provider = new();

    [Fact]
    public void TypeMapper_MapsBothWays()
    {
        var m = _provider.TypeMapper;
        // Builds a native column where only the type text and sizes vary, so each assertion
        // isolates how ToCanonical treats one native type name.
        ColumnModel Read(string type, int? length = null, int? precision = null, int? scale = null) =>
            m.ToCanonical(new NativeColumnInfo("c", type, length, precision, scale, true, false, null, null));

        Assert.Equal((CanonicalType.Int32, true), (Read("AUTOINC").Type, Read("AUTOINC").IsIdentity));
        // UBIGINT maps to a 20-digit, zero-scale decimal because the largest unsigned 64-bit value
        // has 20 digits and does not fit Int64.
        Assert.Equal((CanonicalType.Decimal, 20, 0), (Read("UBIGINT").Type, Read("UBIGINT").Precision!.Value, Read("UBIGINT").Scale!.Value));
        Assert.Equal((CanonicalType.FixedString, 10), (Read("CHAR(10)", 10).Type, Read("CHAR(10)", 10).Length!.Value));
        Assert.Equal(CanonicalType.DateTimeOffset, Read("TIMESTAMP").Type);
        // An unknown type name falls back to Text rather than failing.
        Assert.Equal(CanonicalType.Text, Read("NO_SUCH_TYPE").Type);

        Assert.Equal("BIGIDENTITY", m.ToNative(Col("Id", CanonicalType.Int64, identity: true)));
        // Scale 9 exceeds precision 5, so the writer caps the scale at the precision and writes
        // DECIMAL(5,5).
        Assert.Equal("DECIMAL(5,5)", m.ToNative(Col("n", CanonicalType.Decimal, precision: 5, scale: 9)));
        // A length of 4001 is past the bounded VARCHAR form, so the long type is written instead.
        Assert.Equal("LONGVARCHAR", m.ToNative(Col("s", CanonicalType.String, 4001)));
        // With the unicode setting on, the same fixed-length string column is written as NCHAR(3).
        var unicode = _provider.CreateSchemaWriter(Settings("actianzen", ("unicode", "true")))
            .GenerateDdl(new TableModel("zen", "T", [Col("s", CanonicalType.FixedString, 3)], [], [], [], null), DdlPhase.Tables);
        Assert.Contains("\"s\" NCHAR(3)", unicode);
    }

    [Fact]
    public void SchemaWriter_BuildsTableIndexAndForeignKey()
    {
        var ddl = Ddl(_provider, Settings("actianzen", ("database", "DEMODATA")), Orders("zen"));
        Assert.Equal("""
            DROP TABLE "Orders";
            CREATE TABLE "Orders" (
                "Id" IDENTITY,
                "CustomerId" INTEGER NOT NULL,
                "Note" VARCHAR(40),
                PRIMARY KEY ("Id")
            );
            CREATE INDEX "Orders_IX_Customer" ON "Orders" ("CustomerId");
            ALTER TABLE "Orders" ADD CONSTRAINT "FK_Orders_Customers" FOREIGN KEY ("CustomerId") REFERENCES "Customers" ("Id");

            """, ddl);
    }

    [Fact]
    public async Task TestConnection_FailsCleanly()
    {
        var noDriver = await _provider.TestConnectionAsync(Settings("actianzen", ("server", "127.0.0.1"), ("database", "DEMODATA")), CancellationToken.None);
        Assert.False(noDriver.Success);
        // No Zen driver is registered, so the driver manager's own error, tagged [unixODBC], must
        // reach the result message instead of surfacing as an exception.
        Assert.Contains("[unixODBC]", noDriver.Message);
    }

    /// <summary>Needs Debian's libsqliteodbc (driver "SQLite3"), which stands in for the Zen driver through a raw connection string.</summary>
    [Fact]
    public async Task OverAnOdbcDriver_CreatesWritesTestsAndReadsBack()
    {
        // A unique file per run keeps runs apart, and the finally block deletes it even when an
        // assertion fails.
        var file = Path.Combine(Path.GetTempPath(), $"valsaro-zen-{Guid.NewGuid():N}.db");
        var s = Settings("actianzen", ("ConnectionString", $"Driver=SQLite3;Database={file}"));
        var table = new TableModel("zen", "Items",
            [Col("Id", CanonicalType.Int32, nullable: false, identity: true), Col("Name", CanonicalType.String, 20)], ["Id"], [], [], null);
        var ct = CancellationToken.None;
        try
        {
            var writer = _provider.CreateSchemaWriter(s);
            await writer.ExecuteAsync(writer.GenerateDdl(table, DdlPhase.Tables), ct);
            using var rows = new DataTable();
            rows.Columns.Add("Id", typeof(int));
            rows.Columns.Add("Name", typeof(string));
            rows.Rows.Add(1, "uno");
            rows.Rows.Add(2, "dos");
            // The DataTable's reader supplies both rows, and RowsWritten must count both, with Id
            // values 1 and 2 going into the identity column.
            var written = await _provider.CreateBulkWriter(s).WriteAsync(table, rows.CreateDataReader(), new BulkOptions(), null, ct);
            Assert.Equal(2, written.RowsWritten);

            var test = await _provider.TestConnectionAsync(s, ct);
            Assert.True(test.Success, test.Message);
            Assert.Equal(1, test.TableCount);
            Assert.StartsWith("3.", test.ServerVersion);

            // Reading the schema back must find exactly the one table created above, with the
            // identity flag restored on Id.
            var read = Assert.Single((await _provider.CreateSchemaReader(s).ReadAsync("zen", ct)).Tables);
            Assert.Equal(["Id", "Name"], read.Columns.Select(c => c.Name));
            Assert.True(read.Columns[0].IsIdentity);
            await using var reader = await _provider.CreateRowReader(s).OpenAsync(read, null, ct);
            var names = new List<string>();
            while (await reader.ReadAsync(ct)) names.Add(reader.GetString(1));
            Assert.Equal(["uno", "dos"], names);
        }
        finally { File.Delete(file); }
    }
}
