using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using ValsaRo.Abstractions;
using ValsaRo.Abstractions.Helpers;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Proveedor integrado de tablas DBF (dBase, Clipper, FoxPro): una carpeta de archivos
/// <c>.dbf</c>, una tabla por archivo. Como destino escribe tablas de Visual FoxPro.
/// </summary>
public sealed class DbfProvider : IDbProvider
{
    public const string ProviderId = "dbf";

    private static readonly DbfTypeMapper Mapper = new();
    private static readonly DbfDialect FileDialect = new();

    public string Id => ProviderId;
    public string DisplayName => "FoxPro / DBF";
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

    /// <summary>Las claves que lee <see cref="DbfSource"/>.</summary>
    public ConnectionField[] ConnectionFields { get; } =
    [
        new("path", "Carpeta de las tablas (o un .dbf)", ConnectionFieldKind.FilePath, true, null, null,
            "Cada archivo .dbf de la carpeta es una tabla; los memos .fpt/.dbt se leen solos. Como destino se crea la carpeta si no existe.",
            "folder+DBF|*.dbf"),
        new("codePage", "Página de códigos", ConnectionFieldKind.Select, false, "Automática",
            new[] { "Automática", "850", "437", "1252" },
            "Automática usa la que declara cada tabla. Las tablas de Clipper o FoxPro para DOS sin declarar suelen ser 850 o 437."),
        new("includeDeleted", "Incluir registros borrados (marcados con *)", ConnectionFieldKind.Boolean, false, "false"),
        new("trimText", "Quitar espacios a la derecha de los textos", ConnectionFieldKind.Boolean, false, "true"),
    ];

    /// <summary>No hay driver: los archivos se leen y escriben directamente.</summary>
    public Task<DriverCheckResult> CheckDriverAsync(CancellationToken ct) =>
        Task.FromResult(new DriverCheckResult(true, "Integrado (lectura y escritura directa de .dbf)."));

    public Task<ConnectionTestResult> TestConnectionAsync(ConnectionSettings s, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            var source = DbfSource.From(s);
            if (source.SingleFile is not null && !File.Exists(source.SingleFile))
                return Task.FromResult(new ConnectionTestResult(false, $"No existe el archivo {source.SingleFile}."));
            // A missing folder passes: as a target it is created when migrating.
            if (!Directory.Exists(source.Folder))
                return Task.FromResult(new ConnectionTestResult(true,
                    $"La carpeta {source.Folder} no existe: se creará al migrar hacia ella.", null, 0));

            var files = source.Files();
            // Each header is read, so a file that is not a DBF table fails the test here.
            foreach (var file in files)
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                DbfHeader.Read(stream);
            }
            return Task.FromResult(new ConnectionTestResult(true, $"Carpeta lista · {files.Count} tablas DBF", "DBF", files.Count));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidDataException or IOException
                                         or UnauthorizedAccessException)
        {
            return Task.FromResult(new ConnectionTestResult(false, $"No se pudo abrir: {ex.Message}"));
        }
    }

    public ISchemaReader CreateSchemaReader(ConnectionSettings s) => new DbfSchemaReader(s, Mapper);
    public ISchemaWriter CreateSchemaWriter(ConnectionSettings s) => new DbfSchemaWriter(s, Mapper);
    public IRowReader CreateRowReader(ConnectionSettings s) => new DbfRowReader(s);
    public IBulkWriter CreateBulkWriter(ConnectionSettings s) => new DbfBulkWriter(s);
}

/// <summary>Reads a dBASE folder schema from the <c>.dbf</c> file headers.</summary>
internal sealed class DbfSchemaReader(ConnectionSettings settings, DbfTypeMapper mapper) : ISchemaReader
{
    /// <summary>The step that memo lengths are rounded up to; see <see cref="MemoLengths"/>.</summary>
    internal const int MemoStep = 50;

    public Task<SchemaModel> ReadAsync(string? schema, CancellationToken ct) => Task.Run(() =>
    {
        var source = DbfSource.From(settings);
        var tables = new List<TableModel>();
        foreach (var file in source.Files())
        {
            ct.ThrowIfCancellationRequested();

            DbfHeader header;
            // FileShare.ReadWrite lets the header be read while another program has the table open
            // for writing.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                header = DbfHeader.Read(stream);

            var columns = header.DataFields
                .Select(f => mapper.ToCanonical(new NativeColumnInfo(
                    f.Name, DbfTypeMapper.Describe(f, header.IsVisualFoxPro),
                    f.Length, null, f.Decimals, true, f.Type == '+' || (f.Flags & 8) != 0, null, null)))
                .ToList();

            // A memo field carries no maximum length in its header, so the longest value
            // found in the table stands in for it.
            var lengths = MemoLengths(file, header, source, ct);
            for (var i = 0; i < columns.Count; i++)
                if (lengths.TryGetValue(columns[i].Name, out var length))
                    columns[i] = columns[i] with { Length = length };

            tables.Add(new TableModel(
                "dbf",
                Path.GetFileNameWithoutExtension(file),
                columns,
                [],
                [],
                [],
                header.RecordCount));
        }
        return new SchemaModel("dbf", tables);
    }, ct);

    /// <summary>
    /// The declared length of each text memo column: its longest value, rounded up to the
    /// next 50 characters.
    /// </summary>
    /// <remarks>
    /// dBASE records never say how long a memo is, so the longest value found by reading
    /// every memo is the only estimate available.
    /// </remarks>
    internal static Dictionary<string, int> MemoLengths(string file, DbfHeader header, DbfSource source, CancellationToken ct)
    {
        Dictionary<string, int> lengths = new(StringComparer.OrdinalIgnoreCase);
        // Without text memos the table file is not opened a second time.
        if (!header.DataFields.Any(IsTextMemo)) return lengths;

        using var table = new DbfTableReader(file, source.CodePage, source.TrimText);
        var memos = table.Header.DataFields.Where(IsTextMemo).ToList();
        var longest = memos.ToDictionary(f => f.Name, _ => 0, StringComparer.OrdinalIgnoreCase);

        while (table.Next(source.IncludeDeleted, out var record))
        {
            ct.ThrowIfCancellationRequested();
            foreach (var field in memos)
                if (table.Values.Read(record, field) is string value && value.Length > longest[field.Name])
                    longest[field.Name] = value.Length;
        }

        foreach (var (name, observed) in longest)
            lengths[name] = Math.Max(MemoStep, (observed + MemoStep - 1) / MemoStep * MemoStep);
        return lengths;
    }

    /// <summary>
    /// Binary memos hold no text, so they get no length.
    /// </summary>
    private static bool IsTextMemo(DbfField field) => field.Type == 'M' && !field.IsBinary;
}

/// <summary>Renders the DDL a dBASE table needs in order to be appended to.</summary>
internal sealed partial class DbfSchemaWriter(ConnectionSettings settings, DbfTypeMapper types) : ISchemaWriter
{
    private static readonly DbfDialect Dialect = new();

    public string GenerateDdl(TableModel t, DdlPhase phase)
    {
        ArgumentNullException.ThrowIfNull(t);
        // Only the table definition is rendered; no other phase applies to a .dbf.
        if (phase != DdlPhase.Tables) return string.Empty;

        var columns = string.Join(", ", t.Columns.Select(c =>
            $"{Dialect.QuoteIdentifier(DbfNames.Field(c.Name))} {types.ToNative(c)} {(c.Nullable ? "NULL" : "NOT NULL")}"));

        // Line endings in the name become spaces so the statement stays on one line.
        return $"CREATE TABLE {Dialect.QuoteIdentifier(t.Name.ReplaceLineEndings(" "))} ({columns});{Environment.NewLine}";
    }

    /// <summary>
    /// Creates each table in the folder: empty, with the definitive columns, so whatever is
    /// migrated afterwards is appended onto the right shape.
    /// </summary>
    public Task ExecuteAsync(string ddl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ddl);
        var source = DbfSource.From(settings);
        return Task.Run(async () =>
        {
            foreach (var statement in SqlStatementSplitter.Split(ddl))
            {
                ct.ThrowIfCancellationRequested();
                var (table, specs) = Parse(statement);
                var path = source.FileFor(table);
                // Serialized with the bulk writer on the same file.
                var gate = DbfBulkWriter.Gate(path);
                // The wait happens before the try, so Release runs only once the gate is actually
                // held.
                await gate.WaitAsync(ct);
                try
                {
                    DbfTableWriter.Create(path, specs, source.WriteCodePage);
                }
                catch (IOException exception)
                {
                    throw new InvalidOperationException(
                        $"No se pudo crear {Path.GetFileName(path)}: {exception.Message} ¿Está abierta en FoxPro u otro programa?", exception);
                }
                finally
                {
                    gate.Release();
                }
            }
        }, ct);
    }

    /// <summary>Reads back what <see cref="GenerateDdl"/> wrote above.</summary>
    internal static (string Table, IReadOnlyList<DbfFieldSpec> Columns) Parse(string statement)
    {
        var table = TableName().Match(statement);
        if (!table.Success) throw new InvalidOperationException("Instrucción no reconocida para DBF: " + statement);

        // Doubled quotes inside the quoted name are turned back into single quotes.
        var name = table.Groups[1].Value.Replace("\"\"", "\"", StringComparison.Ordinal);
        // Field specs are searched only after the table name's opening parenthesis.
        var body = statement[(table.Index + table.Length)..];
        List<DbfFieldSpec> fields = [];
        foreach (Match field in FieldSpec().Matches(body))
        {
            var (type, width, decimals) = DbfTypeMapper.Parse(field.Groups[2].Value);
            // Fixed-width types take their fixed width; the others keep the parsed one.
            var length = type switch
            {
                'L' => 1,
                'B' or 'D' or 'T' or 'Y' => 8,
                'G' or 'I' or 'M' or 'W' => 4,
                _ => width,
            };
            fields.Add(new(field.Groups[1].Value.Replace("\"\"", "\"", StringComparison.Ordinal), type, length, decimals, field.Groups[3].Value == "NULL"));
        }
        return (name, fields);
    }

    /// <summary>
    /// Matches only the exact opening GenerateDdl writes. Anything else is rejected below.
    /// </summary>
    [GeneratedRegex("""^CREATE TABLE "((?:[^"]|"")*)" \(""")]
    private static partial Regex TableName();

    [GeneratedRegex("""
        "((?:[^"]|"")*)" ([A-Z0-9+@]+(?:\([0-9, ]*\))?) (NOT NULL|NULL)
        """)]
    private static partial Regex FieldSpec();
}

/// <summary>Reads a dBASE table as a row stream: one <c>.dbf</c> per table.</summary>
internal sealed class DbfRowReader(ConnectionSettings settings) : IRowReader
{
    public Task<DbDataReader> OpenAsync(TableModel t, string? where, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(t);
        if (!string.IsNullOrWhiteSpace(where))
            throw new InvalidOperationException("Las tablas DBF no admiten filtros (WHERE): se leen completas.");

        var source = DbfSource.From(settings);
        var path = source.FileFor(t.Name);
        if (!File.Exists(path))
            throw new FileNotFoundException($"No existe la tabla {path}.", path);

        // The table is handed to the returned reader along with the row stream, so it is disposed
        // here only if building that reader fails.
        var table = new DbfTableReader(path, source.CodePage, source.TrimText);
        try
        {
            var fields = table.Header.DataFields.ToList();
            var byColumn = t.Columns.Select(c => DbfNames.Match(fields, c.Name)).ToArray();
            // A column with no matching field is typed as string and always reads as null.
            var types = byColumn.Select(f => f is null ? typeof(string) : table.Values.ClrType(f)).ToList();

            return Task.FromResult<DbDataReader>(new ObjectRowDataReader(
                t.Columns.Select(c => c.Name).ToList(), types,
                Rows(table, byColumn, source.IncludeDeleted), table));
        }
        catch
        {
            table.Dispose();
            throw;
        }
    }

    private static IEnumerable<object?[]> Rows(DbfTableReader table, DbfField?[] fields, bool includeDeleted)
    {
        while (Next(table, fields, includeDeleted) is { } row) yield return row;
    }

    /// <summary>
    /// Returns null at the end of the table, which ends the row loop.
    /// </summary>
    private static object?[]? Next(DbfTableReader table, DbfField?[] fields, bool includeDeleted)
    {
        if (!table.Next(includeDeleted, out var record)) return null;

        var row = new object?[fields.Length];
        for (var i = 0; i < fields.Length; i++)
            row[i] = fields[i] is { } f ? table.Values.Read(record, f) : null;
        return row;
    }
}

/// <summary>
/// Appends rows onto a dBASE table, one writer at a time per file.
/// </summary>
internal sealed class DbfBulkWriter(ConnectionSettings settings) : IBulkWriter
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The gate serializing writes to one table file.</summary>
    public static SemaphoreSlim Gate(string path) => Gates.GetOrAdd(Path.GetFullPath(path), static _ => new(1, 1));

    public async Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions o, IProgress<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(o);

        var options = DbfSource.From(settings);
        var path = options.FileFor(target.Name);
        var gate = Gate(path);
        // Acquired outside the try: a cancelled wait must not release a slot it never took.
        await gate.WaitAsync(ct);
        try
        {
            // The floor of 1 prevents a modulo by zero when NotifyAfter is 0 or negative.
            var copied = await Task.Run(() => Append(path, target, source, options, progress, Math.Max(1, o.NotifyAfter), ct), ct);
            return new BulkResult(copied);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException(
                $"No se pudo escribir {Path.GetFileName(path)}: {exception.Message} ¿Está abierta en FoxPro u otro programa?", exception);
        }
        finally
        {
            gate.Release();
        }
    }

    private long Append(string path, TableModel target, IDataReader source, DbfSource options, IProgress<long>? progress, int every, CancellationToken ct)
    {
        // A missing file is created from the target columns before it is opened for append.
        if (!File.Exists(path))
            DbfTableWriter.Create(path, Specs(target), options.WriteCodePage);

        using var file = DbfTableWriter.OpenForAppend(path, options.WriteCodePage);
        var fields = file.Header.DataFields.ToList();
        List<DbfField> wanted = [];
        List<int> ordinals = [];
        List<ColumnModel> columns = [];
        for (var i = 0; i < target.Columns.Count; i++)
        {
            var field = DbfNames.Match(fields, target.Columns[i].Name);
            // Target columns with no matching field in the file are left out of the append.
            if (field is null) continue;
            wanted.Add(field);
            // When the source has no column of that name, the target column's position is used as
            // its ordinal.
            ordinals.Add(Ordinal(source, target.Columns[i].Name, i));
            columns.Add(target.Columns[i]);
        }

        // One buffer is overwritten for every row instead of being allocated per row.
        var row = new object?[wanted.Count];
        long copied = 0;
        while (source.Read())
        {
            ct.ThrowIfCancellationRequested();
            for (var i = 0; i < wanted.Count; i++)
                row[i] = source.IsDBNull(ordinals[i]) ? null : ToDbf(wanted[i], source.GetValue(ordinals[i]));

            file.Append(row, wanted);
            copied++;
            if (copied % every == 0) progress?.Report(copied);
        }
        // Without this the rows appended are discarded when the file is closed, as a failed batch must be.
        file.Commit();
        // A final report covers the rows after the last multiple of the interval.
        progress?.Report(copied);
        return copied;
    }

    internal static IReadOnlyList<DbfFieldSpec> Specs(TableModel target) =>
        target.Columns.Select(c =>
        {
            var (type, width, decimals) = DbfTypeMapper.Spec(c);
            return new DbfFieldSpec(DbfNames.Field(c.Name), type, width, decimals, c.Nullable);
        }).ToList();

    /// <summary>Converts one value to a form a dBASE field can store.</summary>
    internal static object? ToDbf(DbfField field, object value) => value switch
    {
        // dBASE stores no offset, so the instant goes in as UTC.
        DateTimeOffset instant => instant.UtcDateTime,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        // dBASE has no time type: a time of day goes in as text.
        TimeOnly time => time.ToTimeSpan().ToString("c", System.Globalization.CultureInfo.InvariantCulture),
        TimeSpan span when field.Type == 'C' =>
            span.ToString(field.Length > 8 ? @"hh\:mm\:ss\.fffffff" : @"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture),
        Guid guid => guid.ToString("D"),
        bool flag when field.Type is 'I' or 'N' => flag ? 1 : 0,
        _ => value,
    };

    private static int Ordinal(IDataReader source, string name, int fallback)
    {
        try
        {
            return source.GetOrdinal(name);
        }
        catch (IndexOutOfRangeException)
        {
            return fallback;
        }
    }
}
