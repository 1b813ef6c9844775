/*
 * Unit tests for the core engine, built from models in memory with SqliteProvider as the target.
 * They cover SchemaMapper's type and column rules and its name de-duplication, DependencySorter's
 * foreign-key order and cycle report, RowConverter's length check with a suggested wider type, and
 * RowChecksum's order-insensitive sum. ProjectAndRegistryTests covers saving and loading project
 * files, refusing incompatible ones, provider lookup and plugin loading, and escaping in the HTML
 * report. Many assertions match the Spanish messages the code produces, so changing that text
 * breaks them.
 */
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Data;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Mapping;
using ValsaRo.Core.Ordering;
using ValsaRo.Core.Projects;
using ValsaRo.Core.Validation;
using ValsaRo.Providers.Sqlite;
using ValsaRo.Reporting;

namespace ValsaRo.Core.Tests;

public class MappingTests
{
    /// <summary>
    /// Fills the other constructor arguments with fixed values. The native type defaults to the
    /// canonical type's enum name unless one is given.
    /// </summary>
    private static ColumnModel Col(string name, CanonicalType type, int? length = null, string? native = null) =>
        new(name, type, length, null, null, true, false, null, native ?? type.ToString(), null);

    /// <summary>
    /// A table with only columns; the other lists are left empty.
    /// </summary>
    private static TableModel Table(string schema, string name, params ColumnModel[] columns) =>
        new(schema, name, columns, [], [], [], null);

    [Fact]
    public void Type_rules_column_rules_fitting_and_unique_names()
    {
        // Each column triggers one rule. The first has an NVARCHAR native type that the global
        // rule matches. The second differs from the first only in case. The third has a
        // 1100-character name. The last has a rule of its own.
        var source = Table("main", "clientes", Col("nombre", CanonicalType.String, 50, "nvarchar(50)"),
            Col("Nombre", CanonicalType.String, 10), Col(new string('x', 1100), CanonicalType.Int32), Col("alta", CanonicalType.DateTime));
        var rules = new MappingRules
        {
            GlobalRules = [new TypeRule(MatchNativeType: "NVARCHAR", TargetType: CanonicalType.Text)],
            ColumnRules = new Dictionary<string, ColumnRule> { ["clientes.alta"] = new("fecha_alta", CanonicalType.Date) },
        };

        var table = new SchemaMapper().Map([source], "main", rules, new SqliteProvider(), false).Tables[0];
        var names = table.Target.Columns.Select(c => c.Name).ToList();

        Assert.Equal(CanonicalType.Text, table.Target.Columns[0].Type);
        // 'Nombre' is expected to clash with 'nombre' despite the different case, so it gets the
        // _2 suffix.
        Assert.Equal("Nombre_2", names[1]);
        // The 1100-character name must come out cut to 1024 characters.
        Assert.Equal(1024, names[2].Length);
        Assert.Equal(("fecha_alta", CanonicalType.Date), (names[3], table.Target.Columns[3].Type));
        // The column rule is keyed by table.column, renames as well as retypes, and the mapping
        // records which kind of rule applied.
        Assert.Equal("Regla de columna", table.Columns[3].AppliedRule);
    }

    [Fact]
    public void Same_table_name_from_two_schemas_is_made_unique_with_the_right_reason()
    {
        var result = new SchemaMapper().Map([Table("a", "t", Col("id", CanonicalType.Int32)), Table("b", "t", Col("id", CanonicalType.Int32))],
            "main", MappingRules.Empty, new SqliteProvider(), false);

        // Both tables map into schema main, so the second 't' collides, becomes t_2, and produces
        // exactly one warning saying the name already existed.
        Assert.Equal("t_2", result.Tables[1].Target.Name);
        Assert.Contains("ya existía", Assert.Single(result.Warnings));
    }

    [Fact]
    public void Dependency_order_puts_referenced_tables_first_and_reports_cycles()
    {
        // Each foreign key refers to a table in schema s by name; only the referenced table
        // matters to these assertions.
        static TableModel Fk(string name, params string[] refs) => new("s", name, [], [], [],
            refs.Select(r => new ForeignKeyModel("fk_" + name + r, ["x"], "s", r, ["id"])).ToList(), null);

        // The tables are given in reverse dependency order, so a sort that kept the input order
        // would fail.
        var order = DependencySorter.Sort([Fk("lineas", "pedidos"), Fk("pedidos", "clientes"), Fk("clientes")]);
        Assert.Equal(["clientes", "pedidos", "lineas"], order.Ordered.Select(t => t.Name));
        Assert.Empty(order.Cycles);

        // In a two-table cycle both tables still appear in Ordered, and the cycle is reported once
        // as schema-qualified names. Order() makes the check independent of where the cycle
        // starts.
        var cyclic = DependencySorter.Sort([Fk("a", "b"), Fk("b", "a")]);
        Assert.Equal(2, cyclic.Ordered.Count);
        Assert.Equal(["s.a", "s.b"], Assert.Single(cyclic.Cycles).Order());
    }

    [Fact]
    public void A_text_too_long_for_its_target_is_rejected_with_a_wider_type()
    {
        var column = Col("nombre", CanonicalType.String, 5);
        // Source and target share the 5-character column. The target copy adds only a native type,
        // which is the type the suggestion quotes.
        var mapping = new TableMapping(Table("main", "t", column), Table("main", "t", column with { SourceNativeType = "VARCHAR(5)" }),
            [new ColumnMapping(column, column with { SourceNativeType = "VARCHAR(5)" }, MappingStatus.Direct, "")], null);
        var converter = new RowConverter(mapping, new SqliteTypeMapper());

        // 'corto' is exactly 5 characters, the limit, so it passes. 'demasiado' has 9, so the
        // issue must suggest a target length of exactly 9.
        Assert.True(converter.TryConvert(["corto"], new object?[1], out _));
        Assert.False(converter.TryConvert(["demasiado"], new object?[1], out var issue));
        Assert.Equal(9, issue.SuggestedTarget?.Length);
        Assert.Contains("VARCHAR(9)", issue.Suggestion);
    }

    [Fact]
    public void Checksum_ignores_row_order_but_not_values()
    {
        ColumnModel[] columns = [Col("id", CanonicalType.Int32), Col("n", CanonicalType.FixedString, 5)];
        static string Sum(ColumnModel[] cols, params object[][] rows)
        {
            var sum = new RowChecksum();
            foreach (var row in rows) sum.Add(row, cols);
            return sum.Value;
        }

        // With a FixedString of 5, 'ab   ' with trailing spaces must sum the same as 'ab'.
        // Swapping the rows must not change the sum, but changing one character ('ab' to 'ax')
        // must.
        var original = Sum(columns, [1, "ab   "], [2, "cd"]);
        Assert.Equal(original, Sum(columns, [2, "cd"], [1, "ab"]));
        Assert.NotEqual(original, Sum(columns, [2, "cd"], [1, "ax"]));
    }
}

public class ProjectAndRegistryTests
{
    [Fact]
    public async Task Project_keeps_rules_and_tables_but_no_secrets()
    {
        var settings = new ConnectionSettings("sqlite", new Dictionary<string, string>
        {
            ["path"] = "/tmp/a.db", ["password"] = "secreto", ["ConnectionString"] = "Data Source=a.db;Password=secreto",
        });
        var project = new MigrationProject
        {
            Source = ProjectConnection.From(settings, "sqlite", "main", ["password"], null),
            Target = ProjectConnection.From(settings, "sqlite", null, ["password"], null),
            GlobalRules = [new TypeRule(MatchCanonicalType: CanonicalType.Text, TargetType: CanonicalType.String, Length: 200)],
            IncludeTables = ["clientes"],
        };
        // The project is saved to a unique temp file and read back twice: as raw text to search
        // for secrets, and through LoadAsync to check the round trip.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".omproj");
        await using (var file = File.Create(path)) await project.SaveAsync(file);
        var text = await File.ReadAllTextAsync(path);
        var loaded = await MigrationProject.LoadAsync(path);
        File.Delete(path);

        // Neither the password value nor the connection string that contains it may appear
        // anywhere in the saved file.
        Assert.DoesNotContain("secreto", text);
        // Enum values are saved as their names, not as numbers.
        Assert.Equal("String", System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("GlobalRules")[0].GetProperty("TargetType").GetString());
        Assert.Equal(["clientes"], loaded.IncludeTables);
        Assert.Equal(200, Assert.Single(loaded.ToRules().GlobalRules).Length);
        Assert.Equal("/tmp/a.db", loaded.Source.Values["path"]);
        Assert.Equal("main", loaded.Source.Schema);
    }

    /// <summary>
    /// Each case is one way loading must fail with a MigrationException: a version newer than
    /// supported, a missing target, and text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"Version": 99, "Source": {"ProviderId": "sqlite"}, "Target": {"ProviderId": "sqlite"}}""", "versión más nueva")]
    [InlineData("""{"Version": 1, "Source": {"ProviderId": "sqlite"}}""", "motor de origen o de destino")]
    [InlineData("""no es json""", "no es un proyecto")]
    public async Task Incompatible_projects_are_refused(string json, string message)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".omproj");
        await File.WriteAllTextAsync(path, json);
        var ex = await Assert.ThrowsAsync<MigrationException>(() => MigrationProject.LoadAsync(path));
        File.Delete(path);
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void Registry_ignores_case_keeps_the_first_provider_and_counts_no_plugins_without_a_folder()
    {
        var first = new SqliteProvider();
        // The plugin folder is a fresh random path that does not exist.
        var registry = ProviderRegistry.Create([first], Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));

        // A second provider with the same id is refused, Register returns false, and a lookup that
        // ignores case still returns the first instance.
        Assert.False(registry.Register(new SqliteProvider()));
        Assert.Same(first, registry.Get("SQLITE"));
        Assert.Equal(0, registry.LoadFromDirectory("/nonexistent/providers"));
        // An unknown id throws, and the message mentions sqlite, the only registered provider.
        Assert.Contains("sqlite", Assert.Throws<MigrationException>(() => registry.Get("nada")).Message);
    }

    [Fact]
    public void Html_report_shows_rejected_rows_escaped()
    {
        // One table with one rejected row whose message contains <, > and &. The report must
        // HTML-encode that message and keep the suggestion text as it is.
        var result = new MigrationResult(MigrationStatus.CompletedWithWarnings,
            [new TableResult("main.t", "main.t", 1, 1, 0, 1, TableStatus.CompletedWithWarnings, null, TimeSpan.Zero, null)],
            [new RejectedRow("main.t", 1, "id=1", new Dictionary<string, string?> { ["n"] = "x" }, "n", "Valor <malo> & largo", "Ampliar a VARCHAR(9)")],
            [], TimeSpan.FromSeconds(1), "");

        var html = HtmlReport.Build(result, new ReportInfo("P", "a", "b", DateTimeOffset.Now));

        Assert.Contains("main.t", html);
        Assert.Contains("Valor &lt;malo&gt; &amp; largo", html);
        Assert.Contains("Ampliar a VARCHAR(9)", html);
    }
}
