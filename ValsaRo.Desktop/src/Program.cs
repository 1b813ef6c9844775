/*
 * Creates the data directory before Avalonia starts, then runs the app under the classic desktop
 * lifetime that App checks for before building its window.
 */
using System;
using System.IO;
using Avalonia;

namespace ValsaRo.Desktop;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(ValsaRo.Core.AppPaths.DataDirectory);
        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
