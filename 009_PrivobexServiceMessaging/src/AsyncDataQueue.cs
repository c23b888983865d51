/*
 * Turns chunks pushed by a writer into a stream for one async reader. PutData queues a chunk, and
 * PutEnd queues an empty array as the end marker. ReadAsync copies from the current chunk, keeping
 * its place in current and currentOffset, and waits for the next chunk only when that one is used
 * up.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    internal sealed class AsyncDataQueue
    {
        private readonly ConcurrentQueue<byte[]> data = new ConcurrentQueue<byte[]>();
        private readonly AsyncManualResetEvent dataReady = new AsyncManualResetEvent();
        private byte[] current;
        private int currentOffset;

        public void PutData(byte[] data)
        {
            // Empty arrays are dropped because an empty array means end of stream, so a
            // zero-length write would otherwise end it.
            if (data == null || data.Length == 0)
                return;

            this.data.Enqueue(data);
            this.dataReady.Set();
        }
        public void PutEnd()
        {
            this.data.Enqueue(new byte[0]);
            this.dataReady.Set();
        }
        public async Task<int> ReadAsync(byte[] buffer, int offset, int count)
        {
            // After the end marker has been taken, every later call returns 0 at once without
            // waiting.
            if (current != null && current.Length == 0)
                return 0;

            await WaitForDataAsync().ConfigureAwait(false);

            if (current != null && currentOffset < current.Length)
            {
                var bytesToRead = Math.Min(count, current.Length - currentOffset);
                Buffer.BlockCopy(current, currentOffset, buffer, offset, bytesToRead);
                currentOffset += bytesToRead;
                return bytesToRead;
            }

            return 0;
        }

        private async Task WaitForDataAsync()
        {
            if (current != null && currentOffset < current.Length)
                return;

            byte[] next;
            while (!this.data.TryDequeue(out next))
                await dataReady.WaitAsync().ConfigureAwait(false);

            // The event is reset only after a chunk is dequeued, so a later PutData sets it again
            // for the next wait.
            this.dataReady.Reset();

            this.current = next;
            this.currentOffset = 0;
        }
    }
}
