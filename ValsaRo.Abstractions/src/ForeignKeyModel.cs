namespace ValsaRo.Abstractions;

/// <summary>A foreign-key constraint within a source DB.</summary>
public sealed record ForeignKeyModel(
    string Name,
    IReadOnlyList<string> Columns,
    string RefSchema,
    string RefTable,
    IReadOnlyList<string> RefColumns);
