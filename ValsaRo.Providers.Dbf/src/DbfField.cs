namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Campo de una tabla tal como lo declara el encabezado: nombre, tipo, posición
/// dentro del registro, ancho, decimales y flags de Visual FoxPro.
/// </summary>
internal sealed record DbfField(string Name, char Type, int Offset, int Length, int Decimals, byte Flags)
{
    /// <summary>Bit de nulo dentro de <c>_NullFlags</c>, si el campo es nullable.</summary>
    public int? NullBit { get; init; }

    /// <summary>Bit de longitud variable dentro de <c>_NullFlags</c> (campos <c>V</c> y <c>Q</c>).</summary>
    public int? VarLengthBit { get; init; }

    /// <summary>Campo de sistema (<c>_NullFlags</c> o columna oculta): no es una columna.</summary>
    public bool IsSystem => Type == '0' || (Flags & 0x01) != 0;

    /// <summary>Admite nulos (flag 0x02).</summary>
    public bool IsNullable => (Flags & 0x02) != 0;

    /// <summary>Binario, sin conversión de página de códigos (flag 0x04).</summary>
    public bool IsBinary => (Flags & 0x04) != 0;
}
