using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Escribe tablas de Visual FoxPro (<c>0x30</c>) con su memo <c>.fpt</c>: las crea
/// vacías y les agrega registros al final. Lo agregado queda firme con
/// <see cref="Commit"/>; si no se confirma, al cerrar se descarta, de modo que un lote
/// fallido no deja filas a medias.
/// </summary>
internal sealed class DbfTableWriter : IDisposable
{
    /// <summary>Tamaño de bloque del memo, el que usa Visual FoxPro por omisión.</summary>
    private const int MemoBlockSize = 64;

    /// <summary>Cabecera del <c>.fpt</c>: 512 bytes, es decir, los primeros ocho bloques.</summary>
    private const int MemoHeaderLength = 512;

    private readonly FileStream _stream;
    private readonly FileStream? _memo;
    private readonly Encoding _encoding;
    private readonly long _length;
    private readonly long _memoLength;
    private readonly int _blockSize;
    private uint _nextBlock;
    private bool _committed;

    private DbfTableWriter(FileStream stream, FileStream? memo, DbfHeader header, Encoding encoding)
    {
        _stream = stream;
        _memo = memo;
        Header = header;
        _encoding = encoding;
        // The end mark is overwritten by the first record appended.
        _length = header.HeaderLength + (long)header.RecordCount * header.RecordLength;
        _stream.Position = _length;
        if (_memo is not null)
        {
            _memoLength = _memo.Length;
            Span<byte> head = stackalloc byte[8];
            _memo.Position = 0;
            _memo.ReadExactly(head);
            // Next free block in bytes 0 to 3 and block size in 6 and 7, as DbfMemoReader reads it.
            _nextBlock = BinaryPrimitives.ReadUInt32BigEndian(head);
            _blockSize = BinaryPrimitives.ReadUInt16BigEndian(head[6..]) is > 0 and var size ? size : MemoBlockSize;
        }
    }

    public DbfHeader Header { get; }

    /// <summary>
    /// Crea la tabla vacía (y la carpeta, si falta), reemplazando la que hubiera. Los campos
    /// nullable toman un bit de <c>_NullFlags</c>; si hay memos se crea el <c>.fpt</c>.
    /// </summary>
    public static void Create(string path, IReadOnlyList<DbfFieldSpec> specs, int codePage)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);

        var fields = specs.Select(s => (s.Name, s.Type, s.Length, s.Decimals, Flags: (byte)(s.Nullable ? 0x02 : 0))).ToList();
        var nullable = specs.Count(s => s.Nullable);
        if (nullable > 0)
            fields.Add(("_NullFlags", '0', (nullable + 7) / 8, 0, (byte)0x05));
        var hasMemo = specs.Any(s => s.Type is 'M' or 'W' or 'G');

        // 32 bytes per descriptor, the terminator and the 263-byte backlink to a database.
        var headerLength = 32 + 32 * fields.Count + 1 + 263;
        var header = new byte[headerLength + 1];
        header[0] = 0x30;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), (ushort)headerLength);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(10), (ushort)(1 + fields.Sum(f => f.Length)));
        header[28] = (byte)(hasMemo ? 0x02 : 0);
        header[29] = DbfCodePage.MarkFor(codePage);
        Stamp(header);

        var offset = 1;
        for (var i = 0; i < fields.Count; i++)
        {
            var descriptor = header.AsSpan(32 + 32 * i, 32);
            Encoding.ASCII.GetBytes(fields[i].Name, descriptor[..10]);
            descriptor[11] = (byte)fields[i].Type;
            BinaryPrimitives.WriteInt32LittleEndian(descriptor[12..], offset);
            descriptor[16] = (byte)fields[i].Length;
            descriptor[17] = (byte)fields[i].Decimals;
            descriptor[18] = fields[i].Flags;
            offset += fields[i].Length;
        }
        header[32 + 32 * fields.Count] = 0x0D;
        header[headerLength] = 0x1A; // Fin de archivo: todavía no hay registros.
        File.WriteAllBytes(path, header);

        if (hasMemo)
        {
            var memo = new byte[MemoHeaderLength];
            BinaryPrimitives.WriteUInt32BigEndian(memo, MemoHeaderLength / MemoBlockSize);
            BinaryPrimitives.WriteUInt16BigEndian(memo.AsSpan(6), MemoBlockSize);
            File.WriteAllBytes(Path.ChangeExtension(path, ".fpt"), memo);
        }
    }

    /// <summary>
    /// Abre la tabla para agregar registros. Las cadenas se graban con la página que declara
    /// la tabla y, si no declara ninguna conocida, con <paramref name="codePage"/>.
    /// </summary>
    public static DbfTableWriter OpenForAppend(string path, int codePage)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        FileStream? memo = null;
        try
        {
            var header = DbfHeader.Read(stream);
            if (header.DataFields.Any(f => f.Type is 'M' or 'W' or 'G'))
            {
                var memoPath = DbfPaths.Companion(path, ".fpt")
                    ?? throw new InvalidDataException($"Falta el archivo de memos de {Path.GetFileName(path)}.");
                memo = new FileStream(memoPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }
            return new DbfTableWriter(stream, memo, header, DbfCodePage.For(header.CodePageMark, codePage));
        }
        catch
        {
            memo?.Dispose();
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Agrega un registro con los valores de <paramref name="fields"/>, en el mismo orden.
    /// El registro se arma entero antes de grabarlo: un valor que no cabe no deja nada escrito
    /// en la tabla.
    /// </summary>
    public void Append(object?[] row, List<DbfField> fields)
    {
        var record = new byte[Header.RecordLength];
        record.AsSpan().Fill((byte)' ');
        if (Header.NullFlags is { } nullFlags)
            record.AsSpan(nullFlags.Offset, nullFlags.Length).Clear();

        for (var i = 0; i < fields.Count; i++)
        {
            var field = fields[i];
            var data = record.AsSpan(field.Offset, field.Length);
            if (row[i] is null)
            {
                if (field.Type is not ('C' or 'N' or 'F' or 'D' or 'L'))
                    data.Clear();
                if (field.NullBit is { } bit && Header.NullFlags is { } flags)
                    record[flags.Offset + bit / 8] |= (byte)(1 << bit % 8);
                continue;
            }
            Encode(field, row[i]!, data);
        }

        _stream.Write(record);
        Header.RecordCount++;
    }

    /// <summary>Deja firmes los registros agregados: cuenta, fecha, marca de fin y memo.</summary>
    public void Commit()
    {
        _stream.WriteByte(0x1A);
        _stream.SetLength(_stream.Position);
        var head = new byte[8];
        _stream.Position = 0;
        _stream.ReadExactly(head);
        Stamp(head);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(4), Header.RecordCount);
        _stream.Position = 0;
        _stream.Write(head);
        _stream.Flush();

        if (_memo is not null)
        {
            Span<byte> next = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(next, _nextBlock);
            _memo.Position = 0;
            _memo.Write(next);
            _memo.Flush();
        }
        _committed = true;
    }

    /// <summary>Sin <see cref="Commit"/>, la tabla y el memo vuelven a como estaban al abrirlos.</summary>
    public void Dispose()
    {
        if (!_committed)
        {
            _stream.SetLength(_length);
            _stream.Position = _length;
            _stream.WriteByte(0x1A);
            _memo?.SetLength(_memoLength);
        }
        _memo?.Dispose();
        _stream.Dispose();
    }

    private void Encode(DbfField field, object value, Span<byte> data)
    {
        var culture = CultureInfo.InvariantCulture;
        switch (field.Type)
        {
            case 'C':
                var text = _encoding.GetBytes(Convert.ToString(value, culture) ?? string.Empty);
                if (text.Length > data.Length)
                    throw new InvalidOperationException($"El valor no cabe en el campo {field.Name} ({field.Length} caracteres).");
                text.CopyTo(data);
                break;
            case 'N' or 'F':
                var number = Convert.ToDecimal(value, culture).ToString("F" + field.Decimals, culture);
                if (number.Length > data.Length)
                    throw new InvalidOperationException($"El número {number} no cabe en el campo {field.Name} (N({field.Length},{field.Decimals})).");
                Encoding.ASCII.GetBytes(number.PadLeft(data.Length), data);
                break;
            case 'D':
                Encoding.ASCII.GetBytes(Convert.ToDateTime(value, culture).ToString("yyyyMMdd", culture), data);
                break;
            case 'L':
                data[0] = Convert.ToBoolean(value, culture) ? (byte)'T' : (byte)'F';
                break;
            case 'I' or '+':
                BinaryPrimitives.WriteInt32LittleEndian(data, Convert.ToInt32(value, culture));
                break;
            case 'B':
                BinaryPrimitives.WriteDoubleLittleEndian(data, Convert.ToDouble(value, culture));
                break;
            case 'Y':
                BinaryPrimitives.WriteInt64LittleEndian(data, decimal.ToInt64(Math.Round(Convert.ToDecimal(value, culture) * 10000m)));
                break;
            case 'T':
                var instant = Convert.ToDateTime(value, culture);
                BinaryPrimitives.WriteInt32LittleEndian(data, DbfValueReader.JulianDay(instant));
                BinaryPrimitives.WriteInt32LittleEndian(data[4..], (int)(instant.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond));
                break;
            case 'M' or 'W' or 'G':
                BinaryPrimitives.WriteInt32LittleEndian(data, WriteMemo(value));
                break;
            default:
                throw new InvalidOperationException($"No se pueden escribir campos de tipo {field.Type} ({field.Name}).");
        }
    }

    /// <summary>
    /// Graba el memo en el siguiente bloque libre y devuelve su número. Un texto vacío
    /// también ocupa un bloque, para que se lea vacío y no nulo.
    /// </summary>
    private int WriteMemo(object value)
    {
        var memo = _memo ?? throw new InvalidOperationException("La tabla no tiene archivo de memos.");
        var bytes = value as byte[] ?? _encoding.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        var block = _nextBlock;
        var buffer = new byte[(8 + bytes.Length + _blockSize - 1) / _blockSize * _blockSize];
        // Tipo 1 es texto y 0 binario; después, la longitud. Ambos en big endian.
        BinaryPrimitives.WriteInt32BigEndian(buffer, value is byte[] ? 0 : 1);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(4), bytes.Length);
        bytes.CopyTo(buffer, 8);
        memo.Position = (long)block * _blockSize;
        memo.Write(buffer);
        _nextBlock += (uint)(buffer.Length / _blockSize);
        return (int)block;
    }

    /// <summary>Fecha de la última actualización en los bytes 1 a 3 (año desde 1900).</summary>
    private static void Stamp(Span<byte> header)
    {
        var today = DateTime.Today;
        header[1] = (byte)(today.Year - 1900);
        header[2] = (byte)today.Month;
        header[3] = (byte)today.Day;
    }
}
