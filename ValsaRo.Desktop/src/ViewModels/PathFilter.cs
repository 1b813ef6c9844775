using System;
using System.Collections.Generic;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

// Los conectores piden los caminos como el diálogo de Windows de toda la
// vida: "Access|*.accdb;*.mdb".
//
// `folder` al principio de la cadena permite elegir una CARPETA. "folder"
// a secas pide solo la carpeta; "folder+Nombre|patrón" deja elegir la
// carpeta o un archivo que case con el patrón.
public sealed record PathFilter(bool AllowsFolder, bool AllowsFile, string Description, IReadOnlyList<string> Patterns)
{
    public static PathFilter Parse(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
        {
            // An empty filter allows any file, with no patterns.
            return new PathFilter(false, true, L.T("Archivos"), Array.Empty<string>());
        }

        var text = filter.Trim();
        var folder = false;
        // This is a prefix match in any casing, so "Folder+Access|*.mdb" also allows folders.
        if (text.StartsWith("folder", StringComparison.OrdinalIgnoreCase))
        {
            folder = true;
            // "folder+Access|*.accdb" leaves "Access|*.accdb".
            text = text["folder".Length..].TrimStart('+');
            // Nada más: la carpeta entera, sin nombre de filtro detrás.
            if (text.Length == 0)
            {
                return new PathFilter(true, false, string.Empty, Array.Empty<string>());
            }
        }

        var bar = text.IndexOf('|', StringComparison.Ordinal);
        var description = bar >= 0 ? text[..bar] : L.T("Archivos");
        // With no bar, the whole text is the pattern list: "*.csv; *.txt" gives "*.csv" and
        // "*.txt" with the default description.
        var patterns = (bar >= 0 ? text[(bar + 1)..] : text)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return new PathFilter(folder, true, description, patterns);
    }
}
