namespace ValsaRo.Abstractions;

/// <summary>An index (or unique constraint) as enumerated from a source DB.</summary>
public sealed record IndexModel(
    string Name,
    IReadOnlyList<string> Columns,
    bool Unique);
