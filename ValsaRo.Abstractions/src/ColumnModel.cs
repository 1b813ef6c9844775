namespace ValsaRo.Abstractions;

/// <summary>
/// A source-database column, expressed in canonical type terms.
/// <see cref="SourceNativeType"/> (e.g. <c>nvarchar(50)</c>, <c>bit</c>,
/// <c>int</c>) keeps the type as it was declared in the source.
/// </summary>
public sealed record ColumnModel(
    string Name,
    CanonicalType Type,
    int? Length,
    int? Precision,
    int? Scale,
    bool Nullable,
    bool IsIdentity,
    string? DefaultExpression,
    string? SourceNativeType,
    string? Comment);
