using System.Buffers.Binary;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Encabezado de una tabla DBF estándar: el bloque fijo de 32 bytes,
/// los registros de campo y el terminador. Es la definición del archivo, leída
/// de una sola vez al abrirlo.
/// </summary>
internal sealed class DbfHeader
{
    /// <summary>
    /// Identifica el formato. Distingue, entre otras, las variantes de
    /// Visual FoxPro (<c>0x30</c>, <c>0x31</c>, <c>0x32</c>) de las de
    /// dBase 7 (<c>0x04</c>, <c>0x8C</c>).
    /// </summary>
    public byte Version { get; init; }

    /// <summary>Cantidad de registros declarada en el encabezado.</summary>
    public uint RecordCount { get; set; }

    /// <summary>Longitud total del encabezado; los datos comienzan en ese offset.</summary>
    public int HeaderLength { get; init; }

    /// <summary>
    /// Longitud de cada registro de datos, incluido su byte de marca
    /// (espacio o registro borrado).
    /// </summary>
    public int RecordLength { get; init; }

    /// <summary>Flags de la tabla (offset 28).</summary>
    public byte TableFlags { get; init; }

    /// <summary>
    /// Marca de página de códigos (offset 29): qué encoding se usó al
    /// grabar las cadenas.
    /// </summary>
    public byte CodePageMark { get; init; }

    /// <summary>
    /// Campos definidos, en orden de grabación, incluidos los de sistema
    /// (<c>_NullFlags</c>, columnas internas) que producen las tablas
    /// nullable de Visual FoxPro.
    /// </summary>
    public required IReadOnlyList<DbfField> Fields { get; init; }

    /// <summary>Campo en el que están empacados los bits del registro, o <c>null</c> si no hay campos nullable.</summary>
    public DbfField? NullFlags => Fields.FirstOrDefault(f => f.Type == '0');

    /// <summary>Campos que producen columnas: los de sistema quedan afuera.</summary>
    public IEnumerable<DbfField> DataFields => Fields.Where(f => !f.IsSystem);

    /// <summary>
    /// La variante Visual FoxPro (<c>0x30</c>, <c>0x31</c>, <c>0x32</c>).
    /// </summary>
    public bool IsVisualFoxPro => Version is 0x30 or 0x31 or 0x32;

    /// <summary>
    /// La variante dBase 7 (<c>0x04</c>, <c>0x8C</c>), que cambia el
    /// descriptor de campo y el formato de los enteros.
    /// </summary>
    public bool IsDbase7 => Version is 0x04 or 0x8C;

    /// <summary>
    /// Lee el encabezado a partir de la posición actual. Deja el stream apoyado al
    /// comienzo de los datos.
    /// </summary>
    public static DbfHeader Read(Stream stream)
    {
        Span<byte> head = stackalloc byte[32];
        stream.ReadExactly(head);

        var version = head[0];
        var recordCount = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(head[8..]);
        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(head[10..]);

        // The header must hold the 32-byte block plus at least the terminator byte. A record must
        // hold at least its deletion mark. Smaller values would give an empty or negative field
        // area.
        if (headerLength < 32 + 1 || recordLength < 1)
        {
            throw new InvalidDataException("El archivo no tiene un encabezado DBF válido.");
        }

        // Everything up to HeaderLength is consumed here. This leaves the stream at the first
        // record, as the summary promises.
        var fieldBytes = new byte[headerLength - 32];
        stream.ReadExactly(fieldBytes);

        var isDbase7 = version is 0x04 or 0x8C;

        // Descriptor de campo: nombre en ASCII terminado en cero y, de ahí en
        // más, los campos fijos. dBase 7 usa nombres de 32 bytes y descriptores
        // de 48; el resto, 11 y 32.
        var nameLength = isDbase7 ? 32 : 11;
        var descriptorLength = isDbase7 ? 48 : 32;
        var typeOffset = isDbase7 ? 32 : 11;

        var fields = new List<DbfField>();
        var offset = 1; // El byte 0 de cada registro es la marca de borrado.

        // In dBase 7 the descriptors start 36 bytes into this area, which is offset 68 in the
        // file. A trailing fragment shorter than one descriptor is ignored.
        for (var pos = isDbase7 ? 36 : 0; pos + descriptorLength <= fieldBytes.Length; pos += descriptorLength)
        {
            var descriptor = fieldBytes.AsSpan(pos, descriptorLength);
            if (descriptor[0] == 0x0D)
            {
                break; // El terminador marca el fin de la lista de campos.
            }

            var nameField = descriptor[..nameLength];
            var terminator = nameField.IndexOf((byte)0);
            // A name that fills its whole width has no zero byte, so the full width is used.
            var name = System.Text.Encoding.ASCII.GetString(terminator < 0 ? nameField : nameField[..terminator]).Trim();

            var type = (char)descriptor[typeOffset];
            // En dBase 7 el ancho y los decimales siguen al tipo; en el resto
            // están en los offsets 16 y 17.
            int length = isDbase7 ? descriptor[typeOffset + 1] : descriptor[16];
            int decimals = isDbase7 ? descriptor[typeOffset + 2] : descriptor[17];
            var flags = isDbase7 ? (byte)0 : descriptor[18];

            // Fuera de Visual FoxPro y dBase 7, las cadenas largas guardan el
            // byte alto de su longitud en el lugar de los decimales.
            var stringHighBytes =
                !isDbase7 && version is not 0x30 and not 0x31 and not 0x32;
            // For example, length byte 44 with decimals byte 1 gives a 300-byte field with no
            // decimals.
            if (type == 'C' && stringHighBytes && decimals > 0)
            {
                length += decimals * 256;
                decimals = 0;
            }

            fields.Add(new DbfField(name, type, offset, length, decimals, flags));
            // Offsets accumulate in descriptor order, so the first field starts at 1 and each
            // field follows the previous one with no gaps.
            offset += length;
        }

        // Los campos tienen que caber dentro del largo de registro declarado.
        if (offset > recordLength)
        {
            throw new InvalidDataException("Los campos del encabezado DBF exceden la longitud de registro.");
        }

        // Bits are numbered before the capacity check, because the check needs the highest
        // assigned bit.
        var assigned = AssignNullBits(fields);
        if (assigned.FirstOrDefault(f => f.Type == '0') is { } nullFlags)
        {
            // A 1-byte _NullFlags holds bits 0 to 7. Bit 8 would fall in the byte after the field,
            // inside another column.
            var capacity = nullFlags.Length * 8;
            if (assigned.Any(f => f.NullBit >= capacity || f.VarLengthBit >= capacity))
            {
                throw new InvalidDataException("El campo _NullFlags del encabezado DBF es demasiado corto.");
            }
        }

        return new DbfHeader
        {
            Version = version,
            RecordCount = recordCount,
            HeaderLength = headerLength,
            RecordLength = recordLength,
            TableFlags = head[28],
            CodePageMark = head[29],
            Fields = assigned,
        };
    }

    /// <summary>
    /// Numera los bits de nulo y de longitud variable dentro de <c>_NullFlags</c>.
    /// Los campos nullable, y los de longitud variable, toman posiciones de un
    /// mismo contador en el orden de los campos: son bits empacados, no campos
    /// propios.
    /// </summary>
    internal static IReadOnlyList<DbfField> AssignNullBits(IReadOnlyList<DbfField> fields)
    {
        // Without a '0' field the list is returned as is, so no bits are assigned here.
        if (!fields.Any(f => f.Type == '0'))
        {
            return fields;
        }

        var bit = 0;
        var numbered = new List<DbfField>(fields.Count);
        foreach (var field in fields)
        {
            // System fields, _NullFlags included, consume no bit positions.
            if (field.IsSystem)
            {
                numbered.Add(field);
                continue;
            }

            // The varying-length bit is taken before the null bit of the same field. A nullable
            // 'V' gets bits 0 and 1, and a following nullable 'C' gets bit 2.
            var varBit = field.Type is 'Q' or 'V' ? bit++ : (int?)null;
            var nullBit = field.IsNullable ? bit++ : (int?)null;
            numbered.Add(field with { VarLengthBit = varBit, NullBit = nullBit });
        }

        return numbered;
    }
}
