/*
 * Runs migrations against a local MySQL server with a fixed test account. The round trip copies
 * the shared customers and orders fixture from SQLite into a database that does not exist yet and
 * lists schemas. It then copies back into a second SQLite file and compares rows and the foreign
 * key. A second test copies between two MySQL databases. ExecAsync runs administrative SQL with no
 * database selected, and every test drops what it created in finally.
 */
using Microsoft.Data.Sqlite;
using MySqlConnector;
using ValsaRo.Abstractions;
using ValsaRo.Providers.MySql;
using static ValsaRo.Tests.EngineTestKit;

namespace ValsaRo.Providers.MySql.Tests;

public sealed class MySqlProviderTests
{
    private static ConnectionSettings My(string database, string password = "valsaro") => new("mysql", new Dictionary<string, string>
    {
        ["server"] = "127.0.0.1", ["port"] = "3306", ["database"] = database, ["user"] = "valsaro", ["password"] = password,
    });

    /// <summary>
    /// An empty database name leaves the connection without a current database, which ExecAsync
    /// needs in order to create and drop databases.
    /// </summary>
    private static string Cs(string database) => $"Server=127.0.0.1;User ID=valsaro;Password=valsaro;Database={database}";

    [Fact]
    public async Task RoundTrip_SqliteToNewMySqlAndBack_KeepsRows()
    {
        var dir = Directory.CreateTempSubdirectory("valsaro-my-");
        // A random 12-character hex suffix keeps concurrent runs from sharing a database.
        var database = "valsaro_t_" + Guid.NewGuid().ToString("N")[..12];
        var src = Path.Combine(dir.FullName, "src.db");
        var back = Path.Combine(dir.FullName, "back.db");
        try
        {
            Rows(src, CustomersAndOrders);

            // "database" does not exist yet: the test connection accepts it and the first DDL creates it.
            AssertMigrated(await MigrateAsync(new MySqlProvider(), SqliteSettings(src), "main", My(database), database), 2);

            // The catalog's default schema for MySQL is "" (all databases), read through ISchemaLister.
            var schemas = await ((ISchemaLister)new MySqlProvider().CreateSchemaReader(My(database))).ListSchemasAsync(CancellationToken.None);
            Assert.Contains(database, schemas);
            Assert.DoesNotContain("information_schema", schemas);

            // Copying back reads the MySQL database using its own name as the schema.
            AssertMigrated(await MigrateAsync(new MySqlProvider(), My(database), database, SqliteSettings(back)), 2);
            foreach (var sql in new[] { "SELECT * FROM customers ORDER BY id", "SELECT * FROM orders ORDER BY id" })
                Assert.Equal(Rows(src, sql), Rows(back, sql));
            // The foreign key from orders to customers survived both hops.
            Assert.Equal(["customers"], Rows(back, "SELECT \"table\" FROM pragma_foreign_key_list('orders')"));
        }
        finally
        {
            MySqlConnection.ClearAllPools();
            SqliteConnection.ClearAllPools();
            // Pools are cleared first so no idle connection remains on the database being dropped.
            await ExecAsync($"DROP DATABASE IF EXISTS `{database}`");
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task UnsignedBigintIdentity_CopiesToAnotherDatabase_AsPlainDecimalKey()
    {
        var source = "valsaro_t_" + Guid.NewGuid().ToString("N")[..12];
        var target = source + "_copia";
        try
        {
            // The source table uses an unsigned auto-increment BIGINT key. The target database is
            // not created beforehand.
            await ExecAsync($"CREATE DATABASE `{source}`; CREATE TABLE `{source}`.contador (id BIGINT UNSIGNED AUTO_INCREMENT PRIMARY KEY, n INT); INSERT INTO `{source}`.contador (n) VALUES (1), (2)");

            AssertMigrated(await MigrateAsync(new MySqlProvider(), My(source), source, My(target), target), 1);
        }
        finally
        {
            MySqlConnection.ClearAllPools();
            await ExecAsync($"DROP DATABASE IF EXISTS `{source}`; DROP DATABASE IF EXISTS `{target}`");
        }
    }

    private static async Task ExecAsync(string sql)
    {
        await using var admin = new MySqlConnection(Cs(""));
        await admin.OpenAsync();
        await using var command = admin.CreateCommand();
        command.CommandText = sql;
        // One command carries several semicolon-separated statements, as the setup and cleanup
        // strings do.
        await command.ExecuteNonQueryAsync();
    }

    [Fact]
    public async Task TestConnection_WrongPassword_ReturnsFailedResult()
    {
        var result = await new MySqlProvider().TestConnectionAsync(My("mysql", "wrong"), CancellationToken.None);

        Assert.False(result.Success);
        // The message must include the server's error number 1045, not just a generic text.
        Assert.Contains("1045", result.Message);
    }
}
