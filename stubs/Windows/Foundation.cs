/*
 * Stand-in for the Windows Runtime's Windows.Foundation, with only what the libraries call: the
 * typed event handler and an asynchronous operation that a caller awaits through AsTask().
 */
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>
    /// An operation that the stand-in completes at once with its result.
    /// </summary>
    internal class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;

        internal CompletedOperation(TResult result)
        {
            Task = System.Threading.Tasks.Task.FromResult(result);
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((CompletedOperation<TResult>)source).Task;
        }
    }
}
