// Stand-in for the Windows Runtime's Windows.Foundation async operations, which exist only on Windows.
// An operation runs its work when Completed is attached, reporting each step to Progress.
using System;

namespace Windows.Foundation;

public enum AsyncStatus
{
    Completed,
    Error
}

public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);
public delegate void AsyncOperationWithProgressCompletedHandler<T, P>(IAsyncOperationWithProgress<T, P> asyncInfo, AsyncStatus asyncStatus);
public delegate void AsyncOperationProgressHandler<T, P>(IAsyncOperationWithProgress<T, P> asyncInfo, P progressInfo);

public interface IAsyncOperation<T>
{
    AsyncOperationCompletedHandler<T> Completed { set; }
    Exception ErrorCode { get; }
    T GetResults();
}

public interface IAsyncOperationWithProgress<T, P>
{
    AsyncOperationWithProgressCompletedHandler<T, P> Completed { set; }
    AsyncOperationProgressHandler<T, P> Progress { get; set; }
    Exception ErrorCode { get; }
    T GetResults();
}

internal sealed class AsyncOperation<T, P> : IAsyncOperation<T>, IAsyncOperationWithProgress<T, P>
{
    private readonly Func<Action<P>, T> work;
    private T result;

    public AsyncOperation(Func<Action<P>, T> work) => this.work = work;

    public AsyncOperationProgressHandler<T, P> Progress { get; set; }
    public Exception ErrorCode { get; private set; }
    public T GetResults() => result;

    /// <summary>
    /// The work runs synchronously inside this setter and runs again on every assignment, whereas a
    /// Windows operation starts when it is returned and calls Completed later, once it finishes.
    /// </summary>
    AsyncOperationCompletedHandler<T> IAsyncOperation<T>.Completed
    {
        set => value(this, Run());
    }

    AsyncOperationWithProgressCompletedHandler<T, P> IAsyncOperationWithProgress<T, P>.Completed
    {
        set => value(this, Run());
    }

    private AsyncStatus Run()
    {
        try
        {
            result = work(step => Progress?.Invoke(this, step));
            return AsyncStatus.Completed;
        }
        catch (Exception e)
        {
            ErrorCode = e;
            return AsyncStatus.Error;
        }
    }
}
