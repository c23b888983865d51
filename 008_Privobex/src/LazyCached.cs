using System;

namespace Privobex
{
    /// <summary>
    /// Shares one value among everyone holding a lease from <see cref="Acquire"/>. The value is made on
    /// the first acquire and, when the last lease is disposed, disposed too (if it is disposable); the
    /// next acquire makes a new one.
    /// </summary>
    public sealed class LazyCached<T>
    {
        private readonly object syncLock = new();
        private readonly Func<T> create;
        private T value;
        private int leases;

        public LazyCached(Func<T> create) => this.create = create;

        public Lease Acquire()
        {
            lock (this.syncLock)
            {
                if (this.leases == 0)
                    this.value = this.create();

                this.leases++;
                return new Lease(this, this.value);
            }
        }

        private void Release()
        {
            IDisposable disposable = null;
            lock (this.syncLock)
            {
                if (--this.leases == 0)
                {
                    disposable = this.value as IDisposable;
                    this.value = default;
                }
            }

            disposable?.Dispose();
        }

        public sealed class Lease : IDisposable
        {
            private LazyCached<T> owner;

            internal Lease(LazyCached<T> owner, T value)
            {
                this.owner = owner;
                this.Value = value;
            }

            public T Value { get; }

            public void Dispose()
            {
                var owner = this.owner;
                this.owner = null;
                owner?.Release();
            }
        }
    }
}
