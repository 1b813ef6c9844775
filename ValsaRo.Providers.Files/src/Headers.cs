using System.Globalization;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Files;

/// <summary>
/// Makes a file's header row into column names a table can have: blank columns get names of their own and
/// duplicates are disambiguated, so two columns read off a header are never one column under two names.
/// </summary>
internal static class Headers
{
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string> raw)
    {
        // Case is ignored, so "id" and "ID" come out as "id" and "ID_2".
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>(raw.Count);
        for (int i = 0; i < raw.Count; i++)
        {
            // A UTF-8 BOM at the start of the file ends up in the first header.
            string trimmed = raw[i].Trim().TrimStart('\uFEFF');
            // A blank header in the third position becomes "Columna3".
            string name = trimmed.Length == 0 ? "Columna" + (i + 1).ToString(CultureInfo.InvariantCulture) : trimmed;
            string unique = name;
            // Suffixes count up from 2 until free. Three "Id" give "Id", "Id_2", "Id_3", and a raw
            // "Id_2" already taken pushes the next to "Id_3".
            for (int suffix = 2; !taken.Add(unique); suffix++)
            {
                unique = name + "_" + suffix;
            }
            names.Add(unique);
        }
        return names;
    }

    /// <summary>
    /// The file's column positions for the target table's columns, matched by name. A target column the file
    /// does not have comes back as <c>-1</c> (the caller writes a blank there); the target's order is kept.
    /// </summary>
    public static int[] Positions(IReadOnlyList<string> header, IReadOnlyList<ColumnModel> columns)
    {
        // The file header goes through the same rules the schema reader used, so duplicate names
        // match the columns it produced.
        IReadOnlyList<string> normalized = Normalize(header);
        return [.. columns.Select(c =>
        {
            for (int i = 0; i < normalized.Count; i++)
            {
                if (string.Equals(normalized[i], c.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching position wins.
                    return i;
                }
            }
            return -1;
        })];
    }
}
