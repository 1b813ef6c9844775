using System.Text;
using System.Globalization;

namespace ValsaRo.Providers.Db2i;

/// <summary>Conversion de texto DB2 for i a partir del CCSID de la columna.</summary>
public static class Ccsid
{
    // El código de páginas EBCDIC (CCSID 500 = Bélgica/Suiza, 870 = Latin-2, etc.) no
    // está en el núcleo de .NET: hace falta el proveedor CodePages.
    static Ccsid() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Descodificación a partir de octetos, sin reinterpretar el tipo subyacente.</summary>
    public static Encoding GetEncoding(int ccsid)
    {
        // Each listed CCSID maps to a code page. The 273 to 924 group is looked up as 20000 plus
        // the CCSID, so 284 becomes 20284. Any CCSID not listed throws NotSupportedException,
        // which IsSupported relies on.
        return ccsid switch
        {
            37 or 500 or 870 or 875 or >= 1140 and <= 1149 or 1026 or 1047 => Encoding.GetEncoding(ccsid),
            273 or 277 or 278 or 280 or 284 or 285 or 290 or 297 or 420 or 423 or 424 or 871 or 880 or 905 or 924
                => Encoding.GetEncoding(20000 + ccsid),
            1025 => Encoding.GetEncoding(21025),
            // UTF-16 (1200) y UCS-2 (13488) se leen como big-endian.
            1200 or 13488 => Encoding.BigEndianUnicode,
            1208 => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            _ => throw new NotSupportedException(
                string.Format(CultureInfo.InvariantCulture,
                    "El CCSID {0} no está soportado para convertir texto. Use 37, 284, 1145 u otro EBCDIC de un byte.", ccsid))
        };
    }

    public static bool IsSupported(int ccsid)
    {
        // Only NotSupportedException is caught; any other failure from GetEncoding still
        // propagates.
        try { GetEncoding(ccsid); return true; }
        catch (NotSupportedException) { return false; }
    }
}
