/*
 * Lets many readers share access while a writer holds it alone, keeping both in the single integer
 * lockState: the low 16 bits count held readers and WriterLockFlag marks a held writer. Every read
 * or change of lockState and of the waiter queue happens under syncLock. A caller that cannot
 * acquire enqueues a TaskCompletionSource and awaits it. ReleaseWrite, or the last reader's
 * release, completes the first still-pending waiter, which then loops and tries again. Readers
 * release by disposing the AcquiredReader they were given; writers must call ReleaseWrite.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Web.WebApplication;

/// <summary>
/// Allows writers to acquire a lock that prevents readers.
/// </summary>
public sealed class AhReaderWriterLock
{
    /// <summary>
    /// Bit 17 (131072) lies above the 16 reader-count bits masked by ushort.MaxValue, so a held
    /// writer never overlaps a reader count.
    /// </summary>
    private const int WriterLockFlag = 1 << 17;

    private readonly object syncLock = new();
    /// <summary>
    /// One FIFO for waiting readers and writers alike; cancelled entries stay queued and are
    /// dropped when TrySetResult fails on them.
    /// </summary>
    private ImmutableQueue<TaskCompletionSource> notifyReadyList = ImmutableQueue.Create<TaskCompletionSource>();
    private volatile int lockState;

    public async ValueTask<AcquiredReader> AcquireReadAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            TaskCompletionSource tcs = null;
            var reg = new CancellationTokenRegistration();

            try
            {
                lock (this.syncLock)
                {
                    if (this.TryAcquireReadInternal())
                    {
                        return new AcquiredReader(this);
                    }

                    tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

                    // Cancelling makes the await below throw TaskCanceledException; the queued
                    // entry is not removed here.
                    reg = cancellationToken.Register(() => tcs.TrySetCanceled());

                    ImmutableInterlocked.Enqueue(ref this.notifyReadyList, tcs);
                }

                // Waking only means the lock was free at release time; the loop retries because
                // another caller may have taken it first.
                await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                if (tcs != null)
                {
                    reg.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Takes syncLock like the other paths that change lockState, but the reader does not
    /// wait: check Acquired on the result before using it.
    /// </summary>
    public AcquiredReader TryAcquireRead()
    {
        lock (this.syncLock)
        {
            if (this.TryAcquireReadInternal())
            {
                return new AcquiredReader(this);
            }
        }

        return new AcquiredReader();
    }

    public async Task AcquireWriteAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            TaskCompletionSource tcs = null;
            var reg = new CancellationTokenRegistration();

            try
            {
                lock (this.syncLock)
                {
                    var oldValue = this.lockState;

                    // A writer needs zero readers and no writer; e.g. with two readers held
                    // lockState is 2, so the writer queues until both release.
                    if (oldValue == 0)
                    {
                        this.lockState = WriterLockFlag;
                        break;
                    }

                    tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

                    reg = cancellationToken.Register(() => tcs.TrySetCanceled());

                    ImmutableInterlocked.Enqueue(ref this.notifyReadyList, tcs);
                }

                await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                if (tcs != null)
                {
                    reg.Dispose();
                }
            }
        }
    }

    public void ReleaseWrite()
    {
        lock (this.syncLock)
        {
            var oldValue = this.lockState;
            if (oldValue != WriterLockFlag)
            {
                throw new InvalidOperationException();
            }
            this.lockState = 0;

            // Only one waiter is woken per release.
            while (ImmutableInterlocked.TryDequeue(ref this.notifyReadyList, out var next))
            {
                if (next.TrySetResult())
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Callers must hold syncLock, since reading and incrementing lockState are separate steps.
    /// </summary>
    private bool TryAcquireReadInternal()
    {
        var state = this.lockState;
        if ((state & WriterLockFlag) != 0)
        {
            return false;
        }

        // Caps the count at 65535 readers so it stays within the 16 bits that ReleaseReadInternal
        // masks.
        if (state >= ushort.MaxValue)
        {
            throw new InvalidOperationException("Too many readers.");
        }

        this.lockState = state + 1;
        return true;
    }

    private void ReleaseReadInternal()
    {
        lock (this.syncLock)
        {
            var oldValue = this.lockState;

            if ((oldValue & ushort.MaxValue) == 0)
            {
                throw new InvalidOperationException();
            }

            if ((oldValue & WriterLockFlag) != 0)
            {
                throw new InvalidOperationException();
            }

            var newValue = --this.lockState;

            if (newValue == 0)
            {
                while (ImmutableInterlocked.TryDequeue(ref this.notifyReadyList, out var next))
                {
                    if (next.TrySetResult())
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A default value has a null instance, so Acquired is false and Dispose does nothing; a failed
    /// TryAcquireRead returns this.
    /// </summary>
    public struct AcquiredReader : IDisposable
    {
        private AhReaderWriterLock? instance;

        internal AcquiredReader(AhReaderWriterLock instance)
        {
            this.instance = instance;
        }

        public bool Acquired => this.instance != null;

        public void Dispose()
        {
            this.instance?.ReleaseReadInternal();
            this.instance = null;
        }
    }
}
