using ClosedXML.Excel;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Reads a folder of CSV files or the sheets of an Excel workbook and models each one as a table, inferring
/// the column types from the values themselves because neither format carries a schema.
/// </summary>
internal sealed class FilesSchemaReader : ISchemaReader
{
    /// <summary>The schema label every table of this provider carries. The two formats are mutually exclusive,
    /// so the folder's and the workbook's tables never meet under one schema.</summary>
    public const string SchemaLabel = "archivos";

    private readonly ConnectionSettings _settings;
    private readonly FilesTypeMapper _mapper;

    public FilesSchemaReader(ConnectionSettings settings, FilesTypeMapper mapper)
    {
        _settings = settings;
        _mapper = mapper;
    }

    public Task<SchemaModel> ReadAsync(string schema, CancellationToken ct)
    {
        // Everything below is blocking file I/O, so it runs off the calling thread.
        return Task.Run(() =>
        {
            var source = FileSource.From(_settings);
            // Only one format is read per call, chosen by the source kind.
            List<TableModel> tables = source.Kind == FileKind.Excel ? ReadExcel(source, ct) : ReadCsv(source, ct);
            return new SchemaModel(SchemaLabel, tables);
        }, ct);
    }

    private List<TableModel> ReadCsv(FileSource source, CancellationToken ct)
    {
        var tables = new List<TableModel>();
        foreach (string path in CsvStore.Files(source))
        {
            ct.ThrowIfCancellationRequested();
            using IEnumerator<string[]> records = CsvStore.Records(path, source).GetEnumerator();
            // The first record is the header.
            if (!records.MoveNext())
            {
                continue; // An empty file has no header and so is not a table.
            }
            IReadOnlyList<string> header = Headers.Normalize(records.Current);
            (List<ColumnModel> columns, long rows, bool all) = Infer(header, Remaining(records), source, ct);
            // A row count is stored only when inference saw every row; after sampling it is left
            // null as unknown.
            tables.Add(Table(CsvStore.TableName(path), columns, all ? rows : null));
        }
        return tables;
    }

    private List<TableModel> ReadExcel(FileSource source, CancellationToken ct)
    {
        var tables = new List<TableModel>();
        // A missing workbook yields no tables rather than an error.
        if (!File.Exists(source.Path))
        {
            return tables;
        }

        FileSource cells = source.ForExcelCells();

        // The workbook stays open across the loop because each sheet's rows are enumerated lazily
        // inside Infer.
        using var workbook = new XLWorkbook(source.Path);
        foreach (IXLWorksheet sheet in workbook.Worksheets)
        {
            ct.ThrowIfCancellationRequested();
            (IReadOnlyList<string> raw, IEnumerable<string[]> rows, int count) = ExcelStore.Read(sheet);
            // A sheet with no used rows is skipped.
            if (raw.Count == 0)
            {
                continue;
            }
            // The Excel count comes from the sheet's extent, not from inference, so sampling does
            // not null it.
            List<ColumnModel> columns = Infer(Headers.Normalize(raw), rows, cells, ct).Columns;
            tables.Add(Table(sheet.Name, columns, count));
        }
        return tables;
    }

    private (List<ColumnModel> Columns, long Rows, bool AllRows) Infer(
        IReadOnlyList<string> header, IEnumerable<string[]> rows, FileSource source, CancellationToken ct)
    {
        ColumnStats[] stats = [.. header.Select(h => new ColumnStats(h))];
        long count = 0;
        bool exact = true;

        foreach (string[] row in rows)
        {
            // SampleRows of zero or less means no limit. The flag turns false only when a row
            // beyond the limit exists, so 100 rows under a limit of 100 stay exact.
            if (source.SampleRows > 0 && count >= source.SampleRows)
            {
                exact = false;
                break;
            }
            // Cancellation is checked every 10,000 rows, starting with the first.
            if (count % 10_000 == 0)
            {
                ct.ThrowIfCancellationRequested();
            }
            for (int i = 0; i < stats.Length; i++)
            {
                // Short rows count as nulls in the missing columns; cells past the header are
                // ignored.
                stats[i].Add(i < row.Length ? row[i] : null, source);
            }
            count++;
        }

        List<ColumnModel> columns = [.. stats.Select(s => _mapper.ToCanonical(s.ToNative()))];
        return (columns, count, exact);
    }

    private static TableModel Table(string name, List<ColumnModel> columns, long? rows) => new(
        SchemaLabel, name, columns, [], [], [], rows);

    /// <summary>
    /// This continues the same enumerator past the header, so the file is not reopened and the
    /// header is not read as data.
    /// </summary>
    private static IEnumerable<string[]> Remaining(IEnumerator<string[]> records)
    {
        while (records.MoveNext())
        {
            yield return records.Current;
        }
    }
}
