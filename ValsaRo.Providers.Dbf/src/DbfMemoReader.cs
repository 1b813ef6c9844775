using System.Buffers.Binary;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Lee los archivos de memo asociados a una tabla: el <c>.DBT</c> de dBase y
/// el <c>.FPT</c> de Visual FoxPro.
/// Solo lectura; los escribe <see cref="DbfTableWriter"/>.
/// </summary>
internal sealed class DbfMemoReader : IDisposable
{
    private readonly FileStream _stream;
    private readonly bool _fpt;
    private readonly int _blockSize;

    private DbfMemoReader(FileStream stream, bool fpt, int blockSize)
    {
        _stream = stream;
        _fpt = fpt;
        _blockSize = blockSize;
    }

    /// <summary>
    /// Abre el memo asociado a la tabla (<c>.fpt</c> o <c>.dbt</c>), o
    /// <c>null</c> si no hay ninguno.
    /// </summary>
    public static DbfMemoReader? Open(string dbfPath)
    {
        var path = DbfPaths.Companion(dbfPath, ".fpt") ?? DbfPaths.Companion(dbfPath, ".dbt");
        if (path is null)
        {
            return null;
        }

        // The memo is shared for writing, like the table, so another program that has it open does
        // not block the read.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024);
        Span<byte> head = stackalloc byte[24];
        // A short memo file returns fewer bytes. The checks below then fall back to default block
        // sizes.
        var read = stream.Read(head);

        bool fpt;
        if (path.EndsWith(".fpt", StringComparison.OrdinalIgnoreCase))
        {
            fpt = true;
            // El tamaño de bloque va en los bytes 6 y 7, en big endian; si
            // falta o vale cero, se usa 64.
            var size = read >= 8 ? BinaryPrimitives.ReadUInt16BigEndian(head[6..]) : 64;
            return new DbfMemoReader(stream, fpt, size == 0 ? 64 : size);
        }

        fpt = false;
        long blocks = read >= 22 ? BinaryPrimitives.ReadUInt16LittleEndian(head[20..]) : 512;
        // El tamaño de bloque va en los bytes 20 y 21; si vale cero o es
        // desmedido, se usa 512.
        if (blocks > 32768 || blocks == 0)
        {
            blocks = 512;
        }

        // The size is capped at 32768, so the cast to int keeps the value.
        return new DbfMemoReader(stream, fpt, (int)blocks);
    }

    /// <summary>
    /// Lee lo que hay detrás de un puntero de memo: cero, el valor que viene en
    /// los registros cuando el memo está vacío, es <c>null</c>, no vacío.
    /// </summary>
    public byte[]? Read(long block)
    {
        if (block <= 0)
        {
            return null;
        }

        // The multiplication is done in long. With 64-byte blocks, block 3 starts at offset 192.
        var position = block * _blockSize;
        // A pointer past the end of the file gives null, not an error.
        if (position >= _stream.Length)
        {
            return null;
        }

        _stream.Position = position;
        Span<byte> prefix = stackalloc byte[8];
        if (_stream.Read(prefix) < 8)
        {
            return null;
        }

        if (_fpt)
        {
            // Tipo en los primeros cuatro bytes y longitud en los cuatro
            // siguientes, en big endian.
            var length = BinaryPrimitives.ReadInt32BigEndian(prefix[4..]);
            return ReadBytes(length);
        }

        // Un bloque que empieza con FF FF 08 00 trae la longitud, con esos
        // ocho bytes incluidos; si no, el texto se lee hasta la marca 0x1A.
        if (prefix[0] == 0xff && prefix[1] == 0xff && prefix[2] == 0x08 && prefix[3] == 0x00)
        {
            // The stored length includes the 8-byte prefix. A value of 32 yields 24 data bytes.
            return ReadBytes(BinaryPrimitives.ReadInt32LittleEndian(prefix[4..]) - 8);
        }

        // Without the length prefix, the first 8 bytes are text. Reading restarts at the block
        // start so they are kept.
        _stream.Position = position;
        var memo = new List<byte>();
        int value;
        // The end of the file also ends the memo, even when there is no 0x1A mark.
        while ((value = _stream.ReadByte()) >= 0 && value != 0x1A)
        {
            memo.Add((byte)value);
        }

        return memo.ToArray();
    }

    /// <summary>Lee hasta <paramref name="length"/> bytes desde la posición actual; una longitud no positiva da un arreglo vacío.</summary>
    private byte[] ReadBytes(int length)
    {
        if (length <= 0)
        {
            return [];
        }

        // The length is clipped to what remains in the file. A truncated memo returns partial data
        // instead of throwing.
        length = (int)Math.Min(length, _stream.Length - _stream.Position);
        var data = new byte[length];
        _stream.ReadExactly(data);
        return data;
    }

    public void Dispose() => _stream.Dispose();
}
