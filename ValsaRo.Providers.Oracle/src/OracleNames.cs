namespace ValsaRo.Providers.Oracle;

/// <summary>Nombres de esquema (dueño) tal como los guarda el diccionario de Oracle.</summary>
internal static class OracleNames
{
    /// <summary>
    /// An unquoted owner is trimmed and folded to upper case, as Oracle stores it: " scott "
    /// gives SCOTT. A quoted "…" form keeps its inner text verbatim, with doubled quotes undone.
    /// </summary>
    public static string Normalize(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        string trimmed = name.Trim();
        // The length check stops a lone " from counting as both quotes.
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            return trimmed[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
        }
        return trimmed.ToUpperInvariant();
    }
}
