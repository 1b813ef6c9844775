using ValsaRo.Abstractions;

namespace ValsaRo.Core.Engine;

/// <summary>A row the migrator rejected, preserved with the readable <b>source</b> strings.</summary>
public sealed record RejectedRow(
    string Table,
    long Position,
    string? PrimaryKey,
    IReadOnlyDictionary<string, string?> Values,
    string? Column,
    string Reason,
    string? Suggestion,
    ColumnModel? SuggestedTarget = null);

/// <summary>end-to-end proof that a copied table is really the source.</summary>
public sealed record TableValidation(
    long SourceRows,
    long TargetRows,
    string SourceChecksum,
    string TargetChecksum,
    string? Error = null)
{
    /// <summary>
    /// any error fails both checks, even when counts or checksums are equal.
    /// </summary>
    public bool CountsMatch => Error is null && SourceRows == TargetRows;
    /// <summary>
    /// checksums compare as exact ordinal strings, so any case or format difference counts as a
    /// mismatch.
    /// </summary>
    public bool ChecksumMatches => Error is null && SourceChecksum == TargetChecksum;
    public bool Matches => CountsMatch && ChecksumMatches;
}

/// <summary>outcome of one table</summary>
public sealed record TableResult(
    string SourceTable,
    string TargetTable,
    long? EstimatedRows,
    long RowsRead,
    long RowsCopied,
    long RowsRejected,
    TableStatus Status,
    string? Error,
    TimeSpan Duration,
    TableValidation? Validation);

/// <summary>outcome of a whole migration</summary>
public sealed record MigrationResult(
    MigrationStatus Status,
    IReadOnlyList<TableResult> Tables,
    IReadOnlyList<RejectedRow> RejectedRows,
    IReadOnlyList<string> Warnings,
    TimeSpan Duration,
    string DdlScript)
{
    /// <summary>
    /// totals come from per-table counts; with no tables they are zero.
    /// </summary>
    public long TotalRowsCopied => Tables.Sum(t => t.RowsCopied);
    /// <summary>
    /// counted from RowsRejected on each table, not from the RejectedRows list.
    /// </summary>
    public long TotalRowsRejected => Tables.Sum(t => t.RowsRejected);
}
