namespace TalnoVel.Windows.Services;

using TalnoVel.Windows.Models;

/// <summary>
/// Serializes state snapshot saves and writes them one after another on a
/// background scheduler.
/// </summary>
public sealed class CapturedStateSaveQueue
{
    private IAppStateStore store;
    private TaskScheduler? workerScheduler;

    private readonly object _sync = new();
    /// <summary>
    /// The tail of the save chain. Each new save waits on the previous one, so writes finish in
    /// enqueue order.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    public CapturedStateSaveQueue(IAppStateStore store, TaskScheduler? workerScheduler = null)
    {
        this.store = store;
        this.workerScheduler = workerScheduler;
    }

    public Task Enqueue(AppStateSnapshot snapshot, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            Task predecessor = _tail;
            if (store is not ICapturedStateStore captured)
            {
                Func<CancellationToken, Task> synchronous = token => store.SaveAsync(snapshot, token);
                // StartNew with an async lambda returns a nested task. Unwrap makes the tail
                // complete only when the save itself ends.
                _tail = Task.Factory.StartNew(async () =>
                {
                    try { await predecessor.ConfigureAwait(false); }
                    catch { /* Each caller observes its own save outcome. */ }
                    // Cancellation is checked only after the predecessor finishes. A cancelled
                    // save is skipped and later saves still run.
                    cancellationToken.ThrowIfCancellationRequested();
                    await synchronous(cancellationToken).ConfigureAwait(false);
                }, CancellationToken.None, TaskCreationOptions.DenyChildAttach,
                    workerScheduler ?? TaskScheduler.Default).Unwrap();
                return _tail;
            }

            // Capture persistence state before scheduling the write task so
            // later workspace edits cannot alter what is written.
            Func<CancellationToken, Task> write = captured.CaptureDetached(snapshot);
            _tail = Task.Factory.StartNew(async () =>
            {
                try
                {
                    await predecessor.ConfigureAwait(false);
                }
                catch
                {
                    // Each caller observes its own snapshot outcome. A prior
                    // failure should not discard a later authoritative save.
                }

                cancellationToken.ThrowIfCancellationRequested();
                await write(cancellationToken).ConfigureAwait(false);
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach,
                workerScheduler ?? TaskScheduler.Default).Unwrap();
            return _tail;
        }
    }
}
