// Stand-in for the Windows Runtime async types: each operation is a plain Task underneath.
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>
    /// Empty here, unlike the Windows Runtime interface, which exposes status, a completion
    /// handler, cancellation and GetResults.
    /// </summary>
    public interface IAsyncAction
    {
    }

    public interface IAsyncOperation<TResult>
    {
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        TResult GetResults();
    }

    internal sealed class TaskAsyncAction : IAsyncAction
    {
        internal readonly Task Task;

        internal TaskAsyncAction(Task task)
        {
            Task = task;
        }
    }

    internal sealed class TaskAsyncOperation<TResult, TProgress> : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        internal readonly Task<TResult> Task;

        internal TaskAsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        public TResult GetResults()
        {
            return Task.GetAwaiter().GetResult();
        }
    }
}
