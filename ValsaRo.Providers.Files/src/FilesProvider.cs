/*
 * Exposes CSV folders and Excel workbooks as a database provider: it reports its identity, licence
 * tier and supported platforms, and hands out one shared type mapper and dialect. Its connection
 * test resolves the settings into a FileSource and then branches on its kind: a single CSV file,
 * an Excel workbook, or a CSV folder. The remaining factories each build a new reader or writer
 * bound to the settings they receive, and the connection fields describe the settings the user
 * fills in.
 */
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <remarks>
/// La extensión dice en qué se escribe: .csv, la carpeta de archivos; .xlsx, el mismo libro, sus hojas.
/// </remarks>
public sealed class FilesProvider : IDbProvider
{
    /// <summary>
    /// Both the mapper and the dialect are static, so every provider instance shares them, and the
    /// schema reader and writer receive this same mapper.
    /// </summary>
    private static readonly FilesTypeMapper Mapper = new();
    private static readonly FilesDialect FileDialect = new();

    /// <summary>
    /// Id returns this constant, so the identifier can also be read without creating an instance.
    /// </summary>
    public const string ProviderId = "csvexcel";

    public string Id => ProviderId;
    public string DisplayName => "CSV / Excel";
    public LicenseTier RequiredTier => LicenseTier.Standard;
    public SupportLevel SupportLevel => SupportLevel.Certified;
    public IReadOnlySet<System.Runtime.InteropServices.OSPlatform> Platforms { get; } =
        new HashSet<System.Runtime.InteropServices.OSPlatform>
        {
            System.Runtime.InteropServices.OSPlatform.Windows,
            System.Runtime.InteropServices.OSPlatform.Linux
        };
    public ITypeMapper TypeMapper => Mapper;
    public IDialect Dialect => FileDialect;

    /// <summary>
    /// Always reports success without probing anything, because the libraries the message names are
    /// part of the provider itself.
    /// </summary>
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct) =>
        Task.FromResult(new DriverCheckResult(true, "Integrado (CsvHelper y ClosedXML)."));

    public Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);

        try
        {
            // FileSource.From can throw; any exception of the types listed in the filter below
            // becomes a failed test result rather than an error.
            var options = FileSource.From(s);

            // Only a single CSV file must already exist, whereas a missing workbook or folder
            // still passes the test.
            if (options.Kind == FileKind.CsvFile && !File.Exists(options.Path))
                return Task.FromResult(new ConnectionTestResult(false, $"No existe el archivo {options.Path}."));

            // Un libro que no existe no es un error: como destino, se crea al migrar.
            if (options.Kind == FileKind.Excel)
                return Task.FromResult(!File.Exists(options.Path)
                    ? new ConnectionTestResult(true, $"El libro {Path.GetFileName(options.Path)} no existe: se creará al migrar hacia él.", null, 0)
                    : ExcelTest(options));

            // The folder is not created here; the test only reports success with a count of zero.
            if (!Directory.Exists(options.Folder))
                return Task.FromResult(new ConnectionTestResult(true,
                    $"La carpeta {options.Folder} no existe: se creará al migrar hacia ella.", null, 0));

            // Both the message and the final count field are taken from CsvStore.Files.
            return Task.FromResult(new ConnectionTestResult(true,
                $"Carpeta lista · {CsvStore.Files(options).Count} archivos CSV", "CSV", CsvStore.Files(options).Count));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                         or UnauthorizedAccessException or FormatException)
        {
            // Exceptions of any other type are not caught and reach the caller.
            return Task.FromResult(new ConnectionTestResult(false, $"No se pudo abrir: {ex.Message}"));
        }
    }

    /// <summary>Las hojas del libro.</summary>
    private static ConnectionTestResult ExcelTest(FileSource options)
    {
        // This runs only for a workbook that exists, and inside the caller's try, so a failure
        // while opening it becomes a failed result.
        var sheets = ExcelStore.SheetNames(options.Path);

        return new ConnectionTestResult(true, $"Libro listo · {sheets.Count} hojas", "Excel", sheets.Count);
    }

    /// <summary>
    /// The schema reader and writer receive the shared static mapper, while the row reader and bulk
    /// writer take only the settings.
    /// </summary>
    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new FilesSchemaReader(s, Mapper);
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new FilesSchemaWriter(s, Mapper);
    public IRowReader CreateRowReader(ConnectionSettings s) => new FilesRowReader(s);
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new FilesBulkWriter(s);

    /// <summary>
    /// Defaults are a comma delimiter, UTF-8, a point as decimal separator, day-first dates, and
    /// 10000 sample rows, where 0 scans the whole file. The path field is a FilePath kind whose
    /// "folder+" filter picks a folder and also accepts .csv and .xlsx files.
    /// </summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new("path", "Carpeta de CSV o libro de Excel", ConnectionFieldKind.FilePath, true, null, null,
            "Una carpeta: cada archivo .csv es una tabla. Un archivo .xlsx: cada hoja es una tabla. Como destino se crean si no existen.",
            "folder+CSV o Excel|*.csv;*.xlsx"),
        new("delimiter", "Separador de campos (CSV)", ConnectionFieldKind.Select, false, ",",
            new[] { ",", ";", "Tabulador", "|" }),
        new("encoding", "Codificación (CSV)", ConnectionFieldKind.Select, false, "UTF-8",
            new[] { "UTF-8", "Windows-1252", "ISO-8859-1" },
            "Los CSV de Excel en español suelen venir en Windows-1252. Al escribir en UTF-8 se agrega la marca BOM para que Excel muestre bien las tildes."),
        new("decimalSeparator", "Separador decimal (CSV)", ConnectionFieldKind.Select, false, ".", new[] { ".", "," }),
        new("dateOrder", "Orden de las fechas", ConnectionFieldKind.Select, false, "Día/mes/año",
            new[] { "Día/mes/año", "Mes/día/año" },
            "Para fechas escritas como 05/03/2024. Las fechas 2024-03-05 se reconocen siempre."),
        new("sampleRows", "Filas a revisar para deducir tipos", ConnectionFieldKind.Number, false, "10000", null,
            "0 = revisar el archivo completo (más lento, pero sin sorpresas al migrar)."),
    ];
}
