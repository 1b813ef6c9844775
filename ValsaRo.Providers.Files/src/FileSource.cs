using System.Data.Common;
using System.Globalization;
using System.Text;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>Qué fuente de archivos se va a leer.</summary>
internal enum FileKind { CsvFolder, CsvFile, Excel }

/// <summary>
/// La fuente de archivos a leer: la carpeta con CSV (o un solo CSV) o un libro de Excel.
/// Se configura como una cadena de conexión sencilla
/// (<c>path=C:\Dravonix\Empresa; delimiter=;; encoding=UTF-8; decimalSeparator=,; sampleRows=10000</c>).
/// </summary>
/// <param name="Numbers">
/// Cómo se escriben los números: la forma de <see cref="NumberFormatInfo.InvariantInfo"/>, o coma
/// decimal y punto de millares si el separador decimal indicado es la coma.
/// </param>
internal sealed record FileSource(FileKind Kind, string Path, string Delimiter,
    Encoding Encoding, NumberFormatInfo Numbers, bool DayFirst, int SampleRows)
{
    /// <summary>
    /// Without this provider, Encoding.GetEncoding(1252) throws on .NET.
    /// </summary>
    static FileSource()
    {
        // Para los CSV en codificaciones de un solo byte como windows-1252
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>La carpeta sobre la que trabaja para encontrar sus documentos.</summary>
    public string Folder => Kind == FileKind.CsvFile
        ? System.IO.Path.GetDirectoryName(Path) ?? "."
        : Path;

    public static FileSource From(ConnectionSettings s)
    {
        // Los campos sueltos tienen preferencia; si faltan, se buscan en la cadena de conexión,
        // que también puede ser directamente la ruta.
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var cs = s.Get("ConnectionString");
        if (!string.IsNullOrWhiteSpace(cs))
        {
            if (cs.Contains('=', StringComparison.Ordinal))
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = cs };
                foreach (string key in builder.Keys)
                    parsed[key] = Convert.ToString(builder[key], CultureInfo.InvariantCulture)!;
            }
            else
                parsed["path"] = cs;
        }

        // A non-empty separate field wins; an empty one counts as missing and the connection
        // string value is used.
        string? Field(string key) => s.Get(key) is { Length: > 0 } v ? v : parsed.GetValueOrDefault(key);

        var path = System.IO.Path.GetFullPath(
            (Field("path") ?? throw new ArgumentException("Falta la carpeta de CSV o el libro de Excel.")).Trim().Trim('"'));
        // Only the extension decides: any other path is read as a folder.
        var kind = path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? FileKind.Excel
            : path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? FileKind.CsvFile
            : FileKind.CsvFolder;

        // The tab names match case-sensitively; any other value is used as given, even several
        // characters.
        var delimiter = Field("delimiter") switch { null or "" => ",", "Tabulador" or "Tab" or "\\t" => "\t", var d => d };
        // Unknown names fall back to UTF-8, which writes a byte order mark.
        var encoding = (Field("encoding") ?? "UTF-8").ToUpperInvariant() switch
        {
            "WINDOWS-1252" or "ANSI" => Encoding.GetEncoding(1252),
            "ISO-8859-1" or "LATIN1" => Encoding.Latin1,
            _ => new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)
        };
        // InvariantInfo is read-only, so it is cloned before the separators are changed.
        var numbers = (NumberFormatInfo)NumberFormatInfo.InvariantInfo.Clone();
        if (Field("decimalSeparator") == ",")
        {
            numbers.NumberDecimalSeparator = ",";
            numbers.NumberGroupSeparator = ".";
        }
        // Day first unless dateOrder starts with "Mes"; a missing or unknown value also means day
        // first.
        var dayFirst = !(Field("dateOrder") ?? string.Empty).StartsWith("Mes", StringComparison.OrdinalIgnoreCase);
        // NumberStyles.None accepts only digits, so a sign, spaces or a number past int range fall
        // back to 10000.
        var sample = int.TryParse(Field("sampleRows"), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 10000;

        return new FileSource(kind, path, delimiter, encoding, numbers, dayFirst, Math.Max(0, sample));
    }

    /// <summary>
    /// Para las celdas de Excel: la misma fuente con los números en la cultura invariante.
    /// </summary>
    public FileSource ForExcelCells() => this with { Numbers = NumberFormatInfo.InvariantInfo };
}
