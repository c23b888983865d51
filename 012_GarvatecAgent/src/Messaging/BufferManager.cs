/*
 * Pools byte arrays of one fixed size under one lock: freed arrays wait on a stack and are reused
 * first, and otherwise a new array is made. Capacity is only a counter; it rises by the initial
 * count whenever the number created reaches it, and BufferExpanded is raised after the lock is
 * released.
 */
using System;
using System.Collections.Generic;

namespace Garvatec.Messaging
{
    /// <summary>
    /// A pool of equal socket buffers. When all are in use the pool grows by its initial count and
    /// raises BufferExpanded.
    /// </summary>
    public class BufferManager
    {
        private readonly object m_Lock = new object();
        private readonly Stack<byte[]> m_Free = new Stack<byte[]>();
        private readonly int m_GrowCount;
        private readonly int m_BufferSize;
        private int m_Capacity;
        private int m_Created;

        public BufferManager(int bufferCount, int bufferSize)
        {
            m_GrowCount = bufferCount;
            m_BufferSize = bufferSize;
            m_Capacity = bufferCount;
        }

        public event EventHandler<BufferSizeEventArgs> BufferExpanded;

        public byte[] AllocateBuffer()
        {
            BufferSizeEventArgs expanded = null;
            byte[] buffer;
            lock (m_Lock)
            {
                if (m_Free.Count > 0)
                    return m_Free.Pop();

                // With bufferCount 4, the fifth array created lifts capacity to 8 and raises the
                // event, and the ninth lifts it to 12; creation is never refused.
                if (m_Created == m_Capacity)
                {
                    m_Capacity += m_GrowCount;
                    // The long cast keeps count times size from overflowing int in large pools.
                    expanded = new BufferSizeEventArgs(m_Capacity, (long)m_Capacity * m_BufferSize);
                }

                m_Created++;
                buffer = new byte[m_BufferSize];
            }

            if (expanded != null)
                BufferExpanded?.Invoke(this, expanded);

            return buffer;
        }

        public void FreeBuffer(byte[] buffer)
        {
            // Only the length is checked, so any array of the right size joins the pool.
            if (buffer.Length != m_BufferSize)
                throw new ArgumentException("The buffer does not belong to this buffer manager.", nameof(buffer));

            lock (m_Lock)
            {
                m_Free.Push(buffer);
            }
        }
    }
}
