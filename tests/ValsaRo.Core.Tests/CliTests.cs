/*
 * Runs the command-line entry point end to end on SQLite files. It builds a source database with
 * two related tables and writes a project file that points at it. It then calls Main with the
 * project path and a target.path override, and compares every row of both tables in the source and
 * the copy. The rows are read back from copia.db, so the override must win over the target path
 * written in the project. An exit code of 0 means success; a missing project file must give 1.
 */
using static ValsaRo.Tests.EngineTestKit;

namespace ValsaRo.Core.Tests;

public class CliTests
{
    [Fact]
    public async Task Runs_a_sqlite_project_into_a_new_file()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(dir, "tienda.db");
        // Rows is used both to run this setup script and, further down, to return query results
        // for comparison. The data covers NULLs, a DATE, a DECIMAL and a BLOB, so the copy is
        // checked across several types.
        Rows(source, """
            CREATE TABLE clientes (id INTEGER PRIMARY KEY, nombre TEXT NOT NULL, alta DATE);
            CREATE TABLE pedidos (id INTEGER PRIMARY KEY, cliente_id INTEGER NOT NULL REFERENCES clientes(id), total DECIMAL(10,2), adjunto BLOB);
            INSERT INTO clientes VALUES (1, 'Ana', '2024-01-15'), (2, 'Luis', NULL);
            INSERT INTO pedidos VALUES (10, 1, 125.50, X'0102FF'), (11, 2, 9.99, NULL);
            """);
        var project = Path.Combine(dir, "p.omproj");
        // In a $$ raw string, single braces are literal JSON and double braces interpolate, so the
        // paths go straight into the JSON text.
        File.WriteAllText(project, $$"""
            { "Version": 1, "Name": "prueba",
              "Source": { "ProviderId": "sqlite", "Schema": "main", "Values": { "path": "{{source}}" } },
              "Target": { "ProviderId": "sqlite", "Schema": "main", "Values": { "path": "{{Path.Combine(dir, "ignorado.db")}}" } } }
            """);

        var exit = await ValsaRo.Cli.Program.Main([project, "target.path=" + Path.Combine(dir, "copia.db")]);

        Assert.Equal(0, exit);
        foreach (var sql in new[] { "SELECT * FROM clientes ORDER BY id", "SELECT * FROM pedidos ORDER BY id" })
            Assert.Equal(Rows(source, sql), Rows(Path.Combine(dir, "copia.db"), sql));
        Assert.Equal(1, await ValsaRo.Cli.Program.Main([Path.Combine(dir, "no-existe.omproj")]));
    }

    [Fact]
    public async Task A_provider_error_ends_in_exit_1_not_an_exception()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var project = Path.Combine(dir, "p.omproj");
        File.WriteAllText(project, $$"""
            { "Version": 1, "Name": "sin origen",
              "Source": { "ProviderId": "sqlite", "Schema": "main", "Values": { "path": "{{Path.Combine(dir, "no-existe.db")}}" } },
              "Target": { "ProviderId": "sqlite", "Schema": "main", "Values": { "path": "{{Path.Combine(dir, "copia.db")}}" } } }
            """);

        // The source database file does not exist, so the run fails while opening the source, and
        // Main must report that as exit code 1 rather than let the exception escape.
        Assert.Equal(1, await ValsaRo.Cli.Program.Main([project]));
    }
}
