namespace ValsaRo.Core;

/// <summary>
/// <see cref="IProgress{T}"/> that invokes its callback in-place instead of marshalling to the
/// current <see cref="SynchronizationContext"/>. Required for the progress stream to be strictly
/// monotonic: the base <c>Progress&lt;T&gt;</c> posts each report to the captured context (the
/// thread pool from a <c>Task.Run</c> worker), and those posts can complete out of order — a
/// stale reading then overwrites a fresher one. Reports are expected to be cheap
/// (last-writer-wins UI updates); expensive handlers should hand off their own work.
/// </summary>
public sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;

    /// <summary>
    /// A null handler is rejected here, so Report never needs its own check.
    /// </summary>
    public SyncProgress(Action<T> handler) => _handler = handler ?? throw new ArgumentNullException(nameof(handler));

    /// <summary>
    /// Runs synchronously on the reporting thread; an exception from the handler propagates to
    /// whoever called Report.
    /// </summary>
    public void Report(T value) => _handler(value);
}
