using System.Data.Common;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Lee las filas de una tabla: una hoja de un libro de Excel o un archivo CSV de la carpeta, convirtiendo
/// cada valor según el tipo de su columna. Los archivos se leen completos.
/// </summary>
internal sealed class FilesRowReader : IRowReader
{
    private readonly ConnectionSettings _settings;

    public FilesRowReader(ConnectionSettings settings) => _settings = settings;

    /// <summary>
    /// Filters are rejected, not ignored, so a filtered copy never silently brings every row. Only
    /// the Excel branch hands a resource (the workbook) to the reader.
    /// </summary>
    public Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);

        if (!string.IsNullOrWhiteSpace(where))
            throw new InvalidOperationException(
                "Los archivos CSV y Excel no admiten filtros (WHERE): se leen completos.");

        var options = FileSource.From(_settings);
        var names = t.Columns.Select(c => c.Name).ToList();
        var types = t.Columns.Select(c => ClrType(c.Type)).ToList();

        if (options.Kind == FileKind.Excel)
        {
            // El libro queda abierto mientras se leen las filas: lo cierra el lector al desecharse.
            var book = new ClosedXML.Excel.XLWorkbook(options.Path);
            // If anything fails before the reader takes the workbook, it is disposed here and the
            // error is rethrown. After the return, the reader owns it.
            try
            {
                var (headers, rows, _) = ExcelStore.Read(book.Worksheet(ExcelStore.SheetName(t.Name)));
                var positions = Headers.Positions(headers, t.Columns);
                var optionsForCells = options.ForExcelCells();
                return Task.FromResult<DbDataReader>(
                    new ObjectRowDataReader(names, types, Convert(rows, positions, t.Columns, optionsForCells), book));
            }
            catch
            {
                book.Dispose();
                throw;
            }
        }

        var path = CsvStore.FileFor(options, t.Name);

        // This is checked here because CsvRows is an iterator and would not open the file until
        // the first row is read.
        if (!File.Exists(path))
            throw new FileNotFoundException("No existe el archivo " + path + ".", path);

        return Task.FromResult<DbDataReader>(new ObjectRowDataReader(names, types, CsvRows(path, t.Columns, options)));
    }

    /// <summary>Convierte cada fila leída según el tipo de sus columnas.</summary>
    private static IEnumerable<object?[]> Convert(
        IEnumerable<string[]> rows,
        int[] positions,
        IReadOnlyList<ColumnModel> columns,
        FileSource options)
    {
        foreach (var record in rows)
            yield return Row(record, positions, columns, options);
    }

    private static object?[] Row(
        IReadOnlyList<string> record,
        int[] positions,
        IReadOnlyList<ColumnModel> columns,
        FileSource options)
    {
        var row = new object?[columns.Count];

        for (var i = 0; i < columns.Count; i++)
        {
            var at = positions[i];

            // A column with a negative position, or a record shorter than the header, passes null
            // to ValueText.Parse.
            row[i] = ValueText.Parse(at >= 0 && at < record.Count ? record[at] : null, columns[i], options);
        }

        return row;
    }

    /// <summary>El tipo en el que se entregan las filas a la copia, según el tipo canónico.</summary>
    internal static Type ClrType(CanonicalType type) => type switch
    {
        CanonicalType.Boolean  => typeof(bool),
        CanonicalType.Int16    => typeof(short),
        CanonicalType.Int32    => typeof(int),
        CanonicalType.Int64    => typeof(long),
        CanonicalType.Decimal => typeof(decimal),
        CanonicalType.Single   => typeof(float),
        CanonicalType.Double   => typeof(double),
        CanonicalType.Date or CanonicalType.DateTime => typeof(DateTime),
        CanonicalType.Time     => typeof(TimeSpan),
        CanonicalType.DateTimeOffset => typeof(DateTimeOffset),
        CanonicalType.Binary => typeof(byte[]),
        CanonicalType.Guid   => typeof(Guid),
        _ => typeof(string),
    };

    /// <summary>
    /// Las filas de un CSV: la primera es el encabezado, que da la posición de cada columna; las demás se
    /// entregan convertidas.
    /// </summary>
    private static IEnumerable<object?[]> CsvRows(string path, IReadOnlyList<ColumnModel> columns, FileSource options)
    {
        // The enumerator is disposed in finally, so the file is closed even when the consumer
        // stops reading early.
        var records = CsvStore.Records(path, options).GetEnumerator();
        try
        {
            // An empty file, with not even a header, yields no rows.
            if (!records.MoveNext())
                yield break;

            var positions = Headers.Positions(records.Current, columns);

            while (records.MoveNext())
                yield return Row(records.Current, positions, columns, options);
        }
        finally
        {
            records.Dispose();
        }
    }
}
