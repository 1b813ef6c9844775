/*
 * Immutable result record that carries the number of rows written, as a long.
 */
namespace ValsaRo.Abstractions;

public sealed record BulkResult(long RowsWritten);
