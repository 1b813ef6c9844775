using System.Text.RegularExpressions;
using ValsaRo.Abstractions.Helpers;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Creates the files a migration writes into. A CSV target has no schema object at all, so creating a table
/// there is creating its file and its header row; in an Excel workbook it is a sheet.
///
/// This writer is the one place that must both <i>generate</i> DDL and <i>execute</i> it: its DDL comes back
/// as text, and this type parses that text. The parsing is tied to <see cref="FilesDialect.QuoteIdentifier"/>
/// deliberately and only to it.
/// </summary>
internal sealed partial class FilesSchemaWriter : ISchemaWriter
{
    private static readonly FilesDialect Dialect = new();

    private readonly ConnectionSettings _settings;
    private readonly FilesTypeMapper _types;

    public FilesSchemaWriter(ConnectionSettings settings, FilesTypeMapper types)
    {
        _settings = settings;
        _types = types;
    }

    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Only the Tables phase produces DDL; every other phase yields an empty string.
        if (phase != DdlPhase.Tables)
        {
            return string.Empty;
        }
        // Parse keeps only quoted tokens. A native type containing a double quote would therefore
        // be read back as a column.
        string columns = string.Join(", ", t.Columns.Select(c => Dialect.QuoteIdentifier(OneLine(c.Name)) + " " + _types.ToNative(c)));
        return $"CREATE TABLE {Dialect.QuoteIdentifier(OneLine(t.Name))} ({columns});{Environment.NewLine}";
    }

    public Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        FileSource source = FileSource.From(_settings);

        // Touches the file, which is synchronous IO over whatever directory the migration aims it at.
        return Task.Run(async () =>
        {
            // Each statement is handled alone and under its own file's gate.
            foreach (string statement in SqlStatementSplitter.Split(ddl))
            {
                ct.ThrowIfCancellationRequested();
                (string table, IReadOnlyList<string> columns) = Parse(statement);
                string path = FilesBulkWriter.PathFor(source, table);

                // The same file the bulk writer appends to, so the two share its gate.
                SemaphoreSlim gate = FilesBulkWriter.Gate(path);
                // The wait happens before the try, so a cancelled wait never releases a gate it
                // did not take.
                await gate.WaitAsync(ct);
                try
                {
                    if (source.Kind == FileKind.Excel)
                    {
                        ExcelStore.CreateSheet(path, table, columns);
                    }
                    else
                    {
                        CsvStore.WriteHeader(path, columns, source);
                    }
                }
                finally
                {
                    gate.Release();
                }
            }
        }, ct);
    }

    /// <summary>
    /// The table and column names back out of the DDL this provider generates. One shape and nothing else:
    /// <c>CREATE TABLE "t"("c1" text,...)</c>. A statement of any other shape cannot have come from
    /// <see cref="GenerateDdl"/>, so it is refused rather than guessed at.
    /// </summary>
    internal static (string Table, IReadOnlyList<string> Columns) Parse(string statement)
    {
        // Outer quotes are stripped and doubled quotes unescaped, so "a""b" yields a"b.
        List<string> names = [.. QuotedName().Matches(statement)
            .Select(m => { string t = m.Value; return t[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal); })];
        // The first quoted name is the table and the rest are its columns, in order.
        if (!statement.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase) || names.Count == 0)
        {
            throw new InvalidOperationException("Instrucción no reconocida para archivos: " + statement);
        }
        return (names[0], [.. names.Skip(1)]);
    }

    /// <summary>
    /// Line breaks in names become spaces before quoting, so "a\nb" becomes "a b".
    /// </summary>
    private static string OneLine(string name) => name.ReplaceLineEndings(" ");

    [GeneratedRegex("\"(?:[^\"]|\"\")*\"")]
    private static partial Regex QuotedName();
}
