// Stands in for WinRT Windows.Foundation.IAsyncOperation<T>/IAsyncAction and for the awaiting helpers
// of the WinRT projection (System.WindowsRuntimeSystemExtensions: AsTask, GetAwaiter).
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    public interface IAsyncAction
    {
        void GetResults();
    }

    /// <summary>
    /// Runs the work on the thread pool, as the platform runs a store call off the caller's thread.
    /// </summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        internal readonly Task<TResult> Task;

        internal AsyncOperation(Func<TResult> work) => Task = System.Threading.Tasks.Task.Run(work);

        public TResult GetResults() => Task.GetAwaiter().GetResult();

        void IAsyncAction.GetResults() => GetResults();
    }

    internal static class AsyncInfo
    {
        public static IAsyncOperation<TResult> Run<TResult>(Func<TResult> work) => new AsyncOperation<TResult>(work);

        public static IAsyncAction Run(Action work) => new AsyncOperation<bool>(() => { work(); return true; });
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) => source.AsTask(CancellationToken.None);

        /// <summary>
        /// Cancelling stops the wait; the failure of the operation itself surfaces unwrapped.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
            => ((AsyncOperation<TResult>)source).Task.WaitAsync(cancellationToken);

        public static Task AsTask(this IAsyncAction source) => ((AsyncOperation<bool>)source).Task;

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
    }
}
