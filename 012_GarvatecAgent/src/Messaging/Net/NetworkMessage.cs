/*
 * Frames every message type the same way: ToBytes writes a placeholder length, the type code and
 * the subclass's OnWrite fields, then patches the real total into the first four bytes. Read,
 * given one complete frame from NetworkSerializer, looks up the type code in s_Types, creates an
 * empty instance and lets OnRead fill it. OnRead must therefore consume fields in exactly the
 * order that OnWrite wrote them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// A message between agents, the live monitor server and viewers. On the wire: the whole length
    /// (int), the type code (int), then the message's own fields.
    /// </summary>
    public abstract class NetworkMessage
    {
        /// <summary>
        /// Four bytes of length plus four of type code; NetworkSerializer needs this many bytes
        /// before it can read a length.
        /// </summary>
        internal const int HeaderLength = 8;

        /// <summary>
        /// Each code here must equal the one the matching class passes to the base constructor; a
        /// received code missing from this table throws InvalidDataException.
        /// </summary>
        private static readonly Dictionary<int, Func<NetworkMessage>> s_Types = new Dictionary<int, Func<NetworkMessage>>
        {
            { 1, () => new RegisterAgentCommandMessage() },
            { 2, () => new RegisterAnalystCommandMessage() },
            { 3, () => new SessionHeaderMessage() },
            { 4, () => new SessionClosedMessage() },
            { 5, () => new ClockDriftMessage() },
            { 6, () => new LiveViewStartCommandMessage() },
            { 7, () => new LiveViewStopCommandMessage() },
            { 8, () => new PacketStreamStartCommandMessage() },
            { 9, () => new GetSessionHeadersCommandMessage() },
            { 10, () => new SendSessionCommandMessage() },
            { 11, () => new LogMessageMessage() }
        };

        private readonly int m_TypeCode;

        protected NetworkMessage(int typeCode)
        {
            m_TypeCode = typeCode;
        }

        /// <summary>
        /// The number of bytes the message takes on the wire.
        /// </summary>
        public int Length
        {
            // Serializes the whole message again on each call.
            get { return ToBytes().Length; }
        }

        public void Write(Stream stream)
        {
            byte[] bytes = ToBytes();
            stream.Write(bytes, 0, bytes.Length);
        }

        protected abstract void OnWrite(BinaryWriter writer);

        protected abstract void OnRead(BinaryReader reader);

        internal static NetworkMessage Read(byte[] buffer, int offset, int length)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(buffer, offset, length, false), Encoding.UTF8))
            {
                // NetworkSerializer has already checked the length. The reader is bounded to this
                // one frame, so OnRead cannot read into the next message.
                reader.ReadInt32();
                int typeCode = reader.ReadInt32();

                Func<NetworkMessage> create;
                if (!s_Types.TryGetValue(typeCode, out create))
                    throw new InvalidDataException("Unknown network message type " + typeCode);

                NetworkMessage message = create();
                message.OnRead(reader);
                return message;
            }
        }

        /// <summary>
        /// A leading bool marks null, so null and an empty string stay distinct on the wire.
        /// </summary>
        protected static void WriteString(BinaryWriter writer, string value)
        {
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
        }

        protected static string ReadString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }

        private byte[] ToBytes()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(0);
                writer.Write(m_TypeCode);
                OnWrite(writer);
                writer.Flush();
                byte[] bytes = stream.ToArray();
                // For a body of 32 bytes, the total written here is 40, counting the header.
                // BitConverter uses the machine's byte order, matching BitConverter.ToInt32 in
                // NetworkSerializer.
                BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 0);
                return bytes;
            }
        }
    }
}
