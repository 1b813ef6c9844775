/*
 * Runs the same mapper and DDL checks against both SqlServerProvider and AzureSqlProvider, then
 * covers what differs for Azure. Defaults that reach into another database are left out of the
 * Azure script and reported by the preflight check. Error codes are sorted into transient and
 * throttling groups, and Entra password settings are validated. Orders is one shared table model
 * whose Branch column carries such a cross-database default.
 */
using ValsaRo.Abstractions;
using ValsaRo.Providers.SqlServer;
using ValsaRo.Providers.SqlServer.Azure;

namespace ValsaRo.Providers.SqlServer.Tests;

public class SqlServerProviderTests
{
    /// <summary>
    /// Every test that loops over this array must pass for both providers, so shared behaviour is
    /// asserted once.
    /// </summary>
    private static readonly IDbProvider[] Providers = [new SqlServerProvider(), new AzureSqlProvider()];

    private static ConnectionSettings Settings(string id, params (string Key, string Value)[] values) =>
        new(id, values.ToDictionary(v => v.Key, v => v.Value));

    private static ConnectionSettings AzureDatabase() =>
        Settings("azuresql", ("server", "srv.database.windows.net"), ("database", "ventas"), ("user", "u"));

    private static ColumnModel Col(string name, CanonicalType type, bool nullable = false, bool identity = false, string? def = null) =>
        new(name, type, null, null, null, nullable, identity, def, "int", null);

    private static readonly TableModel Orders = new("dbo", "Orders",
        [Col("Id", CanonicalType.Int32, identity: true), Col("CustomerId", CanonicalType.Int32),
         Col("Branch", CanonicalType.Int32, nullable: true, def: "(otra.dbo.fn_branch())")],
        ["Id"], [new IndexModel("IX_Orders_Customer", ["CustomerId"], false)],
        [new ForeignKeyModel("FK_Orders_Customers", ["CustomerId"], "dbo", "Customers", ["Id"])], null);

    [Fact]
    public void TypeMapper_maps_both_ways()
    {
        foreach (var mapper in Providers.Select(p => p.TypeMapper))
        {
            ColumnModel In(string type, int? length = null, int? precision = null, int? scale = null) =>
                mapper.ToCanonical(new NativeColumnInfo("c", type, length, precision, scale, true, false, null, null));
            Assert.Equal((CanonicalType.String, 50), (In("nvarchar", 50).Type, In("nvarchar", 50).Length!.Value));
            Assert.Equal(CanonicalType.FixedString, In("nchar", 10).Type);
            // float splits on precision: 24 reads as Single and 53 as Double.
            Assert.Equal(CanonicalType.Single, In("float", precision: 24).Type);
            Assert.Equal(CanonicalType.Double, In("float", precision: 53).Type);
            // money reads as a fixed 19,4 decimal even though no precision or scale is passed in.
            Assert.Equal((19, 4), (In("money").Precision!.Value, In("money").Scale!.Value));

            string Out(CanonicalType type, int? length = null, int? precision = null, int? scale = null) =>
                mapper.ToNative(new ColumnModel("c", type, length, precision, scale, true, false, null, null, null));
            Assert.Equal("NVARCHAR(50)", Out(CanonicalType.String, 50));
            // A length of 5000 gets the MAX form instead of a bounded length.
            Assert.Equal("NVARCHAR(MAX)", Out(CanonicalType.String, 5000));
            Assert.Equal("NCHAR(10)", Out(CanonicalType.FixedString, 10));
            Assert.Equal("FLOAT", Out(CanonicalType.Double));
            // Out-of-range sizes are clamped: precision 50 becomes 38, and scale 60 is then capped
            // at that precision, giving 38,38.
            Assert.Equal("DECIMAL(38,38)", Out(CanonicalType.Decimal, precision: 50, scale: 60));
            // Scale 9 is capped at 7 for DATETIME2.
            Assert.Equal("DATETIME2(7)", Out(CanonicalType.DateTime, scale: 9));
        }
    }

    [Fact]
    public void Ddl_has_identity_key_index_and_foreign_key_and_Azure_drops_cross_database_defaults()
    {
        var sql = new SqlServerProvider().CreateSchemaWriter(Settings("sqlserver", ("server", "x"), ("database", "d"), ("user", "u")));
        var azure = new AzureSqlProvider().CreateSchemaWriter(AzureDatabase());
        foreach (var writer in new[] { sql, azure })
        {
            var create = writer.GenerateDdl(Orders, DdlPhase.Tables);
            Assert.Contains("IF SCHEMA_ID(N'dbo') IS NULL EXEC(N'CREATE SCHEMA [dbo]');", create);
            Assert.Contains("[Id] INT IDENTITY(1,1) NOT NULL", create);
            Assert.Contains("CONSTRAINT [PK_Orders] PRIMARY KEY ([Id])", create);
            // The Tables phase script ends with a GO batch separator line.
            Assert.EndsWith("GO" + Environment.NewLine, create);
            Assert.Contains("CREATE INDEX [IX_Orders_Customer] ON [dbo].[Orders] ([CustomerId]);", writer.GenerateDdl(Orders, DdlPhase.Indexes));
            Assert.Contains("ALTER TABLE [dbo].[Orders] WITH CHECK ADD CONSTRAINT [FK_Orders_Customers] FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customers] ([Id]);",
                writer.GenerateDdl(Orders, DdlPhase.ForeignKeys));
            // The Sequences phase reseeds the identity so later inserts continue after the copied
            // Id values.
            Assert.Contains("DBCC CHECKIDENT (N'[dbo].[Orders]', RESEED)", writer.GenerateDdl(Orders, DdlPhase.Sequences));
            Assert.Contains("DROP TABLE [dbo].[Orders];", writer.GenerateDdl(Orders, DdlPhase.DropExisting));
        }
        Assert.Contains("[Branch] INT NULL DEFAULT (otra.dbo.fn_branch())", sql.GenerateDdl(Orders, DdlPhase.Tables));
        // Azure's column line stops after NULL with no DEFAULT clause, because the default calls a
        // function in another database.
        Assert.Contains("[Branch] INT NULL," + Environment.NewLine, azure.GenerateDdl(Orders, DdlPhase.Tables));
    }

    [Fact]
    public async Task Azure_preflight_warns_about_the_dropped_default_in_the_resource_text()
    {
        var warnings = await new AzureSqlProvider().CheckTargetAsync(AzureDatabase(), [Orders], CancellationToken.None);
        var warning = Assert.Single(warnings);
        // Exactly one warning comes back, naming the schema, table and column before the Spanish
        // resource text.
        Assert.StartsWith("dbo.Orders.Branch: el valor por omisión (otra.dbo.fn_branch()) usa otra base de datos", warning);
    }

    [Fact]
    public void Errors_are_classified_as_transient_and_throttling()
    {
        // A code list counts when at least one of its codes is in the set. Adding 40613 makes the
        // list transient while 18456 alone does not, and 10928 makes a list throttling despite the
        // 0.
        Assert.True(AzureSqlErrors.IsTransient([18456, 40613]));
        Assert.False(AzureSqlErrors.IsTransient([18456]));
        Assert.True(AzureSqlErrors.IsThrottling([0, 10928]));
        Assert.False(AzureSqlErrors.IsThrottling([40613]));
    }

    [Fact]
    public async Task Test_connection_to_a_closed_port_fails_with_the_driver_message()
    {
        // Port 1 has nothing listening, and the three-second timeout keeps the failure quick.
        const string raw = "Server=tcp:127.0.0.1,1;Database=d;User ID=u;Password=p;Connect Timeout=3;Encrypt=false";
        foreach (var provider in Providers)
        {
            var result = await provider.TestConnectionAsync(
                ConnectionSettings.FromConnectionString(provider.Id, raw), CancellationToken.None);
            Assert.False(result.Success);
            // The result message wraps the driver's own error text after a Spanish lead-in.
            Assert.Contains("respondió con error", result.Message);
            Assert.Contains("A network-related or instance-specific error", result.Message);
        }
    }

    [Fact]
    public async Task Azure_entra_password_without_user_fails_naming_the_missing_field()
    {
        var result = await new AzureSqlProvider().TestConnectionAsync(
            Settings("azuresql", ("server", "srv"), ("database", "d"), ("authentication", "entra-password")), CancellationToken.None);
        Assert.False(result.Success);
        // The entra-password mode without a user is rejected as an invalid configuration, and the
        // message names the missing field by its display label.
        Assert.Equal("Configuración de conexión inválida: Con «Microsoft Entra ID – Contraseña» hay que indicar «Usuario».", result.Message);
    }

    [Fact]
    public void Row_reader_sends_spatial_values_as_text()
    {
        var reader = new SqlServerRowReader(Settings("sqlserver"), new SqlServerDialect());
        var table = Orders with { Columns = [new ColumnModel("Zone", CanonicalType.Text, null, null, null, true, false, null, "geography", null)] };
        // A geography column is selected through STAsText() under its own name, and the filter is
        // appended as a WHERE clause.
        Assert.Equal("SELECT [Zone].STAsText() AS [Zone] FROM [dbo].[Orders] WHERE x = 1", reader.BuildSelect(table, "x = 1"));
    }
}
