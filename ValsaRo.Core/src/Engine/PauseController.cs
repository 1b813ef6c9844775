namespace ValsaRo.Core.Engine;

/// <summary>cooperative pause. no polling. paused worker awaits on gate.</summary>
public sealed class PauseController
{
    /// <summary>
    /// null means running; otherwise workers await this task until resume completes it.
    /// </summary>
    private TaskCompletionSource? _paused;

    public bool IsPaused => Volatile.Read(ref _paused) is not null;

    // pause
    public void Pause() =>
        Interlocked.CompareExchange(
            ref _paused,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            null);

    // resume
    public void Resume() =>
        Interlocked.Exchange(ref _paused, null)?.TrySetResult();

    // worker await if gate on
    public Task WaitIfPausedAsync(CancellationToken ct)
    {
        // read once; a later resume still completes this task. cancelling ends the wait, not the
        // pause.
        var tcs = Volatile.Read(ref _paused);
        // fast path: not paused
        return tcs is null ? Task.CompletedTask : tcs.Task.WaitAsync(ct);
    }
}
