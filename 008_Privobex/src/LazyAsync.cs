using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Privobex
{
    /// <summary>
    /// A value made once, by the synchronous factory when <see cref="Value"/> is read first, or by the
    /// asynchronous one when the object is awaited first; later reads and awaits share that result.
    /// </summary>
    public sealed class LazyAsync<T>
    {
        private readonly object syncLock = new();
        private readonly Func<T> create;
        private readonly Func<Task<T>> createAsync;
        private Task<T> task;

        public LazyAsync(Func<T> create, Func<Task<T>> createAsync)
        {
            this.create = create;
            this.createAsync = createAsync;
        }

        public T Value
        {
            get
            {
                lock (this.syncLock)
                    this.task ??= Task.FromResult(this.create());

                return this.task.GetAwaiter().GetResult();
            }
        }

        public TaskAwaiter<T> GetAwaiter()
        {
            lock (this.syncLock)
                this.task ??= this.createAsync();

            return this.task.GetAwaiter();
        }
    }
}
