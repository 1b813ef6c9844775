/*
 * Walks the whole desktop wizard through a real window, from one SQLite file to another:
 * connections, mapping, a paused and resumed migration, and the result page with its exports.
 * Without a licence, Next and Start lead only to the licence page, so the test builds each
 * following step's view model itself. AppServices is rebuilt from the bootstrapper's services with
 * FolderFiles as the save service, so the reports land in the test folder under their suggested
 * names. Shown pumps the dispatcher and reads only visible texts, so the assertions match what the
 * user sees.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.ViewModels;
using ValsaRo.Desktop.Views;

namespace ValsaRo.Desktop.Tests;

public class WizardTests
{
    /// <summary>Writes where the user would have chosen: the suggested name in one folder.</summary>
    private sealed class FolderFiles(string folder) : IFileSaveService
    {
        /// <summary>
        /// No dialog is shown: every save goes to the suggested name inside the folder, and the
        /// caller gets the open stream and its path.
        /// </summary>
        public Task<SavedFile?> SaveAsync(string title, string suggestedName, string extension, string description)
        {
            var path = Path.Combine(folder, suggestedName);
            return Task.FromResult<SavedFile?>(new SavedFile(File.Create(path), path));
        }
    }

    /// <summary>The texts the window shows right now.</summary>
    private static List<string?> Shown(Window window)
    {
        Dispatcher.UIThread.RunJobs();
        return window.GetVisualDescendants().OfType<TextBlock>()
            .Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
    }

    [AvaloniaFact]
    public async Task A_sqlite_migration_goes_through_the_four_steps_behind_the_licence_check()
    {
        var dir = Path.Combine(TestApp.DataHome, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var source = Path.Combine(dir, "origen.db");
        using (var connection = new SqliteConnection("Data Source=" + source))
        {
            connection.Open();
            using var create = connection.CreateCommand();
            // pedidos.codigo holds '10', 'x1' and '30'. Once that column is mapped to INT below,
            // only 'x1' fails to convert, which gives exactly one rejected row: pedidos id=2.
            create.CommandText = """
                CREATE TABLE clientes (id INTEGER PRIMARY KEY, nombre TEXT NOT NULL);
                INSERT INTO clientes VALUES (1, 'Ana'), (2, 'Luis');
                CREATE TABLE pedidos (id INTEGER PRIMARY KEY, cliente_id INTEGER REFERENCES clientes(id), codigo TEXT);
                INSERT INTO pedidos VALUES (1, 1, '10'), (2, 2, 'x1'), (3, 1, '30');
                """;
            create.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();

        // As App joins them, with the reports saved to the folder.
        Skins.ApplySaved();
        var window = new MainWindow();
        var app = AppBootstrapper.Create(window);
        var services = new AppServices
        {
            Providers = app.Providers, LoggerFactory = app.LoggerFactory, Log = app.Log,
            Connections = app.Connections, History = app.History, Files = new FolderFiles(dir),
            Clipboard = app.Clipboard, Paths = app.Paths, Dispatcher = app.Dispatcher,
        };
        var shell = new ShellViewModel(services);
        window.DataContext = shell;
        window.Show();

        // 1. Connections: a blank required path is refused with its message.
        var step = shell.Connections;
        step.Source.SelectEngineCommand.Execute(step.Source.Engines.Single(e => e.Descriptor.Key == "sqlite"));
        // The connection is tested before any path is set, so the required field's message is
        // expected.
        await step.Source.TestConnectionCommand.ExecuteAsync(null);
        Assert.True(step.Source.TestFailed);
        Assert.Contains("Falta el valor de 'Archivo de base de datos'", step.Source.TestResultMessage);
        step.Source.Fields.Single().Value = source;
        step.Target.SelectEngineCommand.Execute(step.Target.Engines.Single(e => e.Descriptor.Key == "sqlite"));
        step.Target.Fields.Single().Value = Path.Combine(dir, "destino.db");
        // Next stays disabled until both panels have passed a connection test.
        Assert.False(step.NextCommand.CanExecute(null));
        await step.Source.TestConnectionCommand.ExecuteAsync(null);
        await step.Target.TestConnectionCommand.ExecuteAsync(null);
        // The connections page is shown again so the window renders the ready state.
        shell.ShowConnections();
        var shown = Shown(window);
        Assert.Contains("SQLite", shown);
        Assert.Contains("Archivo de base de datos *", shown);
        Assert.Contains("Ambas conexiones están listas.", shown);
        Assert.DoesNotContain("Leyendo el esquema de origen…", shown);

        // Next stays behind the licence; past it, Next reads the source and opens the mapping.
        await step.NextCommand.ExecuteAsync(null);
        Assert.IsType<LicensePageViewModel>(shell.CurrentPage);
        var request = step.BuildRequest();
        var mapping = new MappingStepViewModel(shell, services,
            await services.CreateEngine().LoadSourceAsync(request), request, false);
        shell.ShowMapping(mapping);
        Assert.Contains("clientes", Shown(window));
        Assert.Contains("pedidos", Shown(window));

        // 2. Mapping: a column's type, a global rule, the options.
        mapping.SelectedTable = mapping.FilteredTables.Single(t => t.Name == "pedidos");
        Assert.Contains("codigo", Shown(window));
        // Changing the target type of codigo must update the DDL preview at once.
        mapping.Columns.Single(c => c.SourceName == "codigo").TargetType = CanonicalType.Int32;
        Assert.Contains("\"codigo\" INT,", mapping.DdlText);
        // The global rule matches the native type TEXT and sets a size of 60. It shows up on
        // clientes, whose nombre column is TEXT.
        mapping.NewRuleNative = "TEXT";
        mapping.NewRuleSize = "60";
        mapping.AddGlobalRuleCommand.Execute(null);
        mapping.SelectedTable = mapping.FilteredTables.Single(t => t.Name == "clientes");
        var shownMapping = Shown(window);
        Assert.Contains("TEXT → String(60)", shownMapping);
        Assert.Contains("Regla global: TEXT → String", shownMapping);
        // The batch size set here must reach the plan's options unchanged.
        mapping.BatchSize = 1;
        await mapping.StartCommand.ExecuteAsync(null);
        Assert.IsType<LicensePageViewModel>(shell.CurrentPage);
        Assert.Equal(1, mapping.Plan!.Request.Options.BatchSize);

        // 3. Migration, as the shell starts it past the check: paused, then resumed.
        var migration = new MigrationStepViewModel(shell, services, mapping.Plan);
        shell.CurrentPage = migration;
        var lines = new List<string>();
        migration.PropertyChanged += (_, e) => { if (e.PropertyName == "StatusLine") lines.Add(migration.StatusLine); };
        // Pausing before RunAsync starts must leave the run waiting after 500 ms; resuming then
        // lets it finish.
        migration.PauseResumeCommand.Execute(null);
        var run = migration.RunAsync();
        await Task.Delay(500);
        Assert.False(run.IsCompleted);
        migration.PauseResumeCommand.Execute(null);
        await run;
        Assert.Contains(lines, l => l.EndsWith("de 2 tablas terminadas"));
        Assert.Contains(migration.LogLines, l => l.Message.StartsWith("Migración en pausa"));
        // The single rejected row is the 'x1' code.
        Assert.Equal("1", migration.RejectedText);

        // 4. Result: validation, the HTML report and the rejected rows.
        migration.ViewResultCommand.Execute(null);
        var result = Assert.IsType<ResultStepViewModel>(shell.CurrentPage);
        var shownResult = Shown(window);
        // Both tables are expected to validate as 'Coincide' despite the rejected row, which gives
        // 2 of 2 for both the counts and the checksums.
        Assert.Equal(2, shownResult.Count(t => t == "Coincide"));
        Assert.Contains("main.pedidos · fila 2 (id=2)", shownResult);
        Assert.Equal(("2 de 2", "2 de 2"), (result.CountsText, result.ChecksumText));
        // Both exports go through FolderFiles, so the files are read back from dir.
        await result.HtmlReportCommand.ExecuteAsync(null);
        await result.ExportRejectedCommand.ExecuteAsync(null);
        Assert.Null(result.ErrorMessage);
        Assert.Contains("clientes", File.ReadAllText(Path.Combine(dir, "reporte-migracion.html")));
        Assert.Contains("x1", File.ReadAllText(Path.Combine(dir, "filas-rechazadas.csv")));

        window.Close();
        AppBootstrapper.Shutdown(services);
    }
}
