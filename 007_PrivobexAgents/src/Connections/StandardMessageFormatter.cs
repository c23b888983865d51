/*
 * Frames messages without encryption: a 4-byte type code in this machine's byte order, an
 * agent-type byte in one overload, then the body copied from its current position.
 */
using System;
using System.IO;

namespace Privobex.Agents.Connections
{
    internal sealed class StandardMessageFormatter : MessageFormatter
    {
        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            // The capacity is only an initial size (the remaining body plus four bytes); the
            // stream grows if more is written.
            var output = new MemoryStream((int)(messageData.Length - messageData.Position) + 4);
            output.Write(BitConverter.GetBytes(messageTypeCode), 0, 4);
            messageData.CopyTo(output);
            output.Position = 0;
            return output;
        }
        public override Stream GetOutgoingMessageStream(AgentType agentType, int messageTypeCode, Stream messageData)
        {
            var output = new MemoryStream((int)(messageData.Length - messageData.Position) + 4);
            output.Write(BitConverter.GetBytes(messageTypeCode), 0, 4);
            output.WriteByte((byte)agentType);
            messageData.CopyTo(output);
            output.Position = 0;
            return output;
        }
        public override AgentMessageContainer GetIncomingMessage(Stream messageData)
        {
            // Incoming messages are always expected to carry an agent-type byte after the code.
            // The body is an OffsetStream over the same input, given the position after those five
            // bytes.
            var reader = new BinaryReader(messageData);
            int messageCode = reader.ReadInt32();
            var agentType = (AgentType)reader.ReadByte();
            return new AgentMessageContainer(messageCode, new OffsetStream(messageData, messageData.Position))
            {
                AgentType = agentType
            };
        }
    }
}
