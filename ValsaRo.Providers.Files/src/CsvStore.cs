using System.Data;
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Access to a folder of CSV files through CsvHelper: one file per table, its first record the header.
/// </summary>
internal static class CsvStore
{
    /// <summary>
    /// The folder's .csv files in name order, or the one file the source names. A folder that does not
    /// exist yet has none: as a destination, it is created when the first table is written.
    /// </summary>
    public static IReadOnlyList<string> Files(FileSource options)
    {
        if (options.Kind == FileKind.CsvFile)
        {
            return [options.Path];
        }
        if (!Directory.Exists(options.Folder))
        {
            return [];
        }
        return [.. Directory.GetFiles(options.Folder, "*.csv").Order(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The table a file holds: its name without the extension.</summary>
    public static string TableName(string path) => Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// The file of a table: the existing one whose name matches, ignoring case, or a new <c>&lt;tabla&gt;.csv</c>
    /// in the folder.
    /// </summary>
    public static string FileFor(FileSource options, string table) =>
        Files(options).FirstOrDefault(f => string.Equals(TableName(f), table, StringComparison.OrdinalIgnoreCase))
        ?? Path.Combine(options.Folder, table + ".csv");

    /// <summary>
    /// The file's records as they are read, the header first. Nothing is opened until the first record is
    /// asked for, and the file is closed when the enumeration ends.
    /// </summary>
    public static IEnumerable<string[]> Records(string path, FileSource options)
    {
        using var file = new StreamReader(path, options.Encoding);
        using var parser = new CsvParser(file, Configuration(options));
        while (parser.Read())
        {
            yield return parser.Record!;
        }
    }

    /// <summary>
    /// Creates the file with just its header row. An existing file is replaced, as <see cref="ExcelStore.CreateSheet"/>
    /// replaces a sheet.
    /// </summary>
    public static void WriteHeader(string path, IReadOnlyList<string> columns, FileSource options)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        // The StreamWriter encodes the text, and writes the byte order mark of a UTF-8 file.
        using var file = new StreamWriter(path, append: false, options.Encoding);
        using var csv = new CsvWriter(file, Configuration(options));
        WriteRecord(csv, columns);
    }

    /// <summary>
    /// Appends the reader's records under the target columns, each value written by <see cref="ValueText.Format"/>.
    /// The records are gathered first and reach the file in one write, so a failure or a cancellation
    /// mid-loop leaves the file as it was.
    /// </summary>
    public static long Append(string path, TableModel target, IDataReader source, FileSource options,
        IProgress<long>? progress, int every, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            WriteHeader(path, [.. target.Columns.Select(c => c.Name)], options);
        }

        // One source ordinal per target column, in target order.
        int[] ordinals = [.. target.Columns.Select((c, i) => FilesBulkWriter.Ordinal(source, c.Name, i))];
        var text = new StringWriter();
        long written = 0;

        using (var csv = new CsvWriter(text, Configuration(options), leaveOpen: true))
        {
            var fields = new string[target.Columns.Count];
            while (source.Read())
            {
                ct.ThrowIfCancellationRequested();
                for (int i = 0; i < fields.Length; i++)
                {
                    object? value = source.IsDBNull(ordinals[i]) ? null : source.GetValue(ordinals[i]);
                    fields[i] = ValueText.Format(value, target.Columns[i], options);
                }
                WriteRecord(csv, fields);
                written++;
                if (written % every == 0 && progress is not null)
                {
                    progress.Report(written);
                }
            }
        }

        // Appending to a file that has its header writes no second byte order mark.
        using (var file = new StreamWriter(path, append: true, options.Encoding))
        {
            file.Write(text.ToString());
        }
        progress?.Report(written);
        return written;
    }

    private static void WriteRecord(CsvWriter csv, IReadOnlyList<string> fields)
    {
        foreach (var field in fields)
        {
            csv.WriteField(field);
        }
        csv.NextRecord();
    }

    /// <summary>The delimiter is used as given, even several characters.</summary>
    private static CsvConfiguration Configuration(FileSource options) =>
        new(CultureInfo.InvariantCulture) { Delimiter = options.Delimiter, HasHeaderRecord = false };
}
