using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Lectura de una carpeta de tablas DBF (<c>.dbf</c>): una <strong>tabla por fichero</strong>.
/// La seleccion de tablas en los perfiles sale de los nombres de los ficheros, de modo que
/// <c>stringPattern: CLI_*</c> o una lista explicita funcionan como en el resto de orígenes.
/// <para>
/// La cadena de conexion admite, sola o con <c>path</c>, la ruta a una carpeta o a un
/// fichero DBF concreto. Ademas se reconocen
/// <c>codePage=850</c>, <c>includeDeleted=true</c> y <c>trimText=false</c>.
/// </para>
/// </summary>
internal sealed record DbfSource(
    string Folder,
    string? SingleFile,
    int? CodePage,
    bool IncludeDeleted,
    bool TrimText)
{
    public const string SchemaLabel = "dbf";

    public static DbfSource From(ConnectionSettings s)
    {
        string raw = s.Get("ConnectionString");
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            // A value containing '=' is read as key=value pairs. Without one, the whole string is
            // the path.
            if (raw.Contains('=', StringComparison.Ordinal))
            {
                var builder = new DbConnectionStringBuilder { ConnectionString = raw };
                foreach (string k in builder.Keys)
                    parsed[k] = Convert.ToString(builder[k], System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                parsed["path"] = raw;
            }
        }

        // A value in the settings wins over the connection string. Having no path in either
        // throws.
        string pathKey = Single("path", s, parsed) ??
            throw new ArgumentException("Falta la carpeta de las tablas DBF.");
        // Surrounding spaces and double quotes are stripped before resolving, so a quoted Windows
        // path still works. Relative paths resolve against the current directory.
        string full = Path.GetFullPath(pathKey.Trim().Trim('"'));
        // A path ending in .dbf means a single table, and its directory becomes Folder. Any other
        // path is taken as the folder.
        string? singleFile = full.EndsWith(".dbf", StringComparison.OrdinalIgnoreCase) ? full : null;

        // "850" and "437" must start the value, but "1252" may appear anywhere, so "Windows-1252"
        // gives 1252. Any other value leaves the code page unset.
        string? cp = (Single("codePage", s, parsed) ?? string.Empty).Trim();
        int? codePage =
            cp.StartsWith("850", StringComparison.Ordinal) ? 850 :
            cp.StartsWith("437", StringComparison.Ordinal) ? 437 :
            cp.Contains("1252", StringComparison.Ordinal) ? 1252 : null;

        return new DbfSource(
            singleFile is null ? full : (Path.GetDirectoryName(singleFile) ?? "."),
            singleFile,
            codePage,
            Flag("includeDeleted", false, s, parsed),
            Flag("trimText", true, s, parsed));
    }

    /// <summary>Ficheros tabla a considerar, en orden estable y sin distinguir mayúsculas.</summary>
    public IReadOnlyList<string> Files()
    {
        // Single-file mode never lists the folder. If that file is missing, the list is empty.
        if (SingleFile is not null)
            return File.Exists(SingleFile) ? [SingleFile] : [];
        if (!Directory.Exists(Folder))
            return new List<string>();
        // The extension check and the sort both ignore case, so the order does not depend on the
        // file system.
        return Directory.EnumerateFiles(Folder)
            .Where(f => string.Equals(Path.GetExtension(f), ".dbf", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Fichero que corresponde a una tabla por su nombre, sin distinguir mayúsculas.</summary>
    public string FileFor(string table)
    {
        if (SingleFile is not null &&
            string.Equals(Path.GetFileNameWithoutExtension(SingleFile), table, StringComparison.OrdinalIgnoreCase))
        {
            return SingleFile;
        }
        // A table with no file gets a new path built from its sanitised name, which is the file it
        // would be written to.
        return Files().FirstOrDefault(f => string.Equals(
                   Path.GetFileNameWithoutExtension(f), table, StringComparison.OrdinalIgnoreCase)) ??
               Path.Combine(Folder, DbfNames.FileName(table) + ".dbf");
    }

    /// <summary>Página de códigos con la que se escribe: la fijada, o Windows-1252 por defecto.</summary>
    public int WriteCodePage => CodePage ?? 1252;

    /// <summary>Valor de la clave: primero el que llega en <see cref="ConnectionSettings"/> y, si falta, el de la cadena de conexión.</summary>
    private static string? Single(string key, ConnectionSettings s, Dictionary<string, string> parsed)
    {
        // An empty setting counts as missing, so the connection string value is used.
        string? value = s.Get(key);
        return !string.IsNullOrEmpty(value) ? value : parsed.GetValueOrDefault(key);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. A missing or unrecognised value gives the
    /// fallback and does not throw.
    /// </summary>
    private static bool Flag(
        string key, bool fallback, ConnectionSettings s, Dictionary<string, string> parsed)
        => Single(key, s, parsed)?.Trim().ToLowerInvariant() switch
        {
            "true" or "si" or "sí" or "yes" or "1" => true,
            "no" or "false" or "0" => false,
            _ => fallback
        };
}
