/*
 * Headless tests of the shell window and a connection panel. The first test shows a real
 * MainWindow without a licence and checks that the licence page is what renders. Asking for the
 * wizard must still land on that page, and switching the language must re-render its texts. The
 * second test points a connection panel at a new SQLite file. A successful test connection marks
 * the panel connected. Editing the path afterwards drops the result and fires the change callback
 * again.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.Data.Sqlite;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.ViewModels;
using ValsaRo.Desktop.Views;

namespace ValsaRo.Desktop.Tests;

public class ShellTests
{
    /// <summary>
    /// Collects the text of every TextBlock under root, visible or not.
    /// </summary>
    private static IEnumerable<string?> Texts(Control root)
        => root.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public void Unlicensed_app_opens_on_the_licence_page_and_keeps_the_wizard_closed()
    {
        // What App does under the desktop lifetime.
        Skins.ApplySaved();
        var window = new MainWindow();
        var services = AppBootstrapper.Create(window);
        var shell = new ShellViewModel(services);
        window.DataContext = shell;
        window.Show();
        // Runs the queued UI work so the page bound to the shell is in the visual tree before it
        // is searched.
        Dispatcher.UIThread.RunJobs();

        var page = window.GetVisualDescendants().OfType<LicenseView>().Single();
        Assert.IsType<LicensePageViewModel>(page.DataContext);
        Assert.Contains("Sin licencia", Texts(page));
        Assert.Contains(Texts(page), t => t?.StartsWith("Este equipo todavía no tiene licencia") == true);

        shell.ShowWizardCommand.Execute(null);
        Assert.IsType<LicensePageViewModel>(shell.CurrentPage);

        shell.SetLanguageCommand.Execute("en");
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("No license", Texts(window.GetVisualDescendants().OfType<LicenseView>().Single()));
        // Sets the language back to Spanish, since the other tests match Spanish texts.
        shell.SetLanguageCommand.Execute("es");

        window.Close();
        AppBootstrapper.Shutdown(services);
    }

    [AvaloniaFact]
    public async Task Connection_panel_tests_a_sqlite_file_and_forgets_the_test_when_the_path_changes()
    {
        var window = new MainWindow();
        var services = AppBootstrapper.Create(window);
        var changes = 0;
        // The third argument counts change notifications; the last is a callback that does
        // nothing.
        var panel = new ConnectionPanelViewModel("Origen", services, () => changes++, _ => Task.CompletedTask);
        // The panel also lists engines it cannot use, marked unavailable; clickhouse and access
        // are expected to be among them.
        Assert.False(panel.Engines.Single(e => e.Descriptor.Key == "clickhouse").IsAvailable);
        Assert.False(panel.Engines.Single(e => e.Descriptor.Key == "access").IsAvailable);

        var db = Path.Combine(TestApp.DataHome, Guid.NewGuid().ToString("N") + ".db");
        using (var connection = new SqliteConnection("Data Source=" + db))
        {
            connection.Open();
            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE t (id INTEGER PRIMARY KEY)";
            create.ExecuteNonQuery();
        }
        SqliteConnection.ClearAllPools();

        panel.SelectEngineCommand.Execute(panel.Engines.Single(e => e.Descriptor.Key == "sqlite"));
        var path = panel.Fields.Single(f => f.Key == "path");
        path.Value = db;
        await panel.TestConnectionCommand.ExecuteAsync(null);

        Assert.True(panel.IsConnected);
        Assert.True(panel.TestSucceeded);
        Assert.Equal(1, changes);
        Assert.Equal(db, panel.BuildSettings().Get("path"));
        Assert.Equal("main", panel.EffectiveSchema);

        // Any edit to a field invalidates the earlier test, so the panel must lose both its
        // connected state and its test result.
        path.Value = db + "-otro";
        Assert.False(panel.IsConnected);
        Assert.False(panel.HasTestResult);
        Assert.Equal(2, changes);
        AppBootstrapper.Shutdown(services);
    }
}
