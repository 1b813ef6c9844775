/*
 * Checks the Access provider without an Access database. It covers type mapping in both
 * directions, the DDL the schema writer emits per phase, and the DDL planned from a real SQLite
 * schema. It also covers how the driver check and the test connection behave on a machine whose
 * ODBC driver manager has no Access driver. Fixture supplies the Orders table, Col and Settings,
 * and its Ddl joins the phases.
 */
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Providers.Access;
using ValsaRo.Providers.Sqlite;
using static ValsaRo.Providers.Odbc.Tests.Fixture;

namespace ValsaRo.Providers.Odbc.Tests;

public class AccessTests
{
    private readonly AccessProvider _provider = new();

    [Fact]
    public void TypeMapper_MapsBothWays()
    {
        var m = _provider.TypeMapper;
        // An Int32 identity becomes COUNTER. A Boolean maps to SMALLINT when nullable and to BIT
        // only when NOT NULL.
        Assert.Equal("COUNTER", m.ToNative(Col("Id", CanonicalType.Int32, nullable: false, identity: true)));
        Assert.Equal("SMALLINT", m.ToNative(Col("b", CanonicalType.Boolean)));
        Assert.Equal("BIT", m.ToNative(Col("b", CanonicalType.Boolean, nullable: false)));
        // Int64 maps to DECIMAL(19,0).
        Assert.Equal("DECIMAL(19,0)", m.ToNative(Col("n", CanonicalType.Int64)));
        Assert.Equal("VARCHAR(255)", m.ToNative(Col("s", CanonicalType.String, 255)));
        // 255 is the last length kept as VARCHAR, and 256 becomes LONGCHAR.
        Assert.Equal("LONGCHAR", m.ToNative(Col("s", CanonicalType.String, 256)));

        var counter = m.ToCanonical(new NativeColumnInfo("Id", "COUNTER", 10, 10, 0, false, false, null, null));
        Assert.Equal((CanonicalType.Int32, true), (counter.Type, counter.IsIdentity));
        // Precision, scale and length are passed as null, so 10, 2 and 50 must be read from the
        // type name.
        var dec = m.ToCanonical(new NativeColumnInfo("d", "DECIMAL(10,2)", null, null, null, true, false, null, null));
        Assert.Equal((CanonicalType.Decimal, 10, 2), (dec.Type, dec.Precision!.Value, dec.Scale!.Value));
        var text = m.ToCanonical(new NativeColumnInfo("t", "VARCHAR(50)", null, null, null, true, false, null, null));
        Assert.Equal((CanonicalType.String, 50), (text.Type, text.Length!.Value));
        Assert.Equal(CanonicalType.Text, m.ToCanonical(new NativeColumnInfo("m", "LONGCHAR", null, null, null, true, false, null, null)).Type);
    }

    [Fact]
    public void SchemaWriter_BuildsTableIndexAndForeignKey()
    {
        var ddl = Ddl(_provider, Settings("access", ("path", "x.accdb")), Orders("access"));
        // The drop phase has no IF EXISTS, and the COUNTER column carries no NOT NULL. The foreign
        // key is added afterwards with ALTER TABLE. The empty last line means the script ends with
        // a newline.
        Assert.Equal("""
            DROP TABLE [Orders];
            CREATE TABLE [Orders] (
                [Id] COUNTER,
                [CustomerId] INTEGER NOT NULL,
                [Note] VARCHAR(40),
                CONSTRAINT [PK_Orders] PRIMARY KEY ([Id])
            );
            CREATE INDEX [IX_Customer] ON [Orders] ([CustomerId]);
            ALTER TABLE [Orders] ADD CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [Customers] ([Id]);

            """, ddl);
    }

    [Fact]
    public async Task DdlPreview_FromSqliteInt64Key_GivesTheKeyAndItsReferenceOneType()
    {
        var file = Path.Combine(Path.GetTempPath(), $"valsaro-{Guid.NewGuid():N}.db");
        // With Pooling=False, closing this connection at the end of the using block releases the
        // file.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={file};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE cliente (id INTEGER PRIMARY KEY, nombre TEXT);"
                + "CREATE TABLE pedido (id INTEGER PRIMARY KEY, cliente_id INTEGER NOT NULL REFERENCES cliente(id));";
            command.ExecuteNonQuery();
        }
        try
        {
            var sqlite = new SqliteProvider();
            var request = new MigrationRequest
            {
                SourceProviderId = "sqlite", Source = Settings("sqlite", ("path", file)), SourceSchema = "main",
                TargetProviderId = "access", Target = Settings("access", ("path", "x.accdb")),
            };
            var schema = await sqlite.CreateSchemaReader(request.Source).ReadAsync("main", CancellationToken.None);
            // The registry gets only these two providers and a providers folder path that does not
            // exist.
            var engine = new MigrationEngine(ProviderRegistry.Create(new IDbProvider[] { sqlite, _provider }, "/nonexistent-providers"));

            // Only the plan's DDL is inspected, and the Access file is never opened.
            var ddl = engine.CreatePlan(new SourceSnapshot(sqlite, _provider, schema), request).DdlScript;

            // SQLite's INTEGER PRIMARY KEY arrives as Int64, so the key and the column referencing
            // it both become DECIMAL(19,0) and keep the same type. COUNTER appears only for an
            // Int32 identity.
            Assert.Contains("[id] DECIMAL(19,0) NOT NULL", ddl);
            Assert.Contains("[cliente_id] DECIMAL(19,0) NOT NULL", ddl);
            Assert.DoesNotContain("COUNTER", ddl);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task WithoutDriver_CheckAndTestFailWithInstructions()
    {
        var check = await _provider.CheckDriverAsync(CancellationToken.None);
        Assert.False(check.IsAvailable);
        Assert.Contains("Windows", check.InstallInstructions);

        var file = Path.Combine(Path.GetTempPath(), $"valsaro-{Guid.NewGuid():N}.accdb");
        // An empty file exists so the connection attempt reaches the ODBC driver manager instead
        // of stopping at a missing path.
        File.WriteAllBytes(file, []);
        try
        {
            var test = await _provider.TestConnectionAsync(Settings("access", ("path", file)), CancellationToken.None);
            Assert.False(test.Success);
            Assert.Contains("[unixODBC]", test.Message); // the driver manager's own text
            Assert.Contains("Windows", test.Message);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task TestConnection_MissingTargetFile_IsCreatedLater()
    {
        // A path that does not exist is treated as a target to be created, so the test succeeds
        // with no tables.
        var test = await _provider.TestConnectionAsync(Settings("access", ("path", "/nonexistent/nueva.accdb")), CancellationToken.None);
        Assert.True(test.Success);
        Assert.Equal(0, test.TableCount);
    }
}
