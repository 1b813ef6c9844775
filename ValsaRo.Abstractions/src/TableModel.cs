namespace ValsaRo.Abstractions;

/// <summary>
/// A source table — columns + indexes + FKs + optional row count.
/// </summary>
public sealed record TableModel(
    string Schema,
    string Name,
    IReadOnlyList<ColumnModel> Columns,
    IReadOnlyList<string> PrimaryKey,
    IReadOnlyList<IndexModel> Indexes,
    IReadOnlyList<ForeignKeyModel> ForeignKeys,
    long? EstimatedRows)
{
    /// <summary>
    /// Joins with a dot, unquoted: Schema "dbo" and Name "Orders" give "dbo.Orders".
    /// </summary>
    public string QualifiedName => $"{Schema}.{Name}";
}
