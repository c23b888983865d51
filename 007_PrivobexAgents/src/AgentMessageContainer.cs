/*
 * Holds one agent message: its type code, a session id and the payload stream, plus an AgentType
 * that can be set after construction. The shorter constructor uses session id 0.
 */
using System.IO;

namespace Privobex.Agents
{
    internal sealed class AgentMessageContainer
    {
        public AgentMessageContainer(int messageTypeCode, int sessionId, Stream messageData)
        {
            this.MessageTypeCode = messageTypeCode;
            this.SessionId = sessionId;
            this.MessageData = messageData;
        }
        public AgentMessageContainer(int messageTypeCode, Stream messageData)
            : this(messageTypeCode, 0, messageData)
        {
        }

        public AgentType AgentType { get; set; }
        public int SessionId { get; }
        public int MessageTypeCode { get; }
        public Stream MessageData { get; }
    }
}
