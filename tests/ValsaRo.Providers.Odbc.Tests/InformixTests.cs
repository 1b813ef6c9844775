/*
 * Tests the Informix provider without a reachable server. InformixCatalogTypes turns catalog
 * column codes into type names, and the schema reader's Native feeds those into the type mapper.
 * The tests check the mapper both ways, the DDL for the Orders fixture, the ODBC connection string
 * and test-connection failures. Codes are written as arithmetic so their packed parts stay
 * visible.
 */
using ValsaRo.Abstractions;
using ValsaRo.Providers.Informix;
using static ValsaRo.Providers.Odbc.Tests.Fixture;

namespace ValsaRo.Providers.Odbc.Tests;

public class InformixTests
{
    private readonly InformixProvider _provider = new();

    [Fact]
    public void CatalogTypes_DescribeTheNamesTheMapperReads()
    {
        // For DECIMAL the length packs precision times 256 plus scale: 10*256+2 is DECIMAL(10,2).
        // A scale byte of 255 gives DECIMAL(16) with no scale.
        Assert.Equal("DECIMAL(10,2)", InformixCatalogTypes.Describe(5, 10 * 256 + 2, null));
        Assert.Equal("DECIMAL(16)", InformixCatalogTypes.Describe(5, 16 * 256 + 255, null));
        Assert.Equal("DATETIME YEAR TO FRACTION(3)", InformixCatalogTypes.Describe(10, 17 * 256 + 0 * 16 + 13, null));
        Assert.Equal("DATETIME HOUR TO SECOND", InformixCatalogTypes.Describe(10, 6 * 256 + 6 * 16 + 10, null));
        // Adding 0x100 to the code leaves the type name unchanged. As IsNullable shows below, it
        // marks the column NOT NULL.
        Assert.Equal("VARCHAR(50)", InformixCatalogTypes.Describe(13 + 0x100, 10 * 256 + 50, null));
        Assert.Equal("SERIAL8", InformixCatalogTypes.Describe(18 + 0x100, 8, null));
        Assert.Equal("LVARCHAR(2048)", InformixCatalogTypes.Describe(40, 2048, "lvarchar"));
        Assert.Equal("BSON", InformixCatalogTypes.Describe(41, 4096, "bson"));
        Assert.False(InformixCatalogTypes.IsNullable(2 + 0x100));
        Assert.True(InformixCatalogTypes.IsNullable(2));
        // IsSerial is true for code 18 with the flag and false for 17.
        Assert.True(InformixCatalogTypes.IsSerial(18 + 0x100));
        Assert.False(InformixCatalogTypes.IsSerial(17));
    }

    [Fact]
    public void TypeMapper_MapsBothWays()
    {
        var m = _provider.TypeMapper;
        ColumnModel Read(int coltype, int collength, string? ext = null) =>
            m.ToCanonical(InformixSchemaReader.Native("c", coltype, collength, ext));

        // 18 plus the NOT NULL flag reads as an Int64 identity that is not nullable.
        var serial = Read(18 + 0x100, 8);
        Assert.Equal((CanonicalType.Int64, true, false), (serial.Type, serial.IsIdentity, serial.Nullable));
        // 2562 is 10*256+2, the DECIMAL(10,2) code used above.
        Assert.Equal((CanonicalType.Decimal, 10, 2), (Read(5, 2562).Type, Read(5, 2562).Precision!.Value, Read(5, 2562).Scale!.Value));
        // 4351 is 16*256+255, the scale-less DECIMAL(16), which maps to Double.
        Assert.Equal(CanonicalType.Double, Read(5, 4351).Type);
        // 4365 is 17*256+13, the YEAR TO FRACTION(3) code, giving a DateTime with scale 3. 1642 is
        // the HOUR TO SECOND code and gives Time.
        Assert.Equal((CanonicalType.DateTime, 3), (Read(10, 4365).Type, Read(10, 4365).Scale!.Value));
        Assert.Equal(CanonicalType.Time, Read(10, 1642).Type);
        Assert.Equal((CanonicalType.String, 2048), (Read(40, 2048, "lvarchar").Type, Read(40, 2048, "lvarchar").Length!.Value));

        Assert.Equal("SMALLFLOAT", m.ToNative(Col("f", CanonicalType.Single)));
        // A 300-character string needs LVARCHAR, while the 40-character Note in the DDL below
        // stays VARCHAR(40).
        Assert.Equal("LVARCHAR(300)", m.ToNative(Col("s", CanonicalType.String, 300)));
        Assert.Equal("DATETIME YEAR TO FRACTION(3)", m.ToNative(Col("d", CanonicalType.DateTime, scale: 3)));
        // Precision 40 and scale 35 are each cut to 32.
        Assert.Equal("DECIMAL(32,32)", m.ToNative(Col("n", CanonicalType.Decimal, precision: 40, scale: 35)));
        Assert.Equal("CHAR(36)", m.ToNative(Col("g", CanonicalType.Guid)));
    }

    [Fact]
    public void SchemaWriter_BuildsTableIndexAndForeignKey()
    {
        var ddl = Ddl(_provider, Settings("informix", ("host", "h")), Orders("informix"));
        // Index names get the table name as a prefix, and the FK constraint name follows the
        // REFERENCES clause. The identity becomes SERIAL NOT NULL.
        Assert.Equal("""
            DROP TABLE IF EXISTS "informix"."Orders";
            CREATE TABLE "informix"."Orders" (
                "Id" SERIAL NOT NULL,
                "CustomerId" INTEGER NOT NULL,
                "Note" VARCHAR(40),
                PRIMARY KEY ("Id")
            );
            CREATE INDEX "informix"."Orders_IX_Customer" ON "informix"."Orders" ("CustomerId");
            ALTER TABLE "informix"."Orders" ADD CONSTRAINT FOREIGN KEY ("CustomerId") REFERENCES "informix"."Customers" ("Id") CONSTRAINT "FK_Orders_Customers";

            """, ddl);
    }

    [Fact]
    public void ConnectionString_TurnsOnDelimitedIdentifiers()
    {
        // The instance, not the host, becomes Server. DELIMIDENT=y is added so quoted identifiers
        // like those in the DDL are accepted.
        var built = InformixConnectionFactory.BuildConnectionString(Settings("informix",
            ("host", "127.0.0.1"), ("instance", "ol_informix1410"), ("database", "stores"), ("dbLocale", "en_US.819")));
        Assert.Contains("Server=ol_informix1410", built);
        Assert.Contains("DB_LOCALE=en_US.819", built);
        Assert.Contains("DELIMIDENT=y", built);

        // A full ConnectionString wins over the separate keys, and its own DELIMIDENT=n is kept.
        // The case-insensitive check allows the key to come back in different case.
        var raw = InformixConnectionFactory.BuildConnectionString(Settings("informix", ("ConnectionString", "DSN=ifx;DELIMIDENT=n"), ("host", "ignored")));
        Assert.DoesNotContain("ignored", raw);
        Assert.Contains("DELIMIDENT=n", raw, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task TestConnection_FailsCleanly()
    {
        var noDriver = await _provider.TestConnectionAsync(Settings("informix",
            ("host", "127.0.0.1"), ("instance", "ol_informix1410"), ("database", "stores")), CancellationToken.None);
        Assert.False(noDriver.Success);
        Assert.Contains("[unixODBC]", noDriver.Message);

        // No database key is given here, and the failure message must mention the database.
        var noDatabase = await _provider.TestConnectionAsync(Settings("informix", ("host", "127.0.0.1"), ("instance", "x")), CancellationToken.None);
        Assert.False(noDatabase.Success);
        Assert.Contains("Base de datos", noDatabase.Message);
    }
}
