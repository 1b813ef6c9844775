/*
 * Immutable bulk-write settings; defaults are 50000-row batches, identity kept, and notification
 * every 5000 rows.
 */
namespace ValsaRo.Abstractions;

public sealed record BulkOptions(
    int BatchSize = 50000,
    int TimeoutSeconds = 0,
    bool KeepIdentity = true,
    int NotifyAfter = 5000);
