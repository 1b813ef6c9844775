using System.Data;
using System.Globalization;
using System.Linq;
using ClosedXML.Excel;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Workbook access through ClosedXML.
/// </summary>
internal static class ExcelStore
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Excel cells hold 32,767 characters. Writing a longer string is refused, never truncated: losing
    /// data silently is how a migration corrupts a source.</summary>
    private const int MaxCellText = 32767;

    /// <summary>The integers a double holds exactly: writing a <c>long</c> through the double overload rounds
    /// any value past this, and nothing downstream would notice. Outside the range the value goes as text.</summary>
    private const long MaxExactInteger = 1L << 53;

    public static IReadOnlyList<string> SheetNames(string path)
    {
        using var workbook = new XLWorkbook(path);
        return [.. workbook.Worksheets.Select(w => w.Name)];
    }

    /// <summary>
    /// A workbook sheet name: at most 31 characters and none of <c>[ ] : * ? / \</c>. The forbidden characters
    /// are replaced first and the result is fitted afterwards by <see cref="Identifiers.Fit"/>, so two long names
    /// that share their first 31 characters still get sheets of their own.
    /// </summary>
    public static string SheetName(string table)
    {
        // Forbidden characters are replaced before the length cut, so "a/b" becomes "a_b" and the
        // replacement never changes the 31-character limit.
        string cleaned = new(table.Select(c => c is '[' or ']' or ':' or '*' or '?' or '/' or '\\' ? '_' : c).ToArray());
        // Apostrophes at either end are dropped, then spaces. A name left empty falls back to a
        // fixed one.
        var name = cleaned.Trim('\'').Trim();
        if (name.Length == 0)
        {
            name = "Hoja";
        }
        return Identifiers.Fit(name, 31);
    }

    /// <summary>
    /// Reads a sheet: the header row, then every non-empty row below it. Trailing empty columns are
    /// trimmed so they do not invent columns, and empty rows do not count as records.
    /// </summary>
    public static (IReadOnlyList<string> Header, IEnumerable<string[]> Rows, int RowCount) Read(IXLWorksheet sheet)
    {
        IXLRow? first = sheet.FirstRowUsed();
        if (first is null)
        {
            return ([], [], 0);
        }

        // The width is the sheet's last used column, not the header's. A data cell right of the
        // header adds a column whose header is an empty string.
        int columns = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
        // Blank header cells become empty strings rather than null, so Headers.Normalize can name
        // them.
        List<string> header = [.. Enumerable.Range(1, columns).Select(i => CellText(first.Cell(i).Value) ?? string.Empty)];
        int firstDataRow = first.RowNumber();
        int lastRow = sheet.LastRowUsed()?.RowNumber() ?? firstDataRow;

        // The count is the span below the header. A header on row 3 and a last used row of 10 give
        // 7. A header-only sheet gives 0.
        return (header, Rows(sheet, firstDataRow, lastRow, columns), Math.Max(0, lastRow - firstDataRow));
    }

    private static IEnumerable<string[]> Rows(IXLWorksheet sheet, int headerRow, int lastRow, int columns)
    {
        // Rows are yielded lazily from the live sheet, so its workbook must stay open until
        // enumeration ends.
        for (int r = headerRow + 1; r <= lastRow; r++)
        {
            IXLRow row = sheet.Row(r);
            if (row.IsEmpty())
            {
                continue;
            }
            var values = new string?[columns];
            for (int i = 1; i <= columns; i++)
            {
                values[i - 1] = CellText(row.Cell(i).Value);
            }
            // Entries are still null for blank cells; the ! only silences the type.
            yield return values!;
        }
    }

    /// <summary>A cell's value as a string, <c>null</c> when blank. Numbers and dates use the invariant culture.</summary>
    public static string? CellText(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank or XLDataType.Error => null,
        XLDataType.Boolean => value.GetBoolean() ? "true" : "false",
        XLDataType.Number => value.GetNumber().ToString("R", Inv),
        XLDataType.DateTime => value.GetDateTime().ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", Inv),
        XLDataType.TimeSpan => value.GetTimeSpan().ToString("c", Inv),
        _ => value.GetText(),
    };

    /// <summary>
    /// Creates a sheet with just its header row. An existing sheet of that name is replaced, so migrating a
    /// table twice does not pile up a <c>Customer_2</c>.
    /// </summary>
    public static void CreateSheet(string path, string table, IReadOnlyList<string> columns)
    {
        using XLWorkbook workbook = File.Exists(path) ? new XLWorkbook(path) : new XLWorkbook();
        string name = SheetName(table);
        // The old sheet is removed first, so Add never meets the name already taken.
        if (workbook.Worksheets.TryGetWorksheet(name, out IXLWorksheet? existing))
        {
            existing.Delete();
        }
        IXLWorksheet sheet = workbook.Worksheets.Add(name);

        for (int i = 0; i < columns.Count; i++)
        {
            sheet.Cell(1, i + 1).Value = columns[i];
        }
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        Save(workbook, path);
    }

    /// <summary>
    /// Appends the reader's records under the target columns' names, converting each value so a later open in
    /// Excel shows a date as a date and not as its number.
    /// </summary>
    public static long Append(string path, TableModel target, IDataReader source,
        IProgress<long>? progress, int every, CancellationToken ct)
    {
        // CreateSheet saves and disposes its own workbook, so the file is reopened below with the
        // new sheet in it.
        if (!File.Exists(path) || !SheetNames(path).Contains(SheetName(target.Name), StringComparer.OrdinalIgnoreCase))
        {
            CreateSheet(path, target.Name, [.. target.Columns.Select(c => c.Name)]);
        }

        using XLWorkbook workbook = new(path);
        IXLWorksheet sheet = workbook.Worksheet(SheetName(target.Name));
        // One source ordinal per target column, in target order.
        int[] ordinals = [.. target.Columns.Select((c, i) => FilesBulkWriter.Ordinal(source, c.Name, i))];

        // Data goes below the last used row. A fresh sheet has only its header, so data starts at
        // row 2.
        int firstData = (sheet.LastRowUsed()?.RowNumber() ?? 1) + 1;
        int row = firstData;
        long written = 0;

        while (source.Read())
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i < target.Columns.Count; i++)
            {
                // IsDBNull is checked before GetValue so a null becomes a blank cell.
                object? value = source.IsDBNull(ordinals[i]) ? null : source.GetValue(ordinals[i]);
                sheet.Cell(row, i + 1).Value = ToCell(value, target.Columns[i]);
            }
            row++;
            written++;
            // every must be positive; zero throws on the first record.
            if (written % every == 0 && progress is not null)
            {
                progress.Report(written);
            }
        }

        // The formats cover only this call's rows. Starting at row 5 with three records formats
        // rows 5 to 7.
        if (written > 0)
        {
            for (int i = 0; i < target.Columns.Count; i++)
            {
                string? format = target.Columns[i].Type switch
                {
                    CanonicalType.Date => "yyyy-mm-dd",
                    CanonicalType.DateTime => "yyyy-mm-dd hh:mm:ss",
                    CanonicalType.Time => "hh:mm:ss",
                    _ => null,
                };
                if (format is not null)
                {
                    // ClosedXML stores dates and times as numbers; this format is what shows them
                    // as dates.
                    sheet.Range(firstData, i + 1, row - 1, i + 1).Style.DateFormat.Format = format;
                }
            }
        }
        // Nothing reaches the file before this save, so a cancellation mid-loop leaves the
        // workbook as it was.
        Save(workbook, path);
        if (progress is not null)
        {
            // The final total is reported even off the interval. With every 1000 and 2500 rows,
            // the reports are 1000, 2000, 2500.
            progress.Report(written);
        }
        return written;
    }

    /// <summary>
    /// The provider's native value converted so Excel knows what it is. Anything not listed becomes its culture
    /// free text form, so nothing is silently missing.
    /// </summary>
    internal static XLCellValue ToCell(object? value, ColumnModel column) => value switch
    {
        null or DBNull => Blank.Value,
        bool b => b,
        short or int => Convert.ToDouble(value, Inv),
        long l => l is >= -MaxExactInteger and <= MaxExactInteger
            ? (double)l : (XLCellValue)l.ToString(Inv),
        decimal m => (decimal)(double)m == m ? (double)m : (XLCellValue)m.ToString(Inv),
        double d => double.IsNaN(d) || double.IsInfinity(d) ? Convert.ToString(value, Inv) ?? string.Empty : (XLCellValue)d,
        float f => float.IsNaN(f) || float.IsInfinity(f) ? Convert.ToString(value, Inv) ?? string.Empty : (XLCellValue)(double)f,
        DateTime dt => dt,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset o => o.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", Inv),
        TimeSpan t => t,
        TimeOnly t => t.ToTimeSpan(),
        // The marker keeps an empty binary distinguishable from a NULL once it is read back as text.
        byte[] { Length: 0 } => "0x",
        byte[] bytes => Convert.ToBase64String(bytes),
        Guid g => g.ToString("D"),
        string { Length: > MaxCellText } => throw new InvalidOperationException(
            $"La columna {column.Name} trae un texto de más de {MaxCellText} caracteres, el máximo de una celda de Excel. Migre esa tabla a CSV."),
        string s => s,
        _ => Convert.ToString(value, Inv) ?? string.Empty,
    };

    private static void Save(XLWorkbook workbook, string path)
    {
        // The target folder is created when missing, before SaveAs.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        workbook.SaveAs(path);
    }
}
