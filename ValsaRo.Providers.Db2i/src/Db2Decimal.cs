using System.Globalization;

namespace ValsaRo.Providers.Db2i;

/// <summary>
/// Descodificación de decimales empaquetados (packed) y zonados de DB2 for i a partir de octetos.
/// En el packed cada nibble es un dígito; el último nibble de la derecha es el signo
/// (B/D = negativo, A/C/E/F = positivo).
/// </summary>
public static class Db2Decimal
{
    /// <summary>
    /// Each byte holds two digits except the last, whose low nibble is the sign. With scale 2,
    /// bytes 0x12 0x3D give -1.23. A digit nibble above 9 or an unknown sign returns false with
    /// value 0.
    /// </summary>
    public static bool TryDecodePacked(ReadOnlySpan<byte> data, int scale, out decimal value)
    {
        value = 0m;
        if (data.IsEmpty) return false;
        var digits = new System.Text.StringBuilder(data.Length * 2);
        for (var i = 0; i < data.Length; i++)
        {
            var hi = data[i] >> 4;
            var lo = data[i] & 0x0F;
            if (hi > 9) return false;
            digits.Append((char)('0' + hi));
            if (i < data.Length - 1)
            {
                if (lo > 9) return false;
                digits.Append((char)('0' + lo));
            }
            else
            {
                if (!TrySign(lo, out var negative)) return false;
                if (negative) digits.Insert(0, '-');
            }
        }
        return TryParse(digits.ToString(), scale, out value);
    }

    /// <summary>
    /// Decimal zonado: cada octeto lleva un dígito en el nibble inferior y zona F en el superior;
    /// el signo vive en el nibble superior del último octeto (B/D = negativo, A/C/E/F = positivo).
    /// </summary>
    public static bool TryDecodeZoned(ReadOnlySpan<byte> data, int scale, out decimal value)
    {
        value = 0m;
        if (data.IsEmpty) return false;
        var digits = new System.Text.StringBuilder(data.Length + 1);
        for (var i = 0; i < data.Length; i++)
        {
            var hi = data[i] >> 4;
            var lo = data[i] & 0x0F;
            if (lo > 9) return false;
            // Only the last byte may carry a sign zone, and every earlier zone must be exactly F.
            // With scale 1, bytes 0xF1 0xF2 0xD3 give -12.3.
            if (i < data.Length - 1)
            {
                if (hi != 0x0F) return false;
            }
            else
            {
                if (!TrySign(hi, out var negative)) return false;
                if (negative) digits.Insert(0, '-');
            }
            digits.Append((char)('0' + lo));
        }
        return TryParse(digits.ToString(), scale, out value);
    }

    public static byte[]? FromHex(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        var trimmed = hex.Trim();
        // Odd length and non-hex characters both return null instead of throwing.
        if (trimmed.Length % 2 != 0) return null;
        try { return Convert.FromHexString(trimmed); }
        catch (FormatException) { return null; }
    }

    private static bool TrySign(int nibble, out bool negative)
    {
        negative = nibble == 0x0B || nibble == 0x0D;
        return nibble is 0x0C or 0x0D or 0x0F or 0x0E or 0x0A or 0x0B;
    }

    private static bool TryParse(string digits, int scale, out decimal value)
    {
        var neg = digits.StartsWith('-');
        var s = neg ? digits[1..] : digits;
        if (scale > 0)
        {
            // Padding keeps at least one integer digit, so "5" with scale 2 becomes "005" and then
            // "0.05". A scale of zero or less leaves the digits unscaled.
            s = s.PadLeft(scale + 1, '0');
            s = s[..^scale] + "." + s[^scale..];
        }
        return decimal.TryParse((neg ? "-" : "") + s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out value);
    }
}
