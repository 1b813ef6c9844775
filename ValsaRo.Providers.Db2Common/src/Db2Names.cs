using System;

namespace ValsaRo.Providers.Db2Common;

/// <summary>Names shared between the source scanner and the Db2 DDL builder.</summary>
public static class Db2Names
{
    /// <summary>DB2 folds unquoted schema identifiers to upper case, so an unquoted source schema name maps to its upper-case form.</summary>
    /// <param name="schema">The source schema name (unquoted). A case-preserving <c>"…"</c> form has its quotes stripped and its inner quotes un-doubled.</param>
    /// <returns>The target schema name the source schema is migrated into.</returns>
    public static string NormalizeSchema(string schema)
    {
        ArgumentNullException.ThrowIfNull(schema);
        string trimmed = schema.Trim();
        // The length check stops a lone " from counting as both the opening and the closing quote;
        // such input falls through and is upper-cased.
        if (trimmed.Length >= 2 && trimmed[0] == '"' && trimmed[^1] == '"')
        {
            // Case-preserving form decodes to its inner text verbatim.
            return trimmed[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal);
        }
        // The name is trimmed first, so " sales " maps to SALES.
        return trimmed.ToUpperInvariant();
    }
}
