// Stand-in for the Windows Runtime async surface (Windows.Foundation) and its .NET bridge
// (System.WindowsRuntimeSystemExtensions, normally in System.Runtime.WindowsRuntime.dll), which
// the net48 reference assemblies here don't include. Only what the app calls: awaiting an
// IAsyncOperation and AsTask with a CancellationToken.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    /// <summary>An operation whose work has already run; a thrown exception becomes its error.</summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly TResult result;
        AsyncOperationCompletedHandler<TResult> completed;

        internal AsyncOperation(Func<TResult> work)
        {
            try { result = work(); Status = AsyncStatus.Completed; }
            catch (Exception e) { ErrorCode = e; Status = AsyncStatus.Error; }
        }

        public AsyncStatus Status { get; }
        public Exception ErrorCode { get; }

        // Cancelling a finished operation has no effect.
        public void Cancel() { }

        // A handler set after completion runs at once, as the Windows Runtime does.
        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set { completed = value; value?.Invoke(this, Status); }
        }

        public TResult GetResults()
        {
            if (Status == AsyncStatus.Error) throw ErrorCode;
            return result;
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<TResult>();
            if (cancellationToken.CanBeCanceled) cancellationToken.Register(source.Cancel);
            source.Completed = (operation, status) =>
            {
                if (status == AsyncStatus.Canceled) completion.TrySetCanceled(cancellationToken);
                else if (status == AsyncStatus.Error) completion.TrySetException(operation.ErrorCode);
                else completion.TrySetResult(operation.GetResults());
            };
            return completion.Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask(CancellationToken.None).GetAwaiter();
        }
    }
}
