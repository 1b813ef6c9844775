/*
 * Checks the PostgreSQL provider against a local server. A SQLite database is migrated into a
 * freshly named PostgreSQL database and then back into a second SQLite file, and the two files are
 * compared row by row. A wrong password must produce a failed result rather than an exception. Pg
 * and Cs describe the same credentials, one as provider settings and one as an Npgsql connection
 * string for direct setup and cleanup.
 */
using Microsoft.Data.Sqlite;
using Npgsql;
using ValsaRo.Abstractions;
using ValsaRo.Providers.PostgreSql;
using static ValsaRo.Tests.EngineTestKit;

namespace ValsaRo.Providers.PostgreSql.Tests;

public sealed class PostgreSqlProviderTests
{
    private static ConnectionSettings Pg(string database, string password = "valsaro") => new("postgresql", new Dictionary<string, string>
    {
        ["server"] = "127.0.0.1", ["port"] = "5432", ["database"] = database, ["user"] = "valsaro", ["password"] = password,
    });

    private static string Cs(string database) => $"Host=127.0.0.1;Username=valsaro;Password=valsaro;Database={database}";

    [Fact]
    public async Task RoundTrip_SqliteToNewPostgreSqlAndBack_KeepsRows()
    {
        var dir = Directory.CreateTempSubdirectory("valsaro-pg-");
        // Twelve hex characters from a GUID give each run its own lowercase database name, so runs
        // don't share state.
        var database = "valsaro_t_" + Guid.NewGuid().ToString("N")[..12];
        var src = Path.Combine(dir.FullName, "src.db");
        var back = Path.Combine(dir.FullName, "back.db");
        try
        {
            Rows(src, CustomersAndOrders);

            // "database" does not exist yet: the test connection accepts it and the first DDL creates it.
            AssertMigrated(await MigrateAsync(new PostgreSqlProvider(), SqliteSettings(src), "main", Pg(database), "public"), 2);

            // A table of a type the schema reader marks text-cast: (ARRAY) must arrive as its text.
            await using (var pg = new NpgsqlConnection(Cs(database)))
            {
                await pg.OpenAsync();
                await using var cmd = pg.CreateCommand();
                cmd.CommandText = "CREATE TABLE public.tags (id int PRIMARY KEY, vals int[]); INSERT INTO public.tags VALUES (1, '{1,2}');";
                await cmd.ExecuteNonQueryAsync();
            }

            // Three tables now come back: the two migrated ones plus tags.
            AssertMigrated(await MigrateAsync(new PostgreSqlProvider(), Pg(database), "public", SqliteSettings(back)), 3);
            foreach (var sql in new[] { "SELECT * FROM customers ORDER BY id", "SELECT * FROM orders ORDER BY id" })
                Assert.Equal(Rows(src, sql), Rows(back, sql));
            Assert.Equal(["1|{1,2}"], Rows(back, "SELECT * FROM tags"));
            Assert.Equal(["customers"], Rows(back, "SELECT \"table\" FROM pragma_foreign_key_list('orders')"));
        }
        finally
        {
            // Pooled connections from both libraries are released first so that dropping the
            // database and deleting the files are not blocked by open handles, and FORCE ends any
            // session still attached.
            NpgsqlConnection.ClearAllPools();
            SqliteConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(Cs("postgres"));
            await admin.OpenAsync();
            await using var drop = admin.CreateCommand();
            drop.CommandText = $"DROP DATABASE IF EXISTS \"{database}\" WITH (FORCE)";
            await drop.ExecuteNonQueryAsync();
            dir.Delete(true);
        }
    }

    [Fact]
    public async Task TestConnection_WrongPassword_ReturnsFailedResult()
    {
        var result = await new PostgreSqlProvider().TestConnectionAsync(Pg("postgres", "wrong"), CancellationToken.None);

        Assert.False(result.Success);
        // The failure must carry the server's error code in its message.
        Assert.Contains("28P01", result.Message);
    }
}
