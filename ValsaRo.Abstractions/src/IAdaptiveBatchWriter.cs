namespace ValsaRo.Abstractions;

/// <summary>
/// Optional capability for a bulk writer that sizes its batches to the target rather than to a
/// fixed step. <see cref="SuggestedBatchSize"/> becomes known once the writer has streamed the
/// first chunk of rows.
/// </summary>
public interface IAdaptiveBatchWriter
{
    /// <summary>
    /// Row count suggested for subsequent batches, or <c>null</c> if none could be derived from
    /// the first batch (e.g. a single oversized batch with nothing measurable to divide by).
    /// </summary>
    int? SuggestedBatchSize { get; }
}
