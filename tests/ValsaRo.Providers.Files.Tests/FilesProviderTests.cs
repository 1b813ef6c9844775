using System.Data.Common;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Providers.Files;
using static ValsaRo.Tests.EngineTestKit;

namespace ValsaRo.Providers.Files.Tests;

public sealed class FilesProviderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valsaro-files-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private static ConnectionSettings Settings(string id, params (string Key, string Value)[] values) =>
        new(id, values.ToDictionary(v => v.Key, v => v.Value));

    private static Task<MigrationResult> Migrate(ConnectionSettings source, ConnectionSettings target) =>
        MigrateAsync(new FilesProvider(), source, source.ProviderId == "sqlite" ? "main" : "archivos", target);

    private static List<object?[]> Query(string db, string sql)
    {
        using var c = new SqliteConnection("Data Source=" + db);
        c.Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        var rows = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            r.GetValues(row!);
            rows.Add(row);
        }
        return rows;
    }

    private static async Task<(TableModel Table, List<object?[]> Rows)> ReadBack(ConnectionSettings s, string table)
    {
        var provider = new FilesProvider();
        var schema = await provider.CreateSchemaReader(s).ReadAsync("*", CancellationToken.None);
        var model = schema.Tables.Single(t => t.Name == table);
        await using DbDataReader r = await provider.CreateRowReader(s).OpenAsync(model, null, CancellationToken.None);
        var rows = new List<object?[]>();
        while (await r.ReadAsync())
        {
            var row = new object?[r.FieldCount];
            r.GetValues(row!);
            rows.Add(row);
        }
        return (model, rows);
    }

    [Fact]
    public async Task CsvFolderMigratesIntoSqliteWithInferredTypes()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "csv")).FullName;
        File.WriteAllText(Path.Combine(folder, "clientes.csv"),
            "id,nombre,saldo,alta,nota\n1,\"Pérez, Juan\",1500.50,2024-03-05,\"dijo \"\"hola\"\"\"\n2,Ana,-20.25,2023-12-31,\n");
        File.WriteAllText(Path.Combine(folder, "pedidos.csv"),
            "id,importe,creado\n10,99,2024-03-05 10:30:00\n11,3000000000,2024-03-06 08:00:00\n");
        var db = Path.Combine(_dir, "destino.db");

        var result = await Migrate(Settings("csvexcel", ("path", folder)), Settings("sqlite", ("path", db)));

        Assert.Equal(MigrationStatus.Completed, result.Status);
        Assert.All(result.Tables, t => Assert.True(t.Validation!.Matches));
        Assert.Equal(["INT", "VARCHAR(20)", "DECIMAL(6,2)", "DATE", "VARCHAR(20)"],
            Query(db, "SELECT type FROM pragma_table_info('clientes')").Select(r => (string)r[0]!));
        Assert.Equal(["INT", "BIGINT", "DATETIME"],
            Query(db, "SELECT type FROM pragma_table_info('pedidos')").Select(r => (string)r[0]!));
        var clientes = Query(db, "SELECT id, nombre, saldo, nota FROM clientes ORDER BY id");
        Assert.Equal(new object?[] { 1L, "Pérez, Juan", 1500.5, "dijo \"hola\"" }, clientes[0]);
        Assert.Equal(new object?[] { 2L, "Ana", -20.25, DBNull.Value }, clientes[1]);
        Assert.Equal(3000000000L, Query(db, "SELECT importe FROM pedidos WHERE id = 11")[0][0]);
    }

    [Theory]
    [InlineData("libro.xlsx")]
    [InlineData("carpeta")]
    public async Task SqliteMigratesIntoFilesThatReadBackTheSameRows(string target)
    {
        var db = Path.Combine(_dir, "origen.db");
        Rows(db, "CREATE TABLE productos (id INTEGER PRIMARY KEY, nombre TEXT, precio DECIMAL(10,2), alta DATE, activo BOOLEAN);"
            + "INSERT INTO productos VALUES (1, 'Mesa, \"grande\"', 12.5, '2024-03-05', 1), (2, 'Silla', NULL, '2023-01-31', 0);");
        var files = Settings("csvexcel", ("path", Path.Combine(_dir, target)));

        var result = await Migrate(Settings("sqlite", ("path", db)), files);

        Assert.Equal(MigrationStatus.Completed, result.Status);
        var (table, rows) = await ReadBack(files, "productos");
        Assert.Equal([CanonicalType.Int32, CanonicalType.String, CanonicalType.Decimal, CanonicalType.Date, CanonicalType.Boolean],
            table.Columns.Select(c => c.Type));
        Assert.Equal(new object?[] { 1, "Mesa, \"grande\"", 12.5m, new DateTime(2024, 3, 5), true }, rows[0]);
        Assert.Equal(new object?[] { 2, "Silla", DBNull.Value, new DateTime(2023, 1, 31), false }, rows[1]);
    }

    [Fact]
    public async Task TwoTablesWhoseLongNamesShareTheirFirst31CharactersGetASheetEach()
    {
        var db = Path.Combine(_dir, "origen.db");
        Rows(db, "CREATE TABLE movimientos_de_inventario_por_almacen_2023 (id INTEGER PRIMARY KEY, producto TEXT);"
            + "CREATE TABLE movimientos_de_inventario_por_almacen_2024 (id INTEGER PRIMARY KEY, almacen TEXT);"
            + "INSERT INTO movimientos_de_inventario_por_almacen_2023 VALUES (1, 'Mesa'), (2, 'Silla');"
            + "INSERT INTO movimientos_de_inventario_por_almacen_2024 VALUES (1, 'Norte');");

        var result = await Migrate(Settings("sqlite", ("path", db)), Settings("csvexcel", ("path", Path.Combine(_dir, "libro.xlsx"))));

        Assert.Equal(MigrationStatus.Completed, result.Status);
        Assert.All(result.Tables, t => Assert.True(t.Validation!.Matches));
    }

    [Fact]
    public async Task InferenceAndParsingFollowTheConfiguredSeparatorOfSeveralCharactersAndDateOrder()
    {
        var path = Path.Combine(_dir, "datos.csv");
        File.WriteAllText(path, "código||precio||fecha||activo||vacía||nombre\n007||3,5||03/05/2024||sí|||| Ana \n-12||-12,25||12/31/2023||no||||\n");
        var s = Settings("csvexcel", ("path", path), ("delimiter", "||"), ("decimalSeparator", ","), ("dateOrder", "Mes/día/año"));

        var (table, rows) = await ReadBack(s, "datos");

        Assert.Equal([CanonicalType.Int32, CanonicalType.Decimal, CanonicalType.Date, CanonicalType.Boolean, CanonicalType.String, CanonicalType.String],
            table.Columns.Select(c => c.Type));
        Assert.Equal((4, 2), (table.Columns[1].Precision, table.Columns[1].Scale));
        Assert.Equal([50, 10], table.Columns.Skip(4).Select(c => c.Length));
        Assert.Equal(new object?[] { 7, 3.5m, new DateTime(2024, 3, 5), true, DBNull.Value, " Ana " }, rows[0]);
        Assert.Equal(new object?[] { -12, -12.25m, new DateTime(2023, 12, 31), false, DBNull.Value, DBNull.Value }, rows[1]);
    }

    [Fact]
    public async Task AValueBeyondTheSampleThatDoesNotParseFailsWithItsColumn()
    {
        var path = Path.Combine(_dir, "muestra.csv");
        File.WriteAllText(path, "n\n1\nabc\n");

        var ex = await Assert.ThrowsAsync<FormatException>(() => ReadBack(Settings("csvexcel", ("path", path), ("sampleRows", "1")), "muestra"));

        Assert.Equal("La columna n espera un entero válido, pero trae «abc».", ex.Message);
    }
}
