using System;
using System.IO;
using Garvatec.Analyst.Data;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Asks an agent to send sessions matching the criteria.
    /// </summary>
    public class SendSessionCommandMessage : NetworkMessage
    {
        internal SendSessionCommandMessage() : base(10) { }

        public SendSessionCommandMessage(Guid sessionId, SessionCriteria criteria) : this()
        {
            SessionId = sessionId;
            Criteria = criteria;
        }

        public Guid SessionId { get; private set; }
        public SessionCriteria Criteria { get; private set; }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(SessionId.ToByteArray());
            writer.Write((int)Criteria);
        }

        protected override void OnRead(BinaryReader reader)
        {
            SessionId = new Guid(reader.ReadBytes(16));
            Criteria = (SessionCriteria)reader.ReadInt32();
        }
    }
}
