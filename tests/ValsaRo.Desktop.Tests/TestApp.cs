using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(ValsaRo.Desktop.Tests.TestApp))]

namespace ValsaRo.Desktop.Tests;

/// <summary>The app's own App, headless, over a data folder of its own.</summary>
public static class TestApp
{
    /// <summary>Preferences, logs, licence and history of this run only (AppPaths follows XDG_CONFIG_HOME).</summary>
    public static readonly string DataHome =
        Path.Combine(Path.GetTempPath(), "valsaro-desktop-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataHome);
        Directory.CreateDirectory(Path.Combine(DataHome, "valsaro"));
        // Spanish, and no update check at startup: nothing leaves the machine.
        File.WriteAllText(Path.Combine(DataHome, "valsaro", "preferencias.json"),
            """{"idioma":"es","buscarActualizaciones":"no"}""");
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        };
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
