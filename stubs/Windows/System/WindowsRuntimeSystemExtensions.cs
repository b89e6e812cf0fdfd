// Stand-in for the Windows Runtime interop extensions: an async operation is awaited through its Task.
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source)
        {
            return new TaskAsyncOperation<TResult, uint>(source);
        }

        public static IAsyncAction AsAsyncAction(this Task source)
        {
            return new TaskAsyncAction(source);
        }

        public static Task AsTask(this IAsyncAction source)
        {
            return ((TaskAsyncAction)source).Task;
        }

        /// <summary>
        /// Only operations made by AsAsyncOperation can be awaited or turned into a task; any other
        /// IAsyncOperation throws InvalidCastException at this cast, while the library adapts any
        /// operation.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((TaskAsyncOperation<TResult, uint>)source).Task;
        }

        /// <summary>
        /// The returned task ends as cancelled when the token fires; the operation itself runs on.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken)
        {
            return source.AsTask().WaitAsync(cancellationToken);
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperationWithProgress<TResult, uint> source)
        {
            return ((TaskAsyncOperation<TResult, uint>)source).Task.GetAwaiter();
        }
    }
}
