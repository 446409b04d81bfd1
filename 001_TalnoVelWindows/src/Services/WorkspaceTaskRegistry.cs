/*
 * Keeps at most one active owner per string id across threads. Acquiring an id hands out a
 * disposable lease, and any caller can invoke the owner's cancel callback by id. TryRun wraps this
 * for one piece of async work, using its own cancellation source as the owner.
 */
using System.Threading.Tasks;

namespace TalnoVel.Windows.Services;

public sealed class WorkspaceTaskRegistry
{
    private readonly object _sync = new();
    private readonly Dictionary<string, Entry> _owners = new(StringComparer.Ordinal);

    public bool IsOwned(string id)
    {
        lock (_sync)
        {
            return _owners.ContainsKey(id);
        }
    }

    public bool IsOwnedElsewhere(string id, object owner)
    {
        lock (_sync)
        {
            return _owners.TryGetValue(id, out var entry) && !ReferenceEquals(entry.Owner, owner);
        }
    }

    public IDisposable? TryAcquire(string id, object owner, Func<Task> cancel)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        var entry = new Entry(owner, cancel);
        lock (_sync)
        {
            // A taken id is refused rather than waited on, whoever holds it.
            if (_owners.ContainsKey(id)) return null;
            _owners.Add(id, entry);
        }

        return new Lease(() =>
        {
            lock (_sync)
            {
                // Removes the id only while the stored entry still equals the one this lease
                // added, so an old lease cannot evict a later owner.
                if (_owners.GetValueOrDefault(id) == entry) _owners.Remove(id);
            }
        });
    }

    /// <summary>
    /// Runs the work under the id unless a run of that id is already in flight; the result says
    /// whether it ran. CancelAsync(id) cancels the token the work receives.
    /// </summary>
    public async Task<bool> TryRun(string id, Func<CancellationToken, Task> work)
    {
        using var cancellation = new CancellationTokenSource();
        // Declared after the source, so the lease is disposed first, freeing the id before the
        // token source is disposed.
        using var lease = TryAcquire(id, cancellation, () => { cancellation.Cancel(); return Task.CompletedTask; });
        if (lease is null) return false;
        try
        {
            // An OperationCanceledException thrown without this run's own cancellation still
            // propagates to the caller.
            await work(cancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A cancelled run ends quietly.
        }
        return true;
    }

    public Task CancelAsync(string id)
    {
        Func<Task>? cancel;
        lock (_sync)
        {
            // The callback is read under the lock but invoked outside it, so it runs without
            // holding _sync.
            cancel = _owners.GetValueOrDefault(id)?.Cancel;
        }

        return cancel?.Invoke() ?? Task.CompletedTask;
    }

    private sealed record Entry(object Owner, Func<Task> Cancel);

    private sealed class Lease(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Exchange ensures the release runs at most once, even when Dispose is called repeatedly
        /// or concurrently.
        /// </summary>
        public void Dispose() => System.Threading.Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
