using System;
using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Conversión entre los tipos de dBASE y FoxPro y los canónicos del motor.
///
/// <para>
/// Al <strong>escribir</strong>, el tamaño y los decimales son la <strong>definición</strong>
/// de la columna: los numéricos van a <c>N</c> con las posiciones que pidan mientras quepan,
/// y los textos sin longitud o demasiado largos van a la memo (<c>M</c>).
/// </para>
/// </summary>
public sealed class DbfTypeMapper : ITypeMapper
{
    /// <summary>
    /// N or F with no decimals maps by width: up to 4 is Int16, up to 9 is Int32, up to 18 is
    /// Int64, and wider is Decimal with precision capped at 38. With decimals, one position is
    /// taken by the point: N(5,2) gives Decimal(4,2).
    /// </summary>
    public ColumnModel ToCanonical(NativeColumnInfo native)
    {
        ArgumentNullException.ThrowIfNull(native, nameof(native));
        // The upper-cased text is also stored as the column's native type, so "n(5,2)" and
        // "N(5,2)" give the same model.
        string text = native.NativeType.Trim().ToUpperInvariant();
        (char type, int length, int decimals) = Parse(text);

        (CanonicalType Type, int? Length, int? Precision, int? Scale) mapped = type switch
        {
            'C' or 'V' => (CanonicalType.String, length, null, null),
            'F' or 'N' when decimals == 0 => length <= 4 ? (CanonicalType.Int16, null, null, null)
                : length <= 9 ? (CanonicalType.Int32, null, null, null)
                : length <= 18 ? (CanonicalType.Int64, null, null, null)
                : (CanonicalType.Decimal, null, Math.Min(length, 38), 0),
            'F' or 'N' => (CanonicalType.Decimal, null, Math.Clamp(length - 1, decimals, 38), decimals),
            '+' or 'I' => (CanonicalType.Int32, null, null, null),
            'Y' => (CanonicalType.Decimal, null, 19, 4),
            'B' when text.Contains("MEMO", StringComparison.Ordinal) => (CanonicalType.Binary, null, null, null),
            'B' or 'O' => (CanonicalType.Double, null, null, null),
            'D' => (CanonicalType.Date, null, null, null),
            '@' or 'T' => (CanonicalType.DateTime, null, null, 3),
            'L' => (CanonicalType.Boolean, null, null, null),
            'M' when text.Contains("BINARIO", StringComparison.Ordinal) => (CanonicalType.Binary, null, null, null),
            'M' => (CanonicalType.Text, null, null, null),
            'Q' => (CanonicalType.Binary, length, null, null),
            _ => (CanonicalType.Binary, null, null, null)
        };

        return new ColumnModel(native.Name, mapped.Type, mapped.Length, mapped.Precision, mapped.Scale,
            native.Nullable, native.IsIdentity, native.DefaultExpression, text, native.Comment);
    }

    public string ToNative(ColumnModel c)
    {
        (char type, int width, int decimals) = Spec(c);
        var culture = CultureInfo.InvariantCulture;
        // Only C and N carry a size. Every other type is written as its bare letter.
        return type switch
        {
            'C' => string.Format(culture, "C({0})", width),
            'N' => string.Format(culture, "N({0},{1})", width, decimals),
            _ => type.ToString()
        };
    }

    /// <summary>Tipo <c>type</c> de dBASE, anchura y decimales para la columna canónica.</summary>
    internal static (char Type, int Length, int Decimals) Spec(ColumnModel c)
    {
        ArgumentNullException.ThrowIfNull(c, nameof(c));
        // Int16 and Int32 both become the 4-byte I. Text goes to C only for lengths 1 to 254, and
        // any other text goes to the memo. Time becomes C(16) when it has fractional seconds and
        // C(8) when it does not.
        return c.Type switch
        {
            CanonicalType.Boolean => ('L', 1, 0),
            CanonicalType.Int16 or CanonicalType.Int32 => ('I', 4, 0),
            CanonicalType.Int64 => ('N', 20, 0),
            CanonicalType.Decimal => DecimalSpec(c.Precision ?? 18, c.Scale ?? 0),
            CanonicalType.Single or CanonicalType.Double => ('B', 8, 0),
            CanonicalType.String or CanonicalType.FixedString when c.Length is > 0 and <= 254 =>
                ('C', c.Length.Value, 0),
            CanonicalType.Date => ('D', 8, 0),
            CanonicalType.DateTime or CanonicalType.DateTimeOffset => ('T', 8, 0),
            CanonicalType.Time => ('C', c.Scale is > 0 ? 16 : 8, 0),
            CanonicalType.Guid => ('C', 36, 0),
            CanonicalType.Binary => ('W', 4, 0),
            _ => ('M', 4, 0)   // texto sin longitud o fuera de rango y el resto: a la memo
        };
    }

    /// <summary>
    /// Decimal: <c>N</c> si cabe en 20 posiciones con el signo y el punto; si no, moneda de
    /// FoxPro cuando la precisión y los decimales lo permiten, y si tampoco, <c>N</c> de 20
    /// posiciones con nueve decimales como mucho.
    /// </summary>
    private static (char Type, int Length, int Decimals) DecimalSpec(int precision, int scale)
    {
        // Scale is clamped to 0..18 before any width is worked out.
        scale = Math.Clamp(scale, 0, 18);
        // Width is the digits, plus one for the point when there are decimals, plus one for the
        // sign. Decimal(18,2) gives 18+1+1=20, which is N(20,2). Decimal(19,4) gives 21, so it
        // moves on to Y.
        int integral = precision + (scale > 0 ? 1 : 0) + 1;   // + el signo
        if (integral <= 20)
            return ('N', Math.Max(integral, 2), scale);
        if (scale <= 4 && precision <= 19)
            return ('Y', 8, 0);               // moneda FoxPro: 19 dígitos, 4 decimales
        // Anything wider is held to 20 positions and at most 9 decimals, so Decimal(30,12) becomes
        // N(20,9).
        return ('N', 20, Math.Min(scale, 9));
    }

    /// <summary>
    /// Tipo y, entre paréntesis, la longitud y los decimales. <c>C(50)</c>, <c>N(5,2)</c>,
    /// <c>B(MEMO)</c>.
    /// </summary>
    internal static (char Type, int Length, int Decimals) Parse(string native)
    {
        // Empty text is treated as C with no length.
        char type = native.Length > 0 ? native[0] : 'C';
        int open = native.IndexOf('(', StringComparison.Ordinal);
        int close = native.IndexOf(')', StringComparison.Ordinal);
        // With no parentheses, or with them in the wrong order, length and decimals are both 0.
        if (open < 0 || close <= open)
            return (type, 0, 0);
        string[] parts = native[(open + 1)..close].Split(',', StringSplitOptions.TrimEntries);
        // NumberStyles.None rejects signs, so "MEMO" or "-5" give 0.
        int length = parts.Length > 0 && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int l) ? l : 0;
        int decimals = parts.Length > 1 && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int d) ? d : 0;
        return (type, length, decimals);
    }

    /// <summary>Descripción nativa de un campo, para informar al leer.</summary>
    internal static string Describe(DbfField field, bool visualFoxPro) => field.Type switch
    {
        'C' or 'V' or 'Q' => string.Format(CultureInfo.InvariantCulture, "{0}({1})", field.Type, field.Length),
        'F' or 'N' => string.Format(CultureInfo.InvariantCulture, "{0}({1},{2})", field.Type, field.Length, field.Decimals),
        'B' when !visualFoxPro => "B(MEMO)",
        'M' when field.IsBinary => "M(BINARIO)",
        _ => field.Type.ToString()
    };
}
