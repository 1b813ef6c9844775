using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Convierte los bytes crudos de un campo en el valor que le corresponde según
/// su tipo. Las cadenas necesitan el encoding de la tabla; los memos, el lector
/// de memos.
/// </summary>
internal sealed class DbfValueReader
{
    // DateTime de Visual FoxPro: dos enteros de 4 bytes con el día juliano y la
    // hora en milisegundos. JulianDayOf1970 es el día juliano del 1/1/1970.
    private static readonly DateTime JulianBase = new(1970, 1, 1);
    /// <summary>
    /// Julian day 2440589 is read as 2 January 1970.
    /// </summary>
    private const int JulianDayOf1970 = 2440588;

    private readonly DbfHeader _header;
    private readonly Encoding _encoding;
    private readonly DbfMemoReader? _memo;
    private readonly bool _trimText;

    public DbfValueReader(DbfHeader header, Encoding encoding, DbfMemoReader? memo, bool trimText)
    {
        _header = header;
        _encoding = encoding;
        _memo = memo;
        _trimText = trimText;
    }

    /// <summary>
    /// Valor del campo para un registro.
    /// </summary>
    public object? Read(ReadOnlySpan<byte> record, DbfField field)
    {
        // Los flags de nulo van empacados en el campo `_NullFlags` del registro,
        // un bit por campo nullable; el bit asignado a este campo indica si es nulo.
        if (field.NullBit is { } bit && IsBitSet(record, bit))
        {
            // The null bit wins over whatever bytes the field holds.
            return null;
        }

        // The slice throws if the field extends past the record. The header guarantees it does
        // not.
        var data = record.Slice(field.Offset, field.Length);
        return field.Type switch
        {
            'C' => Text(data),
            // Los campos de longitud variable con su bit puesto guardan el
            // largo efectivo en el último byte del campo.
            'V' => Text(data[..VarLength(record, field, data)]),
            'Q' => data[..VarLength(record, field, data)].ToArray(),
            'F' or 'N' => Number(data, field),
            'D' => Date(data),
            'L' => data[0] switch
            {
                (byte)'T' or (byte)'t' or (byte)'Y' or (byte)'y' => true,
                (byte)'F' or (byte)'f' or (byte)'N' or (byte)'n' => false,
                _ => null,
            },
            '+' or 'I' => _header.IsDbase7
                ? Dbase7Int(data)
                : BinaryPrimitives.ReadInt32LittleEndian(data),
            'Y' => (decimal)BinaryPrimitives.ReadInt64LittleEndian(data) / 10000m,
            'T' => DateTimeValue(data),
            'O' => Dbase7Double(data),
            // En Visual FoxPro 'B' es un double de ocho bytes; en el resto, un
            // puntero a memo.
            'B' when _header.IsVisualFoxPro => BinaryPrimitives.ReadDoubleLittleEndian(data),
            'M' when !field.IsBinary => MemoText(data),
            'B' or 'M' or 'G' or 'P' or 'W' => MemoBytes(data),
            _ => null,
        };
    }

    /// <summary>
    /// El tipo CLR que devuelve <see cref="Read"/> para un campo. El tipo del
    /// esquema lo decide la definición, no el primer valor leído, de modo que
    /// una tabla que abre con filas nulas o vacías lo conserva igual.
    /// </summary>
    public Type ClrType(DbfField field) => field.Type switch
    {
        'C' or 'V' => typeof(string),
        'M' when !field.IsBinary => typeof(string),
        'F' or 'N' or 'Y' => typeof(decimal),
        'D' or 'T' => typeof(DateTime),
        'L' => typeof(bool),
        '+' or 'I' => typeof(int),
        'O' => typeof(double),
        // 'B' es un double solo en Visual FoxPro; ver Read.
        'B' when _header.IsVisualFoxPro => typeof(double),
        _ => typeof(byte[]),
    };

    /// <summary>
    /// Indica si está puesto un bit del campo <c>_NullFlags</c>, contado desde
    /// el primer byte de ese campo.
    /// </summary>
    internal static bool IsBitSet(ReadOnlySpan<byte> record, DbfField nullFlags, int bit) =>
        (record[nullFlags.Offset + bit / 8] & (1 << bit % 8)) != 0;

    /// <summary>
    /// A table without _NullFlags never reports a bit as set.
    /// </summary>
    private bool IsBitSet(ReadOnlySpan<byte> record, int bit) =>
        _header.NullFlags is { } nullFlags && IsBitSet(record, nullFlags, bit);

    private int VarLength(ReadOnlySpan<byte> record, DbfField field, ReadOnlySpan<byte> data) =>
        field.VarLengthBit is { } bit && IsBitSet(record, bit)
            ? Math.Min(data[^1], data.Length - 1)
            : data.Length;

    /// <summary>
    /// Texto del campo, cortado en el primer nulo y, si así se pidió, sin los
    /// espacios finales.
    /// </summary>
    private string Text(ReadOnlySpan<byte> data)
    {
        var value = _encoding.GetString(data);
        // Decoding happens before the NUL cut, so a multibyte encoding sees the whole field.
        var terminator = value.IndexOf('\0');
        if (terminator >= 0)
        {
            value = value[..terminator];
        }

        return _trimText ? value.TrimEnd(' ') : value;
    }

    private static decimal? Number(ReadOnlySpan<byte> data, DbfField field)
    {
        // A comma decimal separator is accepted. "12,50" reads as 12.50.
        var value = Encoding.ASCII.GetString(data).Trim().Replace(',', '.');
        if (value.Length == 0 || value.All(static c => c is '*' or '-' or '.'))
        {
            // Relleno por desborde, o signo y punto decimal sin dígitos.
            return null;
        }

        if (!decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            // Any other unparseable text aborts the read instead of becoming null.
            throw new FormatException($"El campo {field.Name} trae un número inválido: «{value}».");
        }

        return number;
    }

    private static DateTime? Date(ReadOnlySpan<byte> data)
    {
        var value = Encoding.ASCII.GetString(data).Trim();
        // A blank or all-zero date is null. A date that does not exist, such as 20230231, is null
        // too.
        if (value.Length == 0 || value.All(static c => c == '0'))
        {
            return null;
        }

        return DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var date)
            ? date
            : null;
    }

    private static DateTime? DateTimeValue(ReadOnlySpan<byte> data)
    {
        var julian = BinaryPrimitives.ReadInt32LittleEndian(data);
        var milliseconds = BinaryPrimitives.ReadInt32LittleEndian(data[4..]);
        if (julian <= 0)
        {
            // Tanto los enteros en cero como los negativos quedan como nulo.
            return null;
        }

        // The whole days are added first, then the time of day. Julian 2440589 with 3600000 ms
        // gives 2 January 1970 01:00.
        return JulianBase.AddDays(julian - JulianDayOf1970).AddMilliseconds(milliseconds);
    }

    /// <summary>Día juliano de la fecha que se graba en el campo DateTime de FoxPro.</summary>
    internal static int JulianDay(DateTime value) =>
        JulianDayOf1970 + (int)(value.Date - JulianBase).TotalDays;

    /// <summary>Entero de dbase 7: big endian con el bit de signo invertido.</summary>
    private static int Dbase7Int(ReadOnlySpan<byte> data)
    {
        Span<byte> buffer = stackalloc byte[4];
        data[..4].CopyTo(buffer);
        // Flipping the top bit makes stored 0x80000001 read as 1 and 0x7FFFFFFF read as -1.
        buffer[0] ^= 0x80;
        return BinaryPrimitives.ReadInt32BigEndian(buffer);
    }

    /// <summary>Doble de dbase 7: big endian; los positivos llevan el bit de signo invertido y los negativos, todos los bits invertidos.</summary>
    private static double Dbase7Double(ReadOnlySpan<byte> data)
    {
        Span<byte> buffer = stackalloc byte[8];
        data[..8].CopyTo(buffer);
        // A stored high bit marks a positive value. Otherwise every bit is inverted to recover the
        // negative.
        if ((buffer[0] & 0x80) != 0)
        {
            buffer[0] ^= 0x80;
        }
        else
        {
            for (var i = 0; i < 8; i++)
            {
                buffer[i] = (byte)~buffer[i];
            }
        }

        return BinaryPrimitives.ReadDoubleBigEndian(buffer);
    }

    /// <summary>
    /// Puntero a un memo. Si el campo mide cuatro bytes es un entero little
    /// endian; si no, un número escrito como texto.
    /// </summary>
    private long Pointer(ReadOnlySpan<byte> data)
    {
        if (data.Length == 4)
        {
            return BinaryPrimitives.ReadInt32LittleEndian(data);
        }

        // Padded text such as "        12" gives block 12. Text that does not parse gives 0, which
        // the memo reader returns as null.
        return long.TryParse(Encoding.ASCII.GetString(data).Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var pointer) ? pointer : 0;
    }

    private string? MemoText(ReadOnlySpan<byte> data)
    {
        // With no memo file, every memo field is null.
        var raw = _memo?.Read(Pointer(data));
        if (raw is null)
        {
            return null;
        }

        var value = _encoding.GetString(raw);
        // The memo text is cut at the first 0x1A, which can remain in data read by length.
        var terminator = value.IndexOf('\u001a');
        return terminator < 0 ? value : value[..terminator];
    }

    private byte[]? MemoBytes(ReadOnlySpan<byte> data) => _memo?.Read(Pointer(data));
}
