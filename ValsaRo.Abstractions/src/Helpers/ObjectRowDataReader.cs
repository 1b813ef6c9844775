/*
 * Exposes rows already held in memory as object arrays through the DbDataReader API, so code that
 * consumes a reader can take them as input. Column names and types are fixed at construction and
 * must match in count. Read advances a single enumerator and keeps the current array, and every
 * getter reads from that array by ordinal. Typed getters convert with the invariant culture, and
 * missing or null cells come back as DBNull. Close disposes the enumerator and the optional owner
 * exactly once, and Dispose goes through Close.
 */
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace ValsaRo.Abstractions.Helpers;

/// <summary>
/// <see cref="DbDataReader"/> sobre un enumerable de arrays de valores que el
/// llamador ya materializó en memoria.
/// </summary>
public sealed class ObjectRowDataReader : DbDataReader
{
    private readonly IReadOnlyList<string> _names;
    private readonly IReadOnlyList<Type> _types;
    private readonly IEnumerator<object?[]> _rows;
    /// <summary>
    /// Optional object whose disposal is tied to this reader's Close; null means there is nothing
    /// extra to release.
    /// </summary>
    private readonly IDisposable? _owner;
    private bool _closed;
    /// <summary>
    /// Starts as an empty array, so GetValue before the first Read yields DBNull instead of
    /// throwing.
    /// </summary>
    private object?[] _current = [];

    public ObjectRowDataReader(
        IReadOnlyList<string> names,
        IReadOnlyList<Type> types,
        IEnumerable<object?[]> rows,
        IDisposable? owner = null)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(rows);
        // One type per name is required because FieldCount comes from names, while GetFieldType
        // indexes types by the same ordinal.
        if (names.Count != types.Count)
        {
            throw new ArgumentException("Debe haber un tipo por columna.", nameof(types));
        }

        _names = names;
        _types = types;
        _rows = rows.GetEnumerator();
        _owner = owner;
    }

    public override int FieldCount => _names.Count;
    public override int Depth => 0;
    /// <summary>
    /// Reports true without inspecting the enumerator, even when rows is empty.
    /// </summary>
    public override bool HasRows => true;
    public override bool IsClosed => _closed;
    public override int RecordsAffected => -1;

    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read()
    {
        // Once the reader is closed, Read returns false without touching the disposed enumerator.
        if (_closed || !_rows.MoveNext())
        {
            return false;
        }

        // The array is referenced, not copied, so the caller's array itself becomes the current
        // row.
        _current = _rows.Current;
        return true;
    }

    public override Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        // Cancellation is checked once before the read, and the read itself runs synchronously
        // because the rows are already in memory.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Read());
    }

    public override bool NextResult() => false;

    public override void Close()
    {
        // This guard makes Close idempotent, so a Dispose after Close does not dispose the
        // enumerator or owner a second time.
        if (_closed)
        {
            return;
        }

        _closed = true;
        _rows.Dispose();
        _owner?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Close();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Both an ordinal past the end of a short row and a null cell map to DBNull; a negative
    /// ordinal still throws from the array index.
    /// </summary>
    public override object GetValue(int ordinal) =>
        ordinal < _current.Length ? _current[ordinal] ?? DBNull.Value : DBNull.Value;

    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Copies at most FieldCount values; for example, a 2-slot array on a 3-column reader
        // receives 2 values and 2 is returned.
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
        {
            values[i] = GetValue(i);
        }
        return count;
    }

    public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;

    public override string GetName(int ordinal) => _names[ordinal];

    /// <summary>
    /// Linear, case-insensitive search; when names are duplicated, the first match wins.
    /// </summary>
    public override int GetOrdinal(string name)
    {
        for (var i = 0; i < _names.Count; i++)
        {
            if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        throw new IndexOutOfRangeException($"No existe la columna '{name}'.");
    }

    public override Type GetFieldType(int ordinal) => _types[ordinal];

    /// <summary>
    /// Returns the CLR type name, such as Int32, not a database type name.
    /// </summary>
    public override string GetDataTypeName(int ordinal) => _types[ordinal].Name;

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override char GetChar(int ordinal) => Convert.ToChar(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
    /// <summary>
    /// Guid values pass through unchanged; any other value is parsed from its invariant string
    /// form.
    /// </summary>
    public override Guid GetGuid(int ordinal) =>
        GetValue(ordinal) is Guid value ? value : Guid.Parse(GetString(ordinal));
    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
    /// <summary>
    /// A DBNull cell yields an empty string rather than null.
    /// </summary>
    public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        // The cell must hold a byte array; DBNull or any other type makes this cast throw.
        var source = (byte[])GetValue(ordinal);
        if (buffer is null)
        {
            return source.Length;
        }
        // Copies min(length, remaining bytes): a 10-byte value read at offset 8 with length 4
        // copies 2 bytes, and an offset at or past the end copies nothing.
        var available = (int)Math.Min(length, source.Length - dataOffset);
        if (available <= 0)
        {
            return 0;
        }
        Array.Copy(source, dataOffset, buffer, bufferOffset, available);
        return available;
    }

    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        // Works on the string conversion, so a non-string cell is read as its invariant text.
        var source = GetString(ordinal);
        if (buffer is null)
        {
            return source.Length;
        }
        var available = (int)Math.Min(length, source.Length - dataOffset);
        if (available <= 0)
        {
            return 0;
        }
        source.CopyTo((int)dataOffset, buffer, bufferOffset, available);
        return available;
    }

    /// <summary>
    /// Passing closeReader false keeps the reader open after enumeration ends.
    /// </summary>
    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);
}
