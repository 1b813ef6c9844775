/*
 * Wraps a forward-only reader so that each Read copies the current row into a buffer, passes every
 * non-null cell through a per-column transform, and then serves all value accessors from that
 * buffer instead of the inner reader. Read and ReadAsync advance the inner reader first and then
 * call Load, so accessors hold meaningful data only after one of them returns true. Names,
 * ordinals and data type names still come from the inner reader, while field types go through the
 * type mapper. Typed getters convert the buffered object using invariant culture.
 */
namespace ValsaRo.Abstractions.Helpers;

using System.Data.Common;

/// <summary>
/// Copies each row out of an inner reader once, runs a value transform over every non-null cell,
/// and serves all accessors from the materialized row. A reader is forward-only, so reading twice
/// out of it is what fetched every value twice per source row; doing the transform here means it
/// also runs exactly once no matter how the bulk writer consumes the values.
/// </summary>
public sealed class RowTransformingDataReader : DbDataReader
{
    private readonly DbDataReader _inner;
    private readonly Func<int, object, object> _transform;
    private readonly Func<int, Type, Type> _mapType;
    /// <summary>
    /// One buffer is reused for every row and sized once from the inner FieldCount, so the column
    /// count is fixed at construction and each Read overwrites the previous row's values.
    /// </summary>
    private readonly object[] _row;

    public RowTransformingDataReader(DbDataReader inner, Func<int, object, object> transform, Func<int, Type, Type> mapType)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _transform = transform ?? throw new ArgumentNullException(nameof(transform));
        _mapType = mapType ?? throw new ArgumentNullException(nameof(mapType));
        _row = new object[inner.FieldCount];
    }

    public override int FieldCount => _row.Length;
    public override int Depth => _inner.Depth;
    public override bool HasRows => _inner.HasRows;
    public override bool IsClosed => _inner.IsClosed;
    public override int RecordsAffected => _inner.RecordsAffected;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read()
    {
        if (!_inner.Read())
            return false;
        Load();
        return true;
    }

    public override async Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        if (!await _inner.ReadAsync(cancellationToken))
            return false;
        Load();
        return true;
    }

    /// <summary>
    /// Returns false without consulting the inner reader, so only the current result set is ever
    /// exposed.
    /// </summary>
    public override bool NextResult() => false;
    public override void Close() => _inner.Close();

    protected override void Dispose(bool disposing)
    {
        // Disposing the wrapper also disposes the inner reader, so whoever creates this wrapper
        // hands over ownership of that reader.
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }

    public override object GetValue(int ordinal) => _row[ordinal];

    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        int copied = Math.Min(values.Length, _row.Length);
        Array.Copy(_row, values, copied);
        return copied;
    }

    /// <summary>
    /// Checks the buffer, not the inner reader, so a cell whose transform returned null, which Load
    /// stores as DBNull, reports true here.
    /// </summary>
    public override bool IsDBNull(int ordinal) => _row[ordinal] is DBNull;
    public override string GetName(int ordinal) => _inner.GetName(ordinal);
    public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
    /// <summary>
    /// The inner type is passed through _mapType, so consumers see exactly what the mapper returns
    /// for each ordinal.
    /// </summary>
    public override Type GetFieldType(int ordinal) => _mapType(ordinal, _inner.GetFieldType(ordinal));
    public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override byte GetByte(int ordinal) => Convert.ToByte(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override char GetChar(int ordinal) => Convert.ToChar(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override double GetDouble(int ordinal) => Convert.ToDouble(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override float GetFloat(int ordinal) => Convert.ToSingle(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// A stored Guid is returned as it is; any other value is formatted as invariant text and
    /// parsed.
    /// </summary>
    public override Guid GetGuid(int ordinal) => _row[ordinal] is Guid g ? g : Guid.Parse(Convert.ToString(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture)!);
    public override short GetInt16(int ordinal) => Convert.ToInt16(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override int GetInt32(int ordinal) => Convert.ToInt32(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override long GetInt64(int ordinal) => Convert.ToInt64(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture);
    public override string GetString(int ordinal) => Convert.ToString(_row[ordinal], System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        // The cast requires the buffered cell to be a byte array; a DBNull or a value of another
        // type throws.
        var bytes = (byte[])_row[ordinal];
        // A null buffer asks for the total length, following the DbDataReader convention.
        if (buffer is null)
            return bytes.Length;
        // For a 10-byte value with dataOffset 8 and length 4, this copies min(4, 2) = 2 bytes; an
        // offset at or past the end yields a count of 0 or less, and the method returns 0.
        int copied = (int)Math.Min(length, bytes.Length - dataOffset);
        if (copied <= 0)
            return 0;
        Array.Copy(bytes, dataOffset, buffer, bufferOffset, copied);
        return copied;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        // Reads through GetString, so a cell that is not a string is first converted to its
        // invariant text, and a null conversion becomes an empty string.
        var value = GetString(ordinal);
        if (buffer is null)
            return value.Length;
        int copied = (int)Math.Min(length, value.Length - dataOffset);
        if (copied <= 0)
            return 0;
        value.AsSpan((int)dataOffset, copied).CopyTo(buffer.AsSpan(bufferOffset));
        return copied;
    }

    public override System.Collections.IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    private void Load()
    {
        for (int i = 0; i < _row.Length; i++)
        {
            // Each inner value is fetched exactly once per row; DBNull is kept without calling the
            // transform, and a null transform result is stored as DBNull.Value.
            var value = _inner.GetValue(i);
            _row[i] = value is DBNull ? value : _transform(i, value) ?? DBNull.Value;
        }
    }
}
