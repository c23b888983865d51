using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Tells a viewer that a session is gone (or was never known).
    /// </summary>
    public class SessionClosedMessage : NetworkMessage
    {
        internal SessionClosedMessage() : base(4) { }

        public SessionClosedMessage(Guid sessionId) : this()
        {
            SessionId = sessionId;
        }

        public Guid SessionId { get; private set; }

        protected override void OnWrite(BinaryWriter writer) { writer.Write(SessionId.ToByteArray()); }

        protected override void OnRead(BinaryReader reader) { SessionId = new Guid(reader.ReadBytes(16)); }
    }
}
