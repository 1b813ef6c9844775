/*
 * Runs migrations against a live local Firebird 3 server, reading the SYSDBA password from the
 * server's password file. The round-trip test copies two related SQLite tables into a fresh .fdb
 * file; one of them has a name longer than Firebird allows. It reruns the copy with
 * DropExistingTables, then copies back into SQLite and compares rows. Run is the shared step: it
 * fails the test on a failed status or on any table whose validation does not match. Cleanup
 * clears both connection pools before dropping the database.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using static ValsaRo.Tests.EngineTestKit;

namespace ValsaRo.Providers.Firebird.Tests;

public sealed class FirebirdProviderTests
{
    /// <summary>
    /// At 41 characters this name is longer than the 31 asserted as the limit below, so the target
    /// side must shorten it.
    /// </summary>
    private const string LongTable = "customer_accounts_with_a_rather_long_name";
    private const string Folder = "/var/tmp/valsaro-fb";

    private static string SysdbaPassword() =>
        File.ReadLines("/etc/firebird/3.0/SYSDBA.password")
            .Single(l => l.StartsWith("ISC_PASSWORD=", StringComparison.Ordinal))["ISC_PASSWORD=".Length..].Trim('"');

    /// <summary>
    /// Leaving password null reads the real SYSDBA password. The wrong-password test passes its
    /// own.
    /// </summary>
    private static ConnectionSettings Fb(string database, string? password = null) => new("firebird", new Dictionary<string, string>
    {
        ["server"] = "127.0.0.1", ["port"] = "3050", ["database"] = database,
        ["user"] = "SYSDBA", ["password"] = password ?? SysdbaPassword(), ["charset"] = "UTF8",
    });

    private static async Task<MigrationResult> Run(ConnectionSettings source, string schema, ConnectionSettings target, bool drop = false)
    {
        var result = await MigrateAsync(new FirebirdProvider(), source, schema, target, options: new MigrationOptions { DropExistingTables = drop });
        Assert.NotEqual(MigrationStatus.Failed, result.Status);
        // The failure message names the source table and its error.
        Assert.All(result.Tables, t => Assert.True(t.Validation is { Matches: true }, t.SourceTable + ": " + t.Error));
        return result;
    }

    [Fact]
    public async Task SqliteToFirebirdAndBack_KeepsRowsAndValidates()
    {
        // A fresh id per run keeps the SQLite files and the .fdb apart from those of other runs.
        var id = Guid.NewGuid().ToString("N");
        var source = Path.Combine(Path.GetTempPath(), $"fb-src-{id}.db");
        var back = Path.Combine(Path.GetTempPath(), $"fb-back-{id}.db");
        var fdb = Path.Combine(Folder, $"rt-{id}.fdb");
        Rows(source, $"""
            CREATE TABLE {LongTable} (id INTEGER PRIMARY KEY, name VARCHAR(40) NOT NULL, balance DECIMAL(12,2),
              rating REAL, active BOOLEAN, born DATE, notes TEXT, photo BLOB);
            CREATE INDEX ix_born ON {LongTable} (born);
            CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER NOT NULL REFERENCES {LongTable} (id), amount DECIMAL(10,2));
            INSERT INTO {LongTable} VALUES (1, 'Peña', 1234.50, 4.25, 1, '1980-02-29', 'línea larga', x'00FF10');
            INSERT INTO {LongTable} VALUES (2, 'Zoë', NULL, NULL, 0, NULL, NULL, NULL);
            INSERT INTO orders VALUES (10, 1, 99.99), (11, 1, 0.01), (12, 2, NULL);
            """);

        try
        {
            var there = await Run(SqliteSettings(source), "main", Fb(fdb));
            // There are 2 customers and 3 orders, and Order makes the check independent of table
            // order.
            Assert.Equal(new long[] { 2, 3 }, there.Tables.Select(t => t.RowsCopied).Order());
            // TargetTable carries a schema prefix, so only the part after the last dot is the
            // table name Firebird received.
            var fitted = Assert.Single(there.Tables, t => t.SourceTable.EndsWith(LongTable, StringComparison.Ordinal)).TargetTable.Split('.').Last();
            Assert.True(fitted.Length <= 31, fitted);
            // Tables that already exist (FK between them, connections used by the first run) are dropped and recreated.
            await Run(SqliteSettings(source), "main", Fb(fdb), drop: true);

            // Reading back uses "FIREBIRD" as the source schema.
            await Run(Fb(fdb), "FIREBIRD", SqliteSettings(back));
            // The decimal is cast to text and the blob is shown as hex, so both sides compare as
            // plain strings.
            const string Cols = "id, name, CAST(balance AS TEXT), rating, active, born, notes, hex(photo)";
            // The copied-back table keeps the shortened name, so it is quoted and queried under
            // that name.
            Assert.Equal(Rows(source, $"SELECT {Cols} FROM {LongTable} ORDER BY id"), Rows(back, $"SELECT {Cols} FROM \"{fitted}\" ORDER BY id"));
            const string Orders = "SELECT id, customer_id, CAST(amount AS TEXT) FROM orders ORDER BY id";
            Assert.Equal(Rows(source, Orders), Rows(back, Orders));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Delete(source);
            File.Delete(back);
            // Pooled Firebird connections are cleared so the database is not in use when it is
            // dropped. It is dropped only if a run created it.
            FbConnection.ClearAllPools();
            if (File.Exists(fdb)) await FbConnection.DropDatabaseAsync(new FbConnectionStringBuilder { DataSource = "127.0.0.1", Database = fdb, UserID = "SYSDBA", Password = SysdbaPassword() }.ConnectionString);
        }
    }

    [Fact]
    public async Task TestConnection_WrongPassword_IsFailedResult()
    {
        // The database file need not exist. The wrong password must come back as a failed result
        // instead of an exception.
        var result = await new FirebirdProvider().TestConnectionAsync(Fb(Path.Combine(Folder, "none.fdb"), "wrong-" + Guid.NewGuid()), CancellationToken.None);

        Assert.False(result.Success);
    }

    [Fact]
    public void IndexName_IsPrefixedWithTableAndFitsFirebird3()
    {
        // Only the writer's naming is used, and the settings point at a file that is never opened.
        var writer = new FirebirdSchemaWriter(Fb("x.fdb"), new FirebirdDialect(), new FirebirdTypeMapper());
        TableModel Table(string name) => new("FIREBIRD", name, [], [], [], [], null);
        var index = new IndexModel("ix_born", ["born"], false);

        // Each table name is 27 characters, so the table name plus the 7-character index name
        // already exceeds 31. The two results must still differ after being fitted.
        var a = writer.IndexName(Table("customers_with_long_names_a"), index);
        var b = writer.IndexName(Table("customers_with_long_names_b"), index);

        Assert.NotEqual(a, b);
        Assert.All(new[] { a, b }, n => Assert.True(n.Length <= 31, n));
    }
}
