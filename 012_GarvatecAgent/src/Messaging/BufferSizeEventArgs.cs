/*
 * Carries the pool's new buffer capacity and that capacity times the buffer size in bytes, as
 * raised by BufferManager.BufferExpanded.
 */
using System;

namespace Garvatec.Messaging
{
    public class BufferSizeEventArgs : EventArgs
    {
        public BufferSizeEventArgs(int bufferCount, long totalBufferSize)
        {
            BufferCount = bufferCount;
            TotalBufferSize = totalBufferSize;
        }

        public int BufferCount { get; private set; }
        public long TotalBufferSize { get; private set; }
    }
}
