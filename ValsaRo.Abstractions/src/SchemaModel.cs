namespace ValsaRo.Abstractions;

/// <summary>A schema (tables).</summary>
public sealed record SchemaModel(
    string Name,
    IReadOnlyList<TableModel> Tables);
