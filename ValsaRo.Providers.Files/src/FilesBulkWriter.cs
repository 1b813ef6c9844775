using System.Collections.Concurrent;
using System.Data;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Escribe el destino como un CSV de la carpeta o como una hoja de un libro de Excel.
/// </summary>
internal sealed class FilesBulkWriter : IBulkWriter
{
    private readonly ConnectionSettings _settings;

    public FilesBulkWriter(ConnectionSettings settings) => _settings = settings;

    /// <summary>Un cerrojo por ruta completa de archivo, sin distinguir mayúsculas y minúsculas.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Un archivo, un escritor: dos escrituras sobre el mismo archivo se hacen una tras otra.
    /// </summary>
    public static SemaphoreSlim Gate(string path) => Gates.GetOrAdd(Path.GetFullPath(path), _ => new SemaphoreSlim(1, 1));

    /// <summary>La ruta del archivo de cada tabla, según lo que se va a escribir: la carpeta, o el mismo libro.</summary>
    public static string PathFor(FileSource options, string table) =>
        options.Kind == FileKind.Excel ? options.Path : CsvStore.FileFor(options, table);

    public async Task<BulkResult> WriteAsync(
        TableModel target,
        IDataReader source,
        BulkOptions o,
        IProgress<long>? progress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        var options = FileSource.From(_settings);
        var file = PathFor(options, target.Name);
        // A NotifyAfter of zero or less becomes 1, which reports progress after every row.
        var every = Math.Max(1, o.NotifyAfter);
        var gate = Gate(file);

        // The wait comes before try, so Release runs only once the gate is held. A cancelled wait
        // throws without releasing.
        await gate.WaitAsync(ct);

        try
        {
            var copied = await Task.Run(() => options.Kind == FileKind.Excel
                ? ExcelStore.Append(file, target, source, progress, every, ct)
                : CsvStore.Append(file, target, source, options, progress, every, ct), ct);

            return new BulkResult(copied);
        }
        // Un archivo abierto en Excel no deja escribirlo, y el IOException no dice nada útil por sí solo.
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                $"No se pudo escribir {Path.GetFileName(file)}: {exception.Message} ¿Está abierto en Excel u otro programa?", exception);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Falls back when GetOrdinal throws IndexOutOfRangeException for a name the reader lacks.
    /// </summary>
    internal static int Ordinal(IDataReader source, string name, int fallback)
    {
        try { return source.GetOrdinal(name); } catch (IndexOutOfRangeException) { return fallback; }
    }
}
