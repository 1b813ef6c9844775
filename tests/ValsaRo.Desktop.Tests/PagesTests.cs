/*
 * Headless Avalonia tests of the desktop side pages. Each test builds its own AppServices from a
 * new MainWindow and drives the view models directly. They check that reopening a saved project
 * keeps every table selected and that recent projects can be removed. Saved connections and the
 * run history must be deleted only after a confirm step, an unreadable stored password must
 * surface as an error, and a skipped update must stop being offered. Data lives in the shared
 * TestApp.DataHome folder, so assertions pick out their own entries by unique names or paths.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using ValsaRo.Abstractions;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Projects;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.Services.Updates;
using ValsaRo.Desktop.ViewModels;
using ValsaRo.Desktop.Views;

namespace ValsaRo.Desktop.Tests;

/// <summary>The side pages' jobs, through the shell and the pages' own view models.</summary>
public class PagesTests
{
    private static AppServices NewServices() => AppBootstrapper.Create(new MainWindow());

    /// <summary>Pages load in the background and post the result to the UI thread.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Up to 300 rounds of running the queued UI jobs and waiting 10 ms, about three seconds in
        // all, before the final assert fails the test.
        for (var i = 0; i < 300 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    /// <summary>A SQLite database with two tables and a project file from it to a copy.</summary>
    private static async Task<(string File, MigrationRequest Request)> NewProjectAsync()
    {
        var db = Path.Combine(TestApp.DataHome, Guid.NewGuid().ToString("N") + ".db");
        using (var connection = new SqliteConnection("Data Source=" + db))
        {
            connection.Open();
            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE a (id INTEGER PRIMARY KEY); CREATE TABLE b (id INTEGER PRIMARY KEY)";
            create.ExecuteNonQuery();
        }
        // Pooled connections would keep the database file open after the using block; clearing
        // them releases it for the engine.
        SqliteConnection.ClearAllPools();

        // The request and the project describe the same route: the source database to a target at
        // the same path plus '-copia'. No keys are marked secret.
        var request = new MigrationRequest
        {
            SourceProviderId = "sqlite",
            Source = new ConnectionSettings("sqlite", new Dictionary<string, string> { ["path"] = db }),
            SourceSchema = "main",
            TargetProviderId = "sqlite",
            Target = new ConnectionSettings("sqlite", new Dictionary<string, string> { ["path"] = db + "-copia" }),
        };
        var project = new MigrationProject
        {
            Source = ProjectConnection.From(request.Source, "sqlite", "main", [], null),
            Target = ProjectConnection.From(request.Target, "sqlite", null, [], null),
        };
        // The project file sits next to the database, with the same name and the .omproj
        // extension.
        var file = Path.ChangeExtension(db, ".omproj");
        await using (var stream = File.Create(file)) await project.SaveAsync(stream);
        return (file, request);
    }

    [AvaloniaFact]
    public async Task A_project_saved_with_every_table_reopens_with_every_table_selected()
    {
        var services = NewServices();
        var shell = new ShellViewModel(services);
        var (file, request) = await NewProjectAsync();
        // The schema snapshot is read straight through the engine rather than through the wizard.
        var snapshot = await services.CreateEngine().LoadSourceAsync(request);

        Assert.Null(await shell.OpenProjectAsync(file));
        // The mapping step is built against the opened project and saved with both tables
        // included. A new step built after reopening the file must include both tables again.
        shell.ShowMapping(new MappingStepViewModel(shell, services, snapshot, request, false));
        Assert.False((await shell.SaveProjectAsync()).IsError);

        Assert.Null(await shell.OpenProjectAsync(file));
        var reopened = new MappingStepViewModel(shell, services, snapshot, request, false);
        shell.ShowMapping(reopened);
        Assert.Equal(2, reopened.Tables.Count(t => t.IsIncluded));
    }

    [AvaloniaFact]
    public async Task An_opened_project_is_listed_among_the_recent_ones_until_removed()
    {
        var shell = new ShellViewModel(NewServices());
        var (file, _) = await NewProjectAsync();
        Assert.Null(await shell.OpenProjectAsync(file));

        var page = new ProjectsPageViewModel(shell);
        // Removing an entry through its row command must drop it from this page and also from the
        // shell's static RecentProjects list.
        Assert.Single(page.Recent, r => r.FullPath == file).RemoveCommand.Execute(null);
        Assert.DoesNotContain(page.Recent, r => r.FullPath == file);
        Assert.DoesNotContain(file, ShellViewModel.RecentProjects);
    }

    [AvaloniaFact]
    public async Task A_saved_connection_is_deleted_only_after_confirming()
    {
        var services = NewServices();
        var name = "Ventas " + Guid.NewGuid().ToString("N");
        // The connection is saved before the shell exists, so the shell has to load it; Until
        // waits for that background load to finish.
        await services.Connections.SaveAsync([services.Connections.Create(name, "sqlite",
            new ConnectionSettings("sqlite", new Dictionary<string, string> { ["path"] = "ventas.db" }), [], "main")]);
        var shell = new ShellViewModel(services);
        await Until(() => shell.Connections.HasSavedConnections);

        var page = new SavedConnectionsPageViewModel(shell);
        var row = Assert.Single(page.Items, r => r.Name == name);
        // Asking to delete only puts the row into its confirming state, and the stored connection
        // stays until the confirm command runs.
        row.AskDeleteCommand.Execute(null);
        Assert.True(row.ConfirmingDelete);
        Assert.Contains(await services.Connections.LoadAsync(), c => c.Name == name);

        await row.ConfirmDeleteCommand.ExecuteAsync(null);
        Assert.DoesNotContain(page.Items, r => r.Name == name);
        Assert.DoesNotContain(await services.Connections.LoadAsync(), c => c.Name == name);
    }

    [AvaloniaFact]
    public async Task A_saved_connection_with_an_unreadable_password_shows_an_error_when_used()
    {
        var services = NewServices();
        var name = "Dañada " + Guid.NewGuid().ToString("N");
        // The connection is built directly rather than through Create, with a stored password
        // value the app cannot read back.
        await services.Connections.SaveAsync([new SavedConnection(name, "sqlite", "sqlite",
            new Dictionary<string, string> { ["path"] = "ventas.db" }, new Dictionary<string, string> { ["password"] = "aesgcm:AAAA" }, "main")]);
        var shell = new ShellViewModel(services);
        await Until(() => shell.Connections.HasSavedConnections);

        // Using this connection as the source must show the load failure in the source panel's
        // status instead of throwing.
        Assert.Single(shell.Connections.SavedConnections, c => c.Name == name).UseAsSourceCommand.Execute(null);
        Assert.True(shell.Connections.Source.IsStatusError);
        Assert.StartsWith("No se pudo cargar la conexión guardada", shell.Connections.Source.StatusMessage);
    }

    [AvaloniaFact]
    public async Task History_lists_the_runs_and_clears_only_after_confirming()
    {
        var services = NewServices();
        // The stored outcome is 'Completed', and the page is expected to show it as 'Completada'.
        await services.History.AddAsync(new HistoryEntry(DateTimeOffset.Now, "ventas", "SQLite · a", "SQLite · b",
            "Completed", 2, 10, 0, TimeSpan.FromSeconds(3)));
        var page = new HistoryPageViewModel(new ShellViewModel(services), services);
        await Until(() => page.HasItems);
        // Other tests of this run may have added runs of their own to the shared data folder.
        Assert.Equal("Completada", Assert.Single(page.Items, r => r.Route.StartsWith("SQLite · a", StringComparison.Ordinal)).Outcome);

        // Clearing follows the same two steps as deleting a connection: the history must survive
        // the ask step and be empty only after the confirm step.
        page.AskClearCommand.Execute(null);
        Assert.True(page.ConfirmingClear);
        Assert.NotEmpty(await services.History.LoadAsync());

        await page.ConfirmClearCommand.ExecuteAsync(null);
        Assert.True(page.IsEmpty);
        Assert.Empty(await services.History.LoadAsync());
    }

    /// <summary>Answers every request with the given feed.</summary>
    private sealed class Feed(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });
    }

    [Fact]
    public async Task A_skipped_version_is_no_longer_offered()
    {
        // The Feed handler answers every request, so nothing is ever sent to this address; port 1
        // on loopback only makes that explicit.
        var options = UpdateOptions.Default with { FeedUrl = new Uri("http://127.0.0.1:1/feed") };
        var update = new UpdateViewModel(new UpdateChecker(options,
            new HttpClient(new Feed("""{"version":"9.1.0","paquetes":[]}"""))));
        await update.CheckCommand.ExecuteAsync(null);
        Assert.True(update.HasUpdate);
        Assert.True(update.ShowPrompt);

        // Skipping hides the offer and brings the navigation label back to its plain text. The
        // skipped version is kept in AppPreferences under versionSaltada, which is why the test
        // clears it at the end so later checks can offer it again.
        update.SkipCommand.Execute(null);
        Assert.False(update.HasUpdate);
        Assert.False(update.ShowPrompt);
        Assert.Equal("Actualizaciones", update.NavText);
        AppPreferences.Set("versionSaltada", string.Empty);
    }
}
