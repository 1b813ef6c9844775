/*
 * Sets up the desktop app's shared services and supplies the Avalonia-backed implementations of
 * the file, path, clipboard and UI-dispatch interfaces that those services expose. Create must run
 * first with the app's TopLevel. It configures Serilog and a logger factory that also feeds the
 * in-app log hub, routes provider diagnostics into that factory, registers the database providers,
 * and builds the connection and history stores. Shutdown is called at exit to dispose the factory
 * and then flush Serilog. The picker and clipboard classes all act on the same TopLevel they were
 * given.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using ValsaRo.Abstractions;
using ValsaRo.Core;
using Serilog;
using Serilog.Extensions.Logging;

namespace ValsaRo.Desktop.Services;

internal static class AppBootstrapper
{
    public static AppServices Create(TopLevel topLevel)
    {
        // The log folder must exist before the file sink opens its first file there.
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        // Files roll daily, with a dated name derived from the app-.log pattern. At most 14 are
        // kept, and each is capped at 1073741824 bytes, which is 1 GiB.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(AppPaths.LogsDirectory, "app-.log"),
                rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, fileSizeLimitBytes: 1073741824,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();

        // The hub is registered below as a logging provider and is also returned as
        // AppServices.Log, so every log entry also reaches the UI.
        var hub = new UiLogHub();
        var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
            // dispose: false leaves the global Serilog logger alive when the factory is disposed;
            // Shutdown closes it separately with Log.CloseAndFlush.
            builder.AddSerilog(Log.Logger, dispose: false);
            builder.AddProvider(hub);
        });
        var providerLog = loggerFactory.CreateLogger("ValsaRo.Providers");
        // Provider messages keep only two levels: Warning maps to LogWarning, and every other
        // level is logged as Information.
        ProviderDiagnostics.Sink = (level, message) =>
        {
            if (level == ProviderLogLevel.Warning) providerLog.LogWarning("{Message}", message);
            else providerLog.LogInformation("{Message}", message);
        };

        // The handle is read on the UI thread through a blocking Invoke. It becomes IntPtr.Zero
        // when the TopLevel has no platform handle.
        if (OperatingSystem.IsWindows())
        {
            // Azure SQL mostrará el flujo AAD interactivo como ventana hija de la nuestra.
            ValsaRo.Providers.SqlServer.AzureSqlInteractive.UseParentWindow(
                () => Dispatcher.UIThread.Invoke(() => topLevel.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero));
        }

        // The built-in providers are passed together with a "providers" folder beside the
        // executable and a logger for the registry.
        var providers = ProviderRegistry.Create(new IDbProvider[]
        {
            new ValsaRo.Providers.SqlServer.SqlServerProvider(),
            new ValsaRo.Providers.SqlServer.AzureSqlProvider(),
            new ValsaRo.Providers.MySql.MySqlProvider(),
            new ValsaRo.Providers.PostgreSql.PostgreSqlProvider(),
            new ValsaRo.Providers.Db2i.Db2iProvider(),
            new ValsaRo.Providers.Db2Luw.Db2LuwProvider(),
            new ValsaRo.Providers.Informix.InformixProvider(),
            new ValsaRo.Providers.Oracle.OracleProvider(),
            new ValsaRo.Providers.Sqlite.SqliteProvider(),
            new ValsaRo.Providers.Firebird.FirebirdProvider(),
            new ValsaRo.Providers.Files.FilesProvider(),
            new ValsaRo.Providers.Sybase.SybaseProvider(),
            new ValsaRo.Providers.Dbf.DbfProvider(),
            new ValsaRo.Providers.Access.AccessProvider(),
            new ValsaRo.Providers.ActianZen.ActianZenProvider(),
        }, Path.Combine(AppContext.BaseDirectory, "providers"), loggerFactory.CreateLogger<ProviderRegistry>());

        return new AppServices
        {
            Providers = providers,
            LoggerFactory = loggerFactory,
            Log = hub,
            Connections = new ConnectionStore(Path.Combine(AppPaths.DataDirectory, "conexiones.json"), new CredentialProtector(AppPaths.DataDirectory)),
            History = new HistoryStore(Path.Combine(AppPaths.DataDirectory, "historial.json")),
            Files = new AvaloniaFileSaveService(topLevel),
            Clipboard = new AvaloniaClipboardService(topLevel),
            Paths = new AvaloniaPathPicker(topLevel),
            Dispatcher = new AvaloniaUiDispatcher(),
        };
    }

    /// <summary>
    /// The factory is disposed before Serilog is flushed, so entries written through the factory's
    /// Serilog provider are flushed with the rest.
    /// </summary>
    public static void Shutdown(AppServices services)
    {
        services.LoggerFactory.Dispose();
        Log.CloseAndFlush();
    }
}

/// <summary>
/// Disposing the record disposes only the write stream; the caller owns that stream until then.
/// </summary>
public sealed record SavedFile(Stream Stream, string Path) : IAsyncDisposable
{
    public ValueTask DisposeAsync() => Stream.DisposeAsync();
}

internal sealed class AvaloniaFileSaveService(TopLevel topLevel) : IFileSaveService
{
    public async Task<SavedFile?> SaveAsync(string title, string suggestedName, string extension, string description)
    {
        var files = topLevel.StorageProvider;
        var save = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType(description) { Patterns = ["*." + extension] }],
        });

        // A null result from the picker means the dialog was cancelled, so no file is opened.
        if (save is null) return null;
        var stream = await save.OpenWriteAsync();
        // When the storage item has no local path, its display name is reported instead.
        return new SavedFile(stream, save.TryGetLocalPath() ?? save.Name);
    }
}

internal sealed class AvaloniaPathPicker(TopLevel topLevel) : IPathPicker
{
    public async Task<string?> PickFileAsync(string title, string description, IReadOnlyList<string> patterns)
    {
        var files = topLevel.StorageProvider;
        var result = await files.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = patterns.Count > 0
                ? [new FilePickerFileType(description) { Patterns = [.. patterns] }, FilePickerFileTypes.All]
                : [FilePickerFileTypes.All],
        });
        // Null covers both a cancelled dialog and a chosen item that has no local path.
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PickNewFileAsync(string title, string description, string extension)
    {
        var files = topLevel.StorageProvider;
        var save = await files.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            DefaultExtension = extension,
            ShowOverwritePrompt = false,
            FileTypeChoices = [new FilePickerFileType(description) { Patterns = ["*." + extension] }],
        });
        return save?.TryGetLocalPath();
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        var files = topLevel.StorageProvider;
        var result = await files.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, AllowMultiple = false });
        return result.Count > 0 ? result[0].TryGetLocalPath() : null;
    }
}

internal sealed class AvaloniaClipboardService(TopLevel topLevel) : IClipboardService
{
    /// <summary>
    /// When the TopLevel has no clipboard, the call completes without copying anything.
    /// </summary>
    public Task SetTextAsync(string text) => topLevel.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;
}

internal sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// The action is queued on the UI thread and the caller does not wait for it to run.
    /// </summary>
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
