/*
 * Round-trips tables between SQLite and DBF through the shared migration harness and checks what
 * survives. Each test gets its own temporary folder: Source writes a SQLite file there, Migrate
 * runs the engine in either direction with a DbfProvider, and a second migration back into SQLite
 * lets the rows be compared as text. The schema reader is also queried directly to see how DBF
 * field types come back. Dispose clears the SQLite pools before deleting the folder.
 */
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using static ValsaRo.Tests.EngineTestKit;

namespace ValsaRo.Providers.Dbf.Tests;

public sealed class DbfProviderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("valsaro-dbf-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database files open, so the pools are emptied
        // before the folder is removed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    private static ConnectionSettings Settings(string id, string path) =>
        new(id, new Dictionary<string, string> { ["path"] = path });

    /// <summary>
    /// The source schema follows the source side: "main" when reading SQLite, "dbf" when reading
    /// the DBF folder. The default batch of 50,000 puts these small tables in one batch.
    /// </summary>
    private static Task<MigrationResult> Migrate(ConnectionSettings source, ConnectionSettings target, int batchSize = 50_000) =>
        MigrateAsync(new DbfProvider(), source, source.ProviderId == "sqlite" ? "main" : "dbf", target,
            options: new MigrationOptions { BatchSize = batchSize });

    private string Source(string sql)
    {
        var db = Path.Combine(_dir, "src.db");
        // Rows is used here only to run the setup script against the new file, and its result is
        // ignored.
        Rows(db, sql);
        return db;
    }

    [Fact]
    public async Task SqliteToDbfAndBack_KeepsEveryRowAndValidates()
    {
        // Accented letters and over 300 characters make the memo test both the text encoding and a
        // length well beyond the C(20) name field.
        var memo = "Nota con acentos: áéíóú Ñandú " + new string('x', 300);
        // The memo is pasted into a single-quoted SQL literal, which works because it holds no
        // apostrophe. Row 2 carries an empty note and row 3 is all NULL, so the final text
        // comparison tells empty apart from missing.
        var src = Source($"""
            CREATE TABLE clientes (id INTEGER, importe DECIMAL(10,2), alta DATE, activo BOOLEAN, nombre VARCHAR(20), notas TEXT);
            INSERT INTO clientes VALUES (1, 1234.56, '2024-03-05', 1, 'Ñandú Pérez', '{memo}');
            INSERT INTO clientes VALUES (2, -0.5, '1999-12-31', 0, 'Bob', '');
            INSERT INTO clientes VALUES (3, NULL, NULL, NULL, NULL, NULL);
            INSERT INTO clientes VALUES (4, 7, '2000-01-01', 1, 'Ana', 'segunda nota');
            """);
        // This folder does not exist yet. The completed migration and the .fpt check below show
        // that the DBF side creates it.
        var folder = Path.Combine(_dir, "dbf", "nueva");
        var back = Path.Combine(_dir, "back.db");

        // Batches of two: the second batch appends to a table (and memo) that already has rows.
        var toDbf = await Migrate(Settings("sqlite", src), Settings("dbf", folder), batchSize: 2);
        var toSqlite = await Migrate(Settings("dbf", folder), Settings("sqlite", back));

        foreach (var result in new[] { toDbf, toSqlite })
        {
            Assert.Equal(MigrationStatus.Completed, result.Status);
            var table = Assert.Single(result.Tables);
            Assert.Equal(4, table.RowsCopied);
            // On a mismatch the message shows both checksums.
            Assert.True(table.Validation!.Matches, $"{table.Validation.SourceChecksum} != {table.Validation.TargetChecksum}");
        }
        // The memo column's data lives in a separate file named after the table.
        Assert.True(File.Exists(Path.Combine(folder, "clientes.fpt")));

        // C(20) reads back as a bounded string; the memo as unbounded text.
        var schema = await new DbfProvider().CreateSchemaReader(Settings("dbf", folder)).ReadAsync("dbf", CancellationToken.None);
        // Field names come back upper-case, so the dictionary is keyed by NOMBRE and NOTAS rather
        // than by the SQLite names.
        var columns = schema.Tables.Single().Columns.ToDictionary(c => c.Name);
        Assert.Equal((CanonicalType.String, 20, "C(20)"), (columns["NOMBRE"].Type, columns["NOMBRE"].Length!.Value, columns["NOMBRE"].SourceNativeType));
        Assert.Equal((CanonicalType.Text, "M"), (columns["NOTAS"].Type, columns["NOTAS"].SourceNativeType));

        const string select = "SELECT id, importe, alta, activo, nombre, notas FROM clientes ORDER BY id";
        // Both sides are rendered as pipe-joined strings with NULL shown as "<null>", so one
        // comparison covers values and nulls together.
        var expected = Rows(src, select, "<null>");
        Assert.Equal(expected, Rows(back, select, "<null>"));
        // Confirms that the source really holds an all-NULL row, so the equality above does cover
        // NULLs.
        Assert.Equal("3|<null>|<null>|<null>|<null>|<null>", expected[2]);
    }

    [Fact]
    public async Task RowTheDbfCannotHold_IsRejectedWithoutDuplicatingTheOthers()
    {
        // Decimal(30,2) becomes N(20,2): 1e24 passes the engine's precision check but not the field.
        var src = Source("""
            CREATE TABLE cifras (id INTEGER, valor DECIMAL(30,2));
            INSERT INTO cifras VALUES (1, 10), (2, 1e24), (3, 30);
            """);
        var folder = Path.Combine(_dir, "dbf");

        var result = await Migrate(Settings("sqlite", src), Settings("dbf", folder));

        var table = Assert.Single(result.Tables);
        // Only row 2 is rejected, and rows 1 and 3 are still written.
        Assert.Equal((2, 1), (table.RowsCopied, table.RowsRejected));
        Assert.Contains("no cabe", Assert.Single(result.RejectedRows).Reason);
        // Reading the DBF back shows what the file really holds: rows 1 and 3 once each, with
        // nothing left from the rejected row.
        var back = await Migrate(Settings("dbf", folder), Settings("sqlite", Path.Combine(_dir, "back.db")));
        Assert.Equal(["1|10", "3|30"], Rows(Path.Combine(_dir, "back.db"), "SELECT id, valor FROM cifras ORDER BY id"));
        Assert.Equal(2, back.Tables.Single().RowsCopied);
    }

    [Fact]
    public async Task TestConnection_FailsOnAFileThatIsNotATable()
    {
        var provider = new DbfProvider();
        // A folder that does not exist yet is accepted, since a migration target can create it.
        Assert.True((await provider.TestConnectionAsync(Settings("dbf", Path.Combine(_dir, "nueva")), CancellationToken.None)).Success);

        // A text file with a .dbf name is enough to make the whole folder fail the test
        // connection.
        File.WriteAllText(Path.Combine(_dir, "roto.dbf"), "no soy una tabla");
        var failed = await provider.TestConnectionAsync(Settings("dbf", _dir), CancellationToken.None);
        Assert.False(failed.Success);
    }
}
