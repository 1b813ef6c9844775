/*
 * Covers the Sybase provider's type mapper in both directions with table-driven cases, the exact
 * DDL its schema writer emits for each phase, and the failure path of the connection test.
 * SybaseTypeMapper takes a flag that switches string types to their unicode forms, and the schema
 * writer follows the unicode connection setting.
 */
using ValsaRo.Abstractions;
using ValsaRo.Providers.Sybase;

namespace ValsaRo.Providers.Sybase.Tests;

public class SybaseProviderTests
{
    /// <summary>
    /// Builds a canonical column with no default or native type, so only the type, sizes,
    /// nullability and identity reach the mapper.
    /// </summary>
    private static ColumnModel Col(string name, CanonicalType type, int? length = null, bool nullable = false,
        bool identity = false, int? precision = null, int? scale = null) =>
        new(name, type, length, precision, scale, nullable, identity, null, null, null);

    /// <summary>
    /// Native types are read with the unicode flag off. unsigned int widens to Int64 to hold its
    /// full range, float splits on its byte length (4 to Single, 8 to Double), and an unknown name
    /// falls back to Text.
    /// </summary>
    [Theory]
    [InlineData("unsigned int", null, CanonicalType.Int64, null)]
    [InlineData("float", 4, CanonicalType.Single, null)]
    [InlineData("float", 8, CanonicalType.Double, null)]
    [InlineData("unichar(10)", 10, CanonicalType.FixedString, 10)]
    [InlineData("univarchar(40)", 40, CanonicalType.String, 40)]
    [InlineData("bigdatetime", null, CanonicalType.DateTime, null)]
    [InlineData("geheimnis", null, CanonicalType.Text, null)]
    public void ToCanonical_maps_ase_types(string native, int? length, CanonicalType type, int? expectedLength)
    {
        var c = new SybaseTypeMapper(false).ToCanonical(new("c", native, length, null, null, true, false, null, null));
        Assert.Equal((type, expectedLength), (c.Type, c.Length));
    }

    [Fact]
    public void ToCanonical_keeps_decimal_and_money_precision()
    {
        var mapper = new SybaseTypeMapper(false);
        // Precision and scale pass through as given, while money, passed with neither, reads as
        // 19,4.
        var dec = mapper.ToCanonical(new("c", "numeric(12,3)", null, 12, 3, true, false, null, null));
        var money = mapper.ToCanonical(new("c", "money", null, null, null, true, false, null, null));
        Assert.Equal((CanonicalType.Decimal, 12, 3), (dec.Type, dec.Precision, dec.Scale));
        Assert.Equal((CanonicalType.Decimal, 19, 4), (money.Type, money.Precision, money.Scale));
    }

    /// <summary>
    /// Boolean becomes tinyint when nullable, as the two bit rows show. Strings past the bounded
    /// lengths become text or unitext, DateTimeOffset becomes bigdatetime, and Guid is stored as 36
    /// fixed characters.
    /// </summary>
    [Theory]
    [InlineData(CanonicalType.Boolean, null, false, false, "bit")]
    [InlineData(CanonicalType.Boolean, null, true, false, "tinyint")]
    [InlineData(CanonicalType.String, 1001, false, false, "text")]
    [InlineData(CanonicalType.FixedString, 3, false, true, "unichar(3)")]
    [InlineData(CanonicalType.FixedString, 256, false, true, "unitext")]
    [InlineData(CanonicalType.DateTime, null, false, false, "datetime")]
    [InlineData(CanonicalType.DateTimeOffset, null, false, false, "bigdatetime")]
    [InlineData(CanonicalType.Guid, null, false, false, "char(36)")]
    public void ToNative_writes_ase_types(CanonicalType type, int? length, bool nullable, bool unicode, string expected) =>
        Assert.Equal(expected, new SybaseTypeMapper(unicode).ToNative(Col("c", type, length, nullable)));

    [Fact]
    public void Ddl_for_identity_key_index_and_foreign_key()
    {
        var table = new TableModel("dbo", "pedidos",
            [Col("id", CanonicalType.Int32, identity: true), Col("cliente_id", CanonicalType.Int64),
             Col("nota", CanonicalType.String, 20, nullable: true), Col("otro", CanonicalType.Int16, identity: true)],
            ["id"],
            [new IndexModel("ix_pedidos_cliente", ["cliente_id"], true)],
            [new ForeignKeyModel("fk_pedidos_clientes", ["cliente_id"], "", "clientes", ["id"])],
            null);
        // unicode=true makes the writer use univarchar for the nota column.
        var settings = new ConnectionSettings("sybase", new Dictionary<string, string> { ["unicode"] = "true" });
        var writer = new SybaseProvider().CreateSchemaWriter(settings);
        var nl = Environment.NewLine;

        // The drop is guarded by OBJECT_ID so the script runs whether or not the table exists.
        Assert.Equal($"IF OBJECT_ID('dbo.pedidos') IS NOT NULL DROP TABLE [dbo].[pedidos];{nl}",
            writer.GenerateDdl(table, DdlPhase.DropExisting));
        // Only the first identity column gets IDENTITY; the second stays an ordinary column.
        Assert.Equal($"CREATE TABLE [dbo].[pedidos] ({nl}    [id] int IDENTITY,{nl}    [cliente_id] bigint NOT NULL,{nl}" +
                     $"    [nota] univarchar(20) NULL,{nl}    [otro] smallint NOT NULL,{nl}    PRIMARY KEY ([id]){nl});{nl}",
            writer.GenerateDdl(table, DdlPhase.Tables));
        // The index model's true flag becomes UNIQUE.
        Assert.Equal($"CREATE UNIQUE INDEX [ix_pedidos_cliente] ON [dbo].[pedidos] ([cliente_id]);{nl}",
            writer.GenerateDdl(table, DdlPhase.Indexes));
        // A blank reference owner points into the table's own owner.
        Assert.Equal($"ALTER TABLE [dbo].[pedidos] ADD CONSTRAINT [fk_pedidos_clientes] FOREIGN KEY ([cliente_id]) " +
                     $"REFERENCES [dbo].[clientes] ([id]);{nl}",
            writer.GenerateDdl(table, DdlPhase.ForeignKeys));
    }

    [Fact]
    public async Task TestConnection_to_a_closed_port_fails_with_the_client_message()
    {
        // Nothing listens on port 1.
        var settings = new ConnectionSettings("sybase", new Dictionary<string, string>
        {
            ["server"] = "127.0.0.1", ["port"] = "1", ["database"] = "ventas", ["user"] = "sa",
        });

        // The connection error, including host and port, is returned in the result rather than
        // thrown.
        var result = await new SybaseProvider().TestConnectionAsync(settings, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("Client unable to establish a connection to 127.0.0.1:1", result.Message);
    }
}
