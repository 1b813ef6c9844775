using System.Text;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Resuelve la página de códigos de una tabla DBF a partir de la marca
/// numérica que trae el encabezado.
/// </summary>
internal static class DbfCodePage
{
    // Marcas de página de códigos del encabezado y la página que les corresponde.
    private static readonly Dictionary<byte, int> Marks = new()
    {
        [0x01] = 437,
        [0x02] = 850,
        [0x03] = 1252,
        [0x04] = 10000, // MacRoman
        [0x57] = 1252, // Windows ANSI
        [0x58] = 1252,
        [0x59] = 1252,
        [0x64] = 852,
        [0x65] = 866,
        [0x66] = 865,
        [0x67] = 861,
        [0x6A] = 737,
        [0x6B] = 857,
        [0x78] = 950, // Chino tradicional (Big5)
        [0x79] = 949, // Coreano (CP949)
        [0x7A] = 936, // Chino simplificado (GBK)
        [0x7B] = 932, // Japonés (Shift JIS)
        [0x7C] = 874, // Tailandés
        [0x7D] = 1255, // Hebreo
        [0x7E] = 1256, // Árabe
        [0xC8] = 1250, // Europa central
        [0xC9] = 1251, // Cirílico
        [0xCA] = 1254, // Turco
        [0xCB] = 1253, // Griego
    };

    /// <summary>
    /// The provider must be registered before any GetEncoding call. The built-in .NET encodings do
    /// not include pages such as 437, 850 or 1252.
    /// </summary>
    static DbfCodePage() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Encoding a usar: el de la marca que trae el archivo, y si no es
    /// conocida, el de respaldo indicado, o Windows-1252.
    /// </summary>
    public static Encoding For(byte mark, int? fallback)
    {
        // An unknown mark uses the fallback, and 1252 when there is none. A known mark always wins
        // over the fallback.
        return Encoding.GetEncoding(Marks.TryGetValue(mark, out var page) ? page : fallback ?? 1252);
    }

    /// <summary>
    /// Marca que corresponde a una página de códigos, o cero si no hay
    /// ninguna.
    /// </summary>
    public static byte MarkFor(int codePage) =>
        codePage switch
        {
            1252 => 0x03,
            850 => 0x02,
            437 => 0x01,
            _ => Marks.FirstOrDefault(p => p.Value == codePage).Key,
        };

    /// <summary>
    /// Skips the mark table entirely. Calling it still runs the static constructor, so code-page
    /// encodings are available.
    /// </summary>
    public static Encoding Get(int codePage) => Encoding.GetEncoding(codePage);
}
