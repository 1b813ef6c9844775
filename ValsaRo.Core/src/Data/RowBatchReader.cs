/*
 * Holds rows read from a source in memory and replays them through the forward-only reader
 * interface that SqlBulkCopy consumes. RowBatch collects each row together with its source
 * position in two parallel lists. RowBatchReader takes a column list and a row list, moves a
 * cursor with Read, and serves values of the current row by ordinal or by case-insensitive column
 * name. Typed getters cast the stored object, so each value must already hold the exact CLR type
 * requested; bytes and chars are the exception, as they are converted.
 */
namespace ValsaRo.Core.Data;

/// <summary>Lote reutilizable de filas leídas desde el origen.</summary>
public sealed class RowBatch
{
    /// <summary>
    /// Rows and Positions are kept as two parallel lists, and Add appends to both, so index i of
    /// Positions belongs to row i of Rows.
    /// </summary>
    private readonly List<object?[]> _rows;
    private readonly List<long> _positions;

    /// <summary>
    /// Both lists are preallocated to capacity, so filling a batch up to that size does not regrow
    /// them; more rows can still be added beyond it.
    /// </summary>
    public RowBatch(int capacity)
    {
        _rows = new List<object?[]>(capacity);
        _positions = new List<long>(capacity);
    }

    public IReadOnlyList<object?[]> Rows => _rows;
    public IReadOnlyList<long> Positions => _positions;
    public int Count => _rows.Count;

    public void Add(object?[] row, long position)
    {
        _rows.Add(row);
        _positions.Add(position);
    }

    /// <summary>
    /// Empties both lists, but List keeps its allocated capacity, so the same batch can be refilled
    /// without reallocating the lists.
    /// </summary>
    public void Clear()
    {
        _rows.Clear();
        _positions.Clear();
    }
}

/// <summary>
/// Implementación mínima de DbDataReader que expone un lote de filas ya leídas en memoria
/// para que pueda reutilizarse con SqlBulkCopy.WriteToServerAsync (que solo acepta DbDataReader).
/// </summary>
/// <remarks>
/// Solo implementa la superficie que SqlBulkCopy consume de forma fiable. No es un reader
/// de propósito general y no reemplaza al DbDataReader del proveedor.
/// </remarks>
public sealed class RowBatchReader : System.Data.Common.DbDataReader
{
    private readonly IReadOnlyList<ValsaRo.Abstractions.ColumnModel> _columns;
    private readonly IReadOnlyList<object?[]> _rows;
    private int _index = -1;
    private bool _closed;

    public RowBatchReader(
        IReadOnlyList<ValsaRo.Abstractions.ColumnModel> columns,
        IReadOnlyList<object?[]> rows)
    {
        _columns = columns ?? throw new ArgumentNullException(nameof(columns));
        _rows = rows ?? throw new ArgumentNullException(nameof(rows));
    }

    /// <summary>
    /// Rows consumed so far, clamped to 0..Count. The index of -1 before the first Read gives 0,
    /// and index 2 after three reads gives 3. Read sets the index to Count at exhaustion, which
    /// gives Count rather than Count + 1.
    /// </summary>
    public int RowsRead => Math.Min(Math.Max(_index + 1, 0), _rows.Count);

    public override int FieldCount => _columns.Count;
    public override int Depth => 0;
    public override bool HasRows => _rows.Count > 0;
    public override bool IsClosed => _closed;
    public override int RecordsAffected => -1;
    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));

    /// <summary>
    /// Throws both before the first Read and after Read has returned false, because Read then parks
    /// the index at Count.
    /// </summary>
    private object?[] Current
    {
        get
        {
            if (_index < 0 || _index >= _rows.Count)
            {
                throw new InvalidOperationException("No hay una fila actual en el lote.");
            }
            return _rows[_index];
        }
    }

    /// <summary>
    /// Once the reader is closed or past the last row, Read keeps returning false. Close does not
    /// rewind the cursor, and there is no reset.
    /// </summary>
    public override bool Read()
    {
        if (_closed || _index + 1 >= _rows.Count)
        {
            _index = _rows.Count;
            return false;
        }
        _index++;
        return true;
    }

    /// <summary>
    /// Runs synchronously because the rows are already in memory; a token that is already cancelled
    /// throws before the cursor moves.
    /// </summary>
    public override Task<bool> ReadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Read());
    }

    /// <summary>
    /// Only one result set exists.
    /// </summary>
    public override bool NextResult() => false;
    public override void Close() => _closed = true;

    /// <summary>
    /// Returns the stored object as is. A null reference in the row is passed through, and IsDBNull
    /// treats only DBNull.Value as a database NULL.
    /// </summary>
    public override object GetValue(int ordinal) => Current[ordinal]!;

    public override int GetValues(object[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Copies no more values than the caller's array or the column count allows: with four
        // columns and a ten-slot array, four values are copied and 4 is returned.
        int n = Math.Min(values.Length, FieldCount);
        Array.Copy(Current, values, n);
        return n;
    }

    public override bool IsDBNull(int ordinal) => Current[ordinal] is DBNull;
    public override string GetName(int ordinal) => _columns[ordinal].Name;

    /// <summary>
    /// Linear, case-insensitive search. With duplicate names the first column wins, and an unknown
    /// name throws IndexOutOfRangeException.
    /// </summary>
    public override int GetOrdinal(string name)
    {
        for (int i = 0; i < _columns.Count; i++)
        {
            if (string.Equals(_columns[i].Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        throw new IndexOutOfRangeException($"La columna '{name}' no existe en el lote.");
    }

    public override Type GetFieldType(int ordinal) => ValueConverter.GetClrType(_columns[ordinal].Type);
    public override string GetDataTypeName(int ordinal) => _columns[ordinal].SourceNativeType;
    /// <summary>
    /// These getters are unboxing casts, so a boxed int read through GetInt64 or GetInt16 throws
    /// InvalidCastException. GetByte and GetChar go through Convert with the invariant culture and
    /// accept other convertible types.
    /// </summary>
    public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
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

    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length)
    {
        var data = (byte[])GetValue(ordinal);
        // A null buffer asks only for the total length of the value.
        if (buffer is null)
        {
            return data.Length;
        }
        // At most length items are copied starting at dataOffset: for 10 bytes, offset 8 and
        // length 5, two bytes are copied. An offset at or past the end copies nothing and returns
        // 0.
        int available = (int)Math.Min(length, data.Length - dataOffset);
        if (available <= 0)
        {
            return 0;
        }
        Array.Copy(data, dataOffset, buffer, bufferOffset, available);
        return available;
    }

    /// <summary>
    /// Uses the same chunking as GetBytes, applied to a string value.
    /// </summary>
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length)
    {
        var data = (string)GetValue(ordinal);
        if (buffer is null)
        {
            return data.Length;
        }
        int available = (int)Math.Min(length, data.Length - dataOffset);
        if (available <= 0)
        {
            return 0;
        }
        data.CopyTo((int)dataOffset, buffer, bufferOffset, available);
        return available;
    }

    /// <summary>
    /// With closeReader set to false, enumerating the rows leaves this reader open.
    /// </summary>
    public override System.Collections.IEnumerator GetEnumerator() =>
        new System.Data.Common.DbEnumerator(this, closeReader: false);
}
