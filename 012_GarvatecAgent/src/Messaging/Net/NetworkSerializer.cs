/*
 * Buffers the bytes of one connection between m_Start and m_End and cuts whole frames off the
 * front. ReadNext returns a message only once its full length has arrived, and AppendData compacts
 * or grows the buffer so unread bytes always sit in one run.
 */
using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Collects received bytes and cuts them into messages.
    /// </summary>
    public class NetworkSerializer
    {
        private byte[] m_Buffer = new byte[8192];
        private int m_Start;
        private int m_End;

        public void AppendData(byte[] data, int length)
        {
            if (m_End + length > m_Buffer.Length)
            {
                int unread = m_End - m_Start;
                // Example with an 8192-byte buffer: 3000 unread bytes plus 1000 new ones fit, so
                // the unread bytes move to the front. 7000 unread plus 2000 new do not fit, so a
                // 16384-byte array is made. The buffer never shrinks.
                byte[] target = unread + length > m_Buffer.Length ? new byte[Math.Max(m_Buffer.Length * 2, unread + length)] : m_Buffer;
                Buffer.BlockCopy(m_Buffer, m_Start, target, 0, unread);
                m_Buffer = target;
                m_Start = 0;
                m_End = unread;
            }

            Buffer.BlockCopy(data, 0, m_Buffer, m_End, length);
            m_End += length;
        }

        /// <summary>
        /// The next whole message, or null until all of its bytes have arrived.
        /// </summary>
        public NetworkMessage ReadNext()
        {
            int available = m_End - m_Start;
            if (available < NetworkMessage.HeaderLength)
                return null;

            int length = BitConverter.ToInt32(m_Buffer, m_Start);
            // A length below 8 cannot hold its own header and is rejected as bad data.
            if (length < NetworkMessage.HeaderLength)
                throw new InvalidDataException("Invalid network message length " + length);
            if (available < length)
                return null;

            NetworkMessage message = NetworkMessage.Read(m_Buffer, m_Start, length);
            m_Start += length;
            return message;
        }

        public bool HaveUnusedData
        {
            get { return m_End > m_Start; }
        }

        /// <summary>
        /// Takes the bytes received but not read as messages.
        /// </summary>
        public byte[] UnusedData
        {
            get
            {
                byte[] data = new byte[m_End - m_Start];
                Buffer.BlockCopy(m_Buffer, m_Start, data, 0, data.Length);
                // Reading this property empties the buffer, so a second read returns an empty
                // array.
                m_Start = m_End = 0;
                return data;
            }
        }
    }
}
