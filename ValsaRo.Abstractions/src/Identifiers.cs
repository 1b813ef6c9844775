using System.Globalization;

namespace ValsaRo.Abstractions;

/// <summary>
/// Ajusta identificadores (nombres de tabla o columna) a un límite de caracteres sin
/// que dos nombres distintos acaben iguales. Se usa al generar los archivos de migración
/// y en la destinación nativa: una columna Oracle de más de 30 caracteres no cabe, y si
/// se acorta solamente con Substring dos columnas parecidas pueden colisionar.
/// </summary>
public static class Identifiers
{
    /// <summary>
    /// Devuelve el identificador ajustado a <paramref name="maxLength"/> caracteres.
    /// Los que ya caben se devuelven sin tocar. Debe ser determinista: se calcula a la
    /// vez al crear la tabla y al leer/escribir sus datos.
    /// </summary>
    public static string Fit(string name, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Zero or a negative limit means no limit.
        if (maxLength <= 0 || name.Length <= maxLength) return name;

        if (maxLength < 16)                       // sitio insuficiente para el sufijo; con
            return name[..maxLength];             // una construcción simple basta

        var suffix = StableHash(name).ToString("X8", CultureInfo.InvariantCulture); // 8 caracteres
        // Keeps maxLength - 9 characters to leave room for "_" and the 8 hex digits. For example,
        // a 40-character name with maxLength 30 becomes its first 21 characters plus "_" and the
        // hash.
        return $"{name.AsSpan(0, maxLength - 9)}_{suffix}";                         // nombre + "_" + hash
    }

    /// <summary>
    /// Hash FNV-1a de 32 bits, independiente del proceso. <c>string.GetHashCode()</c> no
    /// vale porque .NET lo aleatoriza en cada ejecución y los sufijos se guardarían mal.
    /// </summary>
    private static uint StableHash(string value)
    {
        const uint OffsetBasis = 0x811C9DC5;
        const uint Prime = 0x01000193;

        var hash = OffsetBasis;
        foreach (var c in value)
        {
            // The multiplication must wrap modulo 2^32 even if the project enables checked
            // arithmetic.
            unchecked
            {
                hash ^= c;
                hash *= Prime;
            }
        }
        return hash;
    }
}
