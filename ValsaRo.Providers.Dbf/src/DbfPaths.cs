namespace ValsaRo.Providers.Dbf;

/// <summary>
/// Ubica los archivos que acompañan a una tabla, como el memo, dentro
/// del mismo directorio. En Linux el sistema de archivos distingue las
/// mayúsculas, así que una tabla bajada desde Windows puede traer el memo
/// grabado con otra grafía que el nombre de la tabla.
/// </summary>
internal static class DbfPaths
{
    /// <summary>
    /// Archivo del directorio cuyo nombre coincide con el de la tabla y con
    /// la extensión dada, sin importar la grafía, o <c>null</c> si no
    /// hay ninguno.
    /// </summary>
    public static string? Companion(string dbfPath, string extension)
    {
        // The exact spelling is tried first, so the directory is enumerated only when it is
        // missing.
        var exact = Path.ChangeExtension(dbfPath, extension);
        if (File.Exists(exact))
        {
            return exact;
        }

        var directory = Path.GetDirectoryName(dbfPath) is { Length: > 0 } dir ? dir : ".";
        var name = Path.GetFileNameWithoutExtension(dbfPath);
        if (!Directory.Exists(directory))
        {
            return null;
        }

        // If several files differ only in case, the first one enumerated wins. The extension
        // comparison includes the dot.
        return Directory
            .EnumerateFiles(directory)
            .FirstOrDefault(f =>
                string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Path.GetExtension(f), extension, StringComparison.OrdinalIgnoreCase));
    }
}
