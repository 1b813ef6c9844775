using ValsaRo.Abstractions;
using System.Buffers;
using System.Buffers.Binary;
using System.Data.Common;
using System.Globalization;
using System.IO.Hashing;
using System.Text;
using ValsaRo.Core.Data;
using ValsaRo.Core.Mapping;

namespace ValsaRo.Core.Validation;

/// <summary>
/// Accumulator of the multiset of rows in a canonical representation. Each row contributes a
/// 128-bit XXH3 combined with other rows through a 128-bit sum (two words, carrying): contents are
/// compared order-independently and the digest preserves row multiplicity — unlike an XOR
/// accumulator, which cancels identical rows — without sorting. Fingerprint, not a cryptographic
/// proof: useful for deciding whether a table's contents moved between engines; the row count
/// backs it up.
/// </summary>
public sealed class RowChecksum
{
    /// <summary>
    /// One hasher serves every row; the Reset after each row keeps one row's bytes out of the next
    /// row's hash.
    /// </summary>
    private readonly XxHash128 _hasher = new();
    /// <summary>
    /// UInt128 addition wraps modulo 2^128, so overflow is harmless and the sum stays independent
    /// of row order.
    /// </summary>
    private UInt128 _sum;

    public long Count { get; private set; }

    /// <summary>32 hexadecimal characters.</summary>
    public string Value => _sum.ToString("X32", CultureInfo.InvariantCulture);

    /// <remarks>
    /// The canonical type of each column only decides whether a CHAR value's fixed-width padding
    /// is trimmed; every other value is tagged by its CLR type.
    /// </remarks>
    public void Add(object[] values, IReadOnlyList<ColumnModel> columns)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(columns);

        // Driven by columns.Count: values needs at least that many entries, and any extra trailing
        // values are ignored.
        for (var i = 0; i < columns.Count; i++) AppendValue(values[i], columns[i].Type);

        // Example: rows A, B, A sum to h(A)+h(B)+h(A), whereas XOR would leave only h(B).
        var rowHash = _hasher.GetCurrentHashAsUInt128();
        _hasher.Reset();
        _sum += rowHash;
        Count++;
    }

    private void AppendValue(object value, CanonicalType type)
    {
        // One tag byte plus up to 16 payload bytes; only the GUID case uses all 17.
        Span<byte> number = stackalloc byte[1 + 16];

        // Every case starts with its own tag byte, so identical payload bytes from different types
        // (bool true versus int 1) hash apart.
        switch (value)
        {
            case DBNull:
                number[0] = 0;
                _hasher.Append(number[..1]);
                break;
            case bool flag:
                number[0] = 1;
                number[1] = flag ? (byte)1 : (byte)0;
                _hasher.Append(number[..2]);
                break;

            // Integers of any width compare by their value.
            case short or int or long:
                number[0] = 2;
                // short 5, int 5 and long 5 all become tag 2 followed by the same eight bytes.
                BinaryPrimitives.WriteInt64LittleEndian(number[1..], Convert.ToInt64(value, CultureInfo.InvariantCulture));
                _hasher.Append(number[..9]);
                break;

            // The general "G29" form keeps full precision without trailing zeros — an engine's DECIMAL arrives scale-normalized (1.50), the peer's FLOAT prints as 1.5.
            case decimal d:
                // Text rather than raw bits, because a decimal's scale is part of its bits: 1.50m
                // and 1.5m differ in bits but both print as "1.5".
                AppendTagged(3, d.ToString("G29", CultureInfo.InvariantCulture));
                break;

            case float or double:
                number[0] = 4;
                // float is widened to double, so it matches a double only when the values are
                // exactly equal (0.1f widens to 0.100000001…, not 0.1).
                BinaryPrimitives.WriteDoubleLittleEndian(number[1..], Convert.ToDouble(value, CultureInfo.InvariantCulture));
                _hasher.Append(number[..9]);
                break;

            // CHAR's fixed-width pad is storage, not content: 'A' and 'A   ' must match across engines that pad and ones that don't.
            case string s:
                // Only spaces are trimmed, and only for Char columns; trailing spaces in any other
                // string column still count.
                AppendTagged(5, type == CanonicalType.FixedString ? s.TrimEnd(' ') : s);
                break;

            // Microsecond precision: finer ticks are dropped so that engines keeping more precision don't cause a false mismatch.
            case DateTime dateTime:
                number[0] = 6;
                BinaryPrimitives.WriteInt64LittleEndian(number[1..], Micro(dateTime.Ticks)); _hasher.Append(number[..9]);
                break;
            case TimeSpan timeSpan:
                number[0] = 7;
                BinaryPrimitives.WriteInt64LittleEndian(number[1..], Micro(timeSpan.Ticks)); _hasher.Append(number[..9]);
                break;
            case DateTimeOffset offset:
                // TIMESTAMPTZ keeps only the instant; without normalizing, the same instant with two offsets checksummed apart.
                number[0] = 8;
                // UtcTicks: 10:00+02:00 and 08:00+00:00 give the same value.
                BinaryPrimitives.WriteInt64LittleEndian(number[1..], Micro(offset.UtcTicks));
                _hasher.Append(number[..9]);
                break;

            case byte[] bytes:
                {
                    number[0] = 9;
                    // The length prefix keeps column boundaries: without it, [1,2] then [3] would
                    // hash the same as [1] then [2,3].
                    BinaryPrimitives.WriteInt32LittleEndian(number[1..], bytes.Length);
                    _hasher.Append(number[..5]);

                    _hasher.Append(bytes);
                }
                break;
            case Guid guid:
                // The GUID contributes its 16 raw bytes.
                number[0] = 10;
                // A Guid always writes exactly 16 bytes, so it fits the slice after the tag.
                guid.TryWriteBytes(number[1..]);
                _hasher.Append(number[..17]);
                break;

            default:
                // Any other type is hashed as its invariant text under tag 11; a null ToString
                // result counts as empty text.
                AppendTagged(11, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                break;
        }
    }

    /// <summary>
    /// Ticks are 100 ns (10 per microsecond): 12_345_678 becomes 12_345_670. Negative values
    /// truncate toward zero.
    /// </summary>
    private static long Micro(long ticks) => ticks - (ticks % TimeSpan.TicksPerMicrosecond);

    private void AppendTagged(byte tag, string text)
    {
        Span<byte> header = stackalloc byte[1 + 4];
        // GetMaxByteCount bounds the encoded size, so the buffer is always large enough; the pool
        // may return a larger one, hence the explicit length.
        var bytes = ArrayPool<byte>.Shared.Rent(Encoding.UTF8.GetMaxByteCount(text.Length));
        try
        {
            var length = Encoding.UTF8.GetBytes(text.AsSpan(), bytes);
            header[0] = tag;
            // Same length prefix as for byte arrays, so adjacent strings can't merge into one.
            BinaryPrimitives.WriteInt32LittleEndian(header[1..], length);
            _hasher.Append(header);
            _hasher.Append(bytes.AsSpan(0, length));
        }
        finally { ArrayPool<byte>.Shared.Return(bytes); }
    }
}

/// <summary>Validación de la migración de una tabla: recuentos y checksum de contenido origen ↔ destino.</summary>
public static class TableValidator
{
    /// <summary>Checksum del contenido origen tal como quedó tras la conversión (mismo filtro <c>Where</c> que la migración).</summary>
    public static async Task<RowChecksum> ComputeSourceAsync(IRowReader reader, TableMapping mapping,
            ITypeMapper targetTypes, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(mapping);

        var converter = new RowConverter(mapping, targetTypes);
        var checksum = new RowChecksum();
        var raw = new object[mapping.Source.Columns.Count];
        // Both buffers are reused for every row; Add consumes them before the next read overwrites
        // them.
        var converted = new object[mapping.Target.Columns.Count];

        await using var data = await reader.OpenAsync(mapping.Source, mapping.Where, ct);
        while (await data.ReadAsync(ct))
        {
            data.GetValues(raw);
            // Rows that fail conversion are left out of both Count and the checksum.
            if (converter.TryConvert(raw, converted, out _)) checksum.Add(converted, mapping.Target.Columns);
        }
        return checksum;
    }

    /// <summary>
    /// Checksum of the target content, each value normalized through <see cref="ValueConverter"/>
    /// to the canonical type of its column.
    /// </summary>
    public static async Task<RowChecksum> ComputeTargetAsync(IRowReader reader, TableModel target, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(target);

        var checksum = new RowChecksum();
        var raw = new object[target.Columns.Count];
        var normalized = new object[target.Columns.Count];

        // No filter on the target: every row in the table is counted.
        await using var data = await reader.OpenAsync(target, null, ct);
        while (await data.ReadAsync(ct))
        {
            data.GetValues(raw);
            // Normalizing to each column's canonical type lets target values hash like the
            // converted source values.
            for (var i = 0; i < raw.Length; i++) normalized[i] = ValueConverter.Convert(raw[i], target.Columns[i].Type);
            checksum.Add(normalized, target.Columns);
        }
        return checksum;
    }
}
