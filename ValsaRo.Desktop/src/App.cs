/*
 * Loads the application's XAML, then, only under a classic desktop lifetime, applies the saved
 * skin, routes report text through the localizer, and builds the main window with services created
 * for it, shutting those services down on exit.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using ValsaRo.Desktop.ViewModels;
using ValsaRo.Desktop.Services;
using ValsaRo.Desktop.Views;

namespace ValsaRo.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Skins.ApplySaved();
            ValsaRo.Reporting.HtmlReport.Translate = L.T;
            // A delegate rather than a fixed value, so each report reads the language in effect
            // when it is produced.
            ValsaRo.Reporting.HtmlReport.Language = () => Loc.Language;
            var window = new MainWindow();
            var services = AppBootstrapper.Create(window);
            window.DataContext = new ShellViewModel(services);
            desktop.MainWindow = window;
            desktop.ShutdownRequested += (_, _) => AppBootstrapper.Shutdown(services);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
