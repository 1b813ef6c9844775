namespace ValsaRo.Abstractions.Helpers;

using System.Data;
using System.Data.Common;

/// <summary>
/// Applies a per-cell value transform over an inner reader: every non-null value read from the
/// inner reader passes through the transform before the consumer sees it; nulls pass through
/// untouched. Forward-only. Used by the import to down-convert provider-native booleans and
/// date/times to the canonical shape the shared DDL declares.
/// </summary>
public sealed class ValueMappingDataReader : DbDataReader
{
    private readonly IDataReader _inner;
    private readonly Func<int, object, object> _map;
    private readonly Func<int, Type, Type> _mapType;

    /// <param name="map">Transform for a non-null value at a column ordinal; the returned value
    /// is what every accessor reports for that cell.</param>
    /// <param name="mapType">Reported type for a column ordinal, given the inner reader's own
    /// type for it — must be truthful about what <paramref name="map"/> yields.</param>
    public ValueMappingDataReader(IDataReader inner, Func<int, object, object> map, Func<int, Type, Type> mapType)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _map = map ?? throw new ArgumentNullException(nameof(map));
        _mapType = mapType ?? throw new ArgumentNullException(nameof(mapType));
    }

    /// <summary>
    /// Nothing is buffered. Each GetValue reads the inner reader and runs map again, so map runs
    /// once per access.
    /// </summary>
    public override int FieldCount => _inner.FieldCount;
    public override int Depth => _inner.Depth;
    /// <summary>
    /// Always true, whatever the inner reader reports.
    /// </summary>
    public override bool HasRows => true;
    public override bool IsClosed => _inner.IsClosed;
    public override int RecordsAffected => _inner.RecordsAffected;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read() => _inner.Read();
    /// <summary>
    /// Reads asynchronously only when the inner reader is a DbDataReader. Otherwise the sync Read
    /// is wrapped in a completed task.
    /// </summary>
    public override Task<bool> ReadAsync(CancellationToken cancellationToken) =>
        _inner is DbDataReader dbReader ? dbReader.ReadAsync(cancellationToken) : Task.FromResult(_inner.Read());
    public override bool NextResult() => _inner.NextResult();
    public override void Close() => _inner.Close();

    public override object GetValue(int ordinal)
    {
        var value = _inner.GetValue(ordinal);
        return value is DBNull ? value : _map(ordinal, value);
    }

    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        int copied = Math.Min(values.Length, FieldCount);
        for (int i = 0; i < copied; i++)
            values[i] = GetValue(i);
        return copied;
    }

    /// <summary>
    /// This reflects the inner value only, not the result of map.
    /// </summary>
    public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
    public override string GetName(int ordinal) => _inner.GetName(ordinal);
    public override int GetOrdinal(string name) => _inner.GetOrdinal(name);
    public override Type GetFieldType(int ordinal) => _mapType(ordinal, _inner.GetFieldType(ordinal));
    public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);

    /// <summary>
    /// Direct casts: map must return the exact CLR type. For example, an int unboxed for GetInt64
    /// throws InvalidCastException.
    /// </summary>
    public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
    /// <summary>
    /// Byte and Char convert instead of casting.
    /// </summary>
    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
    public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), System.Globalization.CultureInfo.InvariantCulture);
    public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
    public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
    public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
    public override float GetFloat(int ordinal) => (float)GetValue(ordinal);
    public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
    public override short GetInt16(int ordinal) => (short)GetValue(ordinal);
    public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
    public override long GetInt64(int ordinal) => (long)GetValue(ordinal);
    public override string GetString(int ordinal) => (string)GetValue(ordinal);

    /// <summary>
    /// A null buffer returns the full length, and an offset past the end copies 0.
    /// </summary>
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        var bytes = (byte[])GetValue(ordinal);
        if (buffer is null)
            return bytes.Length;
        int copied = (int)Math.Min(length, bytes.Length - dataOffset);
        if (copied <= 0)
            return 0;
        Array.Copy(bytes, dataOffset, buffer, bufferOffset, copied);
        return copied;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        var value = (string)GetValue(ordinal);
        if (buffer is null)
            return value.Length;
        int copied = (int)Math.Min(length, value.Length - dataOffset);
        if (copied <= 0)
            return 0;
        value.AsSpan((int)dataOffset, copied).CopyTo(buffer.AsSpan(bufferOffset));
        return copied;
    }

    public override System.Collections.IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);
}
