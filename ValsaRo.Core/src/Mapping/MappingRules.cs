using ValsaRo.Abstractions;

namespace ValsaRo.Core.Mapping;

/// <summary>
/// Una regla global de tipo: casa una clase de columna (por tipo nativo normalizado, o por
/// tipo canónico) y la reinterpreta como el <see cref="TargetType"/> indicado, con los
/// parámetros opcionales. Sustituye en bloque, sin tocar columna a columna.
/// </summary>
public sealed record TypeRule(
    string? MatchNativeType = null,
    CanonicalType? MatchCanonicalType = null,
    CanonicalType? TargetType = null,
    int? Length = null,
    int? Precision = null,
    int? Scale = null)
{
    /// <summary>Comprueba si la regla casa con una columna. Una regla sin criterio no casa con ninguna.</summary>
    public bool Matches(ColumnModel source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A rule with no criterion never matches, even when it has a target type.
        if (MatchNativeType is null && MatchCanonicalType is null)
            return false;
        // Se compara por el nombre base: ignorando longitud, precisión y escala. Así
        // casa una regla escrita como `nvarchar` con columnas `nvarchar(50)`, `nvarchar(max)`.
        return (MatchNativeType is null || string.Equals(BaseNativeName(source.SourceNativeType), BaseNativeName(MatchNativeType), StringComparison.OrdinalIgnoreCase))
               && (MatchCanonicalType is null || MatchCanonicalType == source.Type);
    }

    /// <summary>Describe la regla en lenguaje natural, para pintarla en el informe.</summary>
    public string Describe()
        => $"Regla global: {MatchNativeType ?? MatchCanonicalType?.ToString()} → {TargetType?.ToString() ?? "mismo tipo"}";

    /// <summary>El nombre base de un tipo nativo, sin su parte de longitud/precisión/escala.</summary>
    internal static string BaseNativeName(string native)
    {
        var i = native.IndexOf('(', StringComparison.Ordinal);
        // Only the part before the first parenthesis is kept, then trimmed. For example,
        // "decimal(18,2)" becomes "decimal", and "nvarchar (max)" becomes "nvarchar".
        return (i < 0 ? native : native[..i]).Trim();
    }
}

/// <summary>
/// Decisiones del ingeniero para una columna concreta. Cualquier parámetro que no se indique
/// se deja como estaba.
/// </summary>
public sealed record ColumnRule(
    string? TargetName = null,
    CanonicalType? TargetType = null,
    int? Length = null,
    int? Precision = null,
    int? Scale = null,
    bool? Nullable = null);

/// <summary>
/// Decisiones para una tabla concreta: renombrarla o acotar sus filas con un <c>where</c>.
/// </summary>
public sealed record TableRule(
    string? TargetName = null,
    string? Where = null);

/// <summary>
/// El conjunto de reglas sobre el que se aplica la transformación: reglas globales de tipo y
/// reglas por tabla y por columna que ha decidido el ingeniero.
/// </summary>
public sealed class MappingRules
{
    public IReadOnlyList<TypeRule> GlobalRules { get; init; } = Array.Empty<TypeRule>();

    /// <summary>Reglas por tabla, indexadas por el nombre de la tabla de origen (<c>tabla</c>, sin esquema).</summary>
    public IReadOnlyDictionary<string, TableRule> TableRules { get; init; }
        = new Dictionary<string, TableRule>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Reglas por columna, indexadas por <c>tabla.columna</c> (sin esquema).</summary>
    public IReadOnlyDictionary<string, ColumnRule> ColumnRules { get; init; }
        = new Dictionary<string, ColumnRule>(StringComparer.OrdinalIgnoreCase);

    public TableRule? FindTableRule(string table) => Find(TableRules, table);
    /// <summary>
    /// The table is the unqualified source name, so the key becomes table.column.
    /// </summary>
    public ColumnRule? FindColumnRule(string table, string column) => Find(ColumnRules, table + "." + column);

    // Búsqueda exacta y, a falta de ella, insensible a mayúsculas: la regla escrita con el
    // nombre en minúsculas debe casar igual con una columna que la base registra en mayúsculas.
    private static T? Find<T>(IReadOnlyDictionary<string, T> rules, string key) where T : class
    {
        // The exact lookup uses the dictionary's own comparer. The scan below covers dictionaries
        // set through init with a case-sensitive comparer, and it costs a pass over every rule.
        if (rules.TryGetValue(key, out var rule))
            return rule;
        // If several keys differ only by case, the first one in enumeration order wins.
        foreach (var (ruleKey, value) in rules)
            if (string.Equals(ruleKey, key, StringComparison.OrdinalIgnoreCase))
                return value;
        return null;
    }

    /// <summary>
    /// This shared instance has no rules, so every lookup on it returns null.
    /// </summary>
    public static MappingRules Empty { get; } = new();
}
