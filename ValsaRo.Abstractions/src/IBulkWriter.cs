namespace ValsaRo.Abstractions;

using System.Data;

/// <summary>Streams rows from a provider reader into the target table.</summary>
public interface IBulkWriter
{
    /// <summary>
    /// progress is optional; null means no progress is reported.
    /// </summary>
    Task<BulkResult> WriteAsync(TableModel target, IDataReader source, BulkOptions options, IProgress<long>? progress, CancellationToken ct);
}
