using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Sent by an agent on its control channel: the session it streams.
    /// </summary>
    public class RegisterAgentCommandMessage : NetworkMessage
    {
        internal RegisterAgentCommandMessage() : base(1) { }

        public RegisterAgentCommandMessage(Guid sessionId) : this()
        {
            SessionId = sessionId;
        }

        public Guid SessionId { get; private set; }

        protected override void OnWrite(BinaryWriter writer) { writer.Write(SessionId.ToByteArray()); }

        protected override void OnRead(BinaryReader reader) { SessionId = new Guid(reader.ReadBytes(16)); }
    }
}
