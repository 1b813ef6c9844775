using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Nombres validos en DBF y emparejamiento de los campos de una tabla con los nombres de
/// las columnas, por el nombre o por su forma normalizada.
/// </summary>
internal static class DbfNames
{
    /// <summary>
    /// Nombre valido de campo a partir del de origen: sin acentos, en mayusculas, con
    /// <c>_</c> en lugar de lo que no sea letra o cifra, empezando por letra y de diez
    /// caracteres como mucho. <c>Código</c> da <c>CODIGO</c>.
    /// </summary>
    public static string Field(string name)
    {
        // Accents are removed before upper-casing, so "Código" becomes "CODIGO". Other non-ASCII
        // letters become '_'.
        string folded = RemoveAccents(name).ToUpperInvariant();
        var sb = new StringBuilder(folded.Length);
        foreach (char c in folded)
            sb.Append(c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' ? c : '_');
        string guarded = sb.ToString();
        // A name that is empty or starts with a digit or '_' gets a "C" prefix, so "1er" becomes
        // "C1ER".
        if (guarded.Length == 0 || !(guarded[0] is >= 'A' and <= 'Z'))
            guarded = "C" + guarded;
        // The cut to ten characters comes after the prefix. Two long names that share their first
        // ten characters give the same field name.
        return guarded.Length <= 10 ? guarded : guarded[..10];
    }

    /// <summary>Nombre de fichero apto para una tabla, conservando su forma como valor.</summary>
    public static string FileName(string table)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        // Windows-reserved characters are replaced even where the platform's invalid list is
        // shorter, so file names stay the same on every system.
        string safe = new(table.Select(c =>
            invalid.Contains(c) || c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|'
                ? '_' : c).ToArray());
        // Trailing dots and spaces are removed. A name left empty becomes "tabla".
        return safe.Trim().TrimEnd('.') is { Length: > 0 } ok ? ok : "tabla";
    }

    /// <summary>
    /// Campo de la tabla que corresponde al nombre de la definición. Busca primero por el
    /// nombre, sin distinguir mayúsculas, y a falta de eso por su forma normalizada.
    /// </summary>
    public static DbfField? Match(IEnumerable<DbfField> fields, string column)
        => fields.FirstOrDefault(f => string.Equals(f.Name, column, StringComparison.OrdinalIgnoreCase))
           ?? fields.FirstOrDefault(f => string.Equals(f.Name, Field(column), StringComparison.OrdinalIgnoreCase));

    /// <summary>Letras sin acento ni cedilla, para <strong>componer</strong> un nombre.</summary>
    private static string RemoveAccents(string text)
    {
        string normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (char c in normalized)
        {
            // FormD splits an accented letter into its base letter plus non-spacing marks.
            // Dropping the marks turns "ç" into "c".
            if (CharUnicodeInfo.GetUnicodeCategory(c) is not UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
