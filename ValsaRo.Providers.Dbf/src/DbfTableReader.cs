using System.Text;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Recorre los registros de una tabla. El archivo se abre compartido para
/// lectura y escritura, de modo que otras aplicaciones puedan seguir
/// grabándolo mientras se lee.
/// </summary>
internal sealed class DbfTableReader : IDisposable
{
    private readonly FileStream _stream;
    private readonly DbfMemoReader? _memo;
    private readonly byte[] _record;

    public DbfTableReader(string path, int? codePage, bool trimText)
    {
        // SequentialScan matches the front-to-back walk over records in Next.
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.SequentialScan);
        try
        {
            Header = DbfHeader.Read(_stream);
            // An explicit code page overrides the header mark. Only the mark path falls back to
            // 1252.
            Encoding = codePage is { } page ? DbfCodePage.Get(page) : DbfCodePage.For(Header.CodePageMark, null);
            _memo = DbfMemoReader.Open(path);
            Values = new DbfValueReader(Header, Encoding, _memo, trimText);
            _record = new byte[Header.RecordLength];
            // The data start comes from the declared header length, not from where field parsing
            // stopped.
            _stream.Position = Header.HeaderLength;
        }
        catch
        {
            // The stream is disposed before the exception propagates, since a failed constructor
            // leaves the caller no object to dispose.
            _stream.Dispose();
            throw;
        }
    }

    public DbfHeader Header { get; }

    public Encoding Encoding { get; }

    public DbfValueReader Values { get; }

    /// <summary>
    /// Próximo registro, salteando los borrados salvo que se pidan. Devuelve
    /// false al terminar el archivo o al llegar a la marca de fin (0x1A).
    /// </summary>
    public bool Next(bool includeDeleted, out ReadOnlySpan<byte> record)
    {
        while (true)
        {
            // A partial trailing record ends the scan like end of file. RecordCount is not
            // consulted.
            if (_stream.ReadAtLeast(_record, _record.Length, throwOnEndOfStream: false) < _record.Length ||
                _record[0] == 0x1A)
            {
                record = default;
                return false;
            }

            if (_record[0] == '*' && !includeDeleted)
            {
                continue;
            }

            // The span points into a buffer reused by every call. It is valid only until the next
            // Next.
            record = _record;
            return true;
        }
    }

    public void Dispose()
    {
        _memo?.Dispose();
        _stream.Dispose();
    }
}
