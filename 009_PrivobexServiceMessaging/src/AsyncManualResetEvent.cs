/*
 * Async manual-reset event built on a replaceable TaskCompletionSource: waiters await its task,
 * Set completes it and Reset swaps in a fresh one.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    internal sealed class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        public Task WaitAsync() => tcs.Task;

        public void Set()
        {
            var current = tcs;
            // Completes the task on the thread pool so waiter continuations don't run on this
            // thread, then blocks until the task has completed.
            Task.Factory.StartNew(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), current, CancellationToken.None, TaskCreationOptions.PreferFairness, TaskScheduler.Default);
            current.Task.Wait();
        }

        public void Reset()
        {
            while (true)
            {
                var current = tcs;
                if (!current.Task.IsCompleted || Interlocked.CompareExchange(ref this.tcs, new TaskCompletionSource<bool>(), current) == current)
                    break;
            }
        }
    }
}
