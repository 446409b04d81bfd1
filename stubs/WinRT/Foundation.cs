// Stand-in for Windows.Foundation's asynchronous operation types: awaitable wrappers over tasks.
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

public sealed class AsyncOperation<TResult>(Task<TResult> task)
{
    public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
    /// <summary>
    /// Here AsTask's token only stops the wait and the work runs on; in WinRT, cancelling that
    /// token cancels the operation.
    /// </summary>
    public Task<TResult> AsTask(CancellationToken cancellationToken = default) => task.WaitAsync(cancellationToken);
}

public sealed class AsyncAction(Task task)
{
    public TaskAwaiter GetAwaiter() => task.GetAwaiter();
}

public delegate void AsyncActionProgressHandler<TProgress>(AsyncActionWithProgress<TProgress> asyncInfo, TProgress progressInfo);

/// <summary>A running action that reports progress and can be cancelled.</summary>
public sealed class AsyncActionWithProgress<TProgress>
{
    private readonly CancellationTokenSource _cancel = new();
    private readonly Task _task;

    public AsyncActionWithProgress(Func<CancellationToken, Action<TProgress>, Task> work) =>
        _task = Task.Run(() => work(_cancel.Token, value => Progress?.Invoke(this, value)));

    public AsyncActionProgressHandler<TProgress>? Progress { get; set; }
    public void Cancel() => _cancel.Cancel();
    public TaskAwaiter GetAwaiter() => _task.GetAwaiter();
}
