/*
 * Keeps a copied count and a status per table plus a shared rejected count, and after every change
 * builds a snapshot of the whole run for an optional sink. Every change goes through Update under
 * one lock. Update recomputes the copied total, counts finished tables, and derives the rate and
 * remaining time from a sliding window of samples.
 */
using System.Diagnostics;
using ValsaRo.Abstractions;

namespace ValsaRo.Core.Engine;

/// <summary>
/// Lleva el avance de cada tabla y lo reporta con el total copiado, la tasa reciente
/// y el tiempo restante estimado.
/// </summary>
internal sealed class ProgressTracker
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(30);

    private readonly IProgress<MigrationProgress>? _sink;
    private readonly Dictionary<string, (long Copied, long? Estimated, TableStatus Status)> _tables;
    private readonly long _totalEstimated;
    private long _rejected;
    private readonly Lock _gate = new();
    private readonly Queue<(TimeSpan At, long Rows)> _samples = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public ProgressTracker(IEnumerable<(string Table, long? EstimatedRows)> tables, IProgress<MigrationProgress>? sink)
    {
        _sink = sink;
        // Table names are matched case-insensitively. A duplicate name makes ToDictionary throw,
        // and any later call with an unknown table throws KeyNotFoundException.
        _tables = tables.ToDictionary(
            t => t.Table,
            t => (0L, t.EstimatedRows, TableStatus.Queued),
            StringComparer.OrdinalIgnoreCase);
        // Null or negative estimates add nothing to the estimated total.
        _totalEstimated = _tables.Values.Sum(t => Math.Max(0L, t.Estimated ?? 0));
    }

    public void SetStatus(string table, TableStatus status) =>
        Update(table, s => (s.Copied, s.Estimated, status));

    public void SetCopied(string table, long copied) =>
        Update(table, s => (copied, s.Estimated, s.Status));

    public void AddRejected(string table, long count)
    {
        Interlocked.Add(ref _rejected, count);
        // Passes the table state through unchanged, so a snapshot with the new rejected count is
        // still reported.
        Update(table, s => s);
    }

    private void Update(
        string table,
        Func<(long Copied, long? Estimated, TableStatus Status), (long Copied, long? Estimated, TableStatus Status)> change)
    {
        MigrationProgress snapshot;
        lock (_gate)
        {
            var state = change(_tables[table]);
            _tables[table] = state;

            long copied = 0;
            int finished = 0;
            foreach (var t in _tables.Values)
            {
                copied += t.Copied;
                if (t.Status is TableStatus.Completed or TableStatus.CompletedWithWarnings
                    or TableStatus.Failed or TableStatus.Cancelled)
                {
                    finished++;
                }
            }

            // La tasa se mide sobre una ventana deslizante de muestras recientes.
            var now = _clock.Elapsed;
            _samples.Enqueue((now, copied));
            // The loop never drops below two samples, so the oldest kept sample can be older than
            // the window.
            while (_samples.Count > 2 && now - _samples.Peek().At > Window)
            {
                _samples.Dequeue();
            }

            var oldest = _samples.Peek();
            double seconds = (now - oldest.At).TotalSeconds;
            // Example: an oldest sample at 10 s with 1,000 rows and now at 40 s with 7,000 rows
            // gives 200 rows/s. With 10,000 rows estimated, the remaining time is 15 s. With under
            // 2 s of history, the rate is 0 and no estimate is given.
            double rate = seconds >= 2d ? (copied - oldest.Rows) / seconds : 0d;
            // Copied can exceed the estimate, so the total is raised to match it and the remaining
            // time never goes negative.
            long total = Math.Max(_totalEstimated, copied);
            TimeSpan? remaining = rate > 0d ? TimeSpan.FromSeconds((total - copied) / rate) : null;

            snapshot = new MigrationProgress(
                table, state.Status, state.Copied, state.Estimated, copied, total,
                Interlocked.Read(ref _rejected), rate, remaining, finished, _tables.Count);
        }
        // The snapshot is reported after the lock is released, so the sink's callback runs without
        // holding the gate.
        _sink?.Report(snapshot);
    }
}
