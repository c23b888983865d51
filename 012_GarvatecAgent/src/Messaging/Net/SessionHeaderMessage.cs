using System;
using System.IO;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// A session's header with the agent's clock drift; agents send it when their session changes,
    /// the server passes it on to viewers.
    /// </summary>
    public class SessionHeaderMessage : NetworkMessage
    {
        internal SessionHeaderMessage() : base(3) { }

        public SessionHeaderMessage(SessionHeader sessionHeader, TimeSpan clockDrift) : this()
        {
            SessionHeader = sessionHeader;
            ClockDrift = clockDrift;
        }

        public SessionHeader SessionHeader { get; private set; }
        public TimeSpan ClockDrift { get; private set; }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(SessionHeader.ToText());
            writer.Write(ClockDrift.Ticks);
        }

        protected override void OnRead(BinaryReader reader)
        {
            SessionHeader = SessionHeader.FromText(reader.ReadString());
            ClockDrift = new TimeSpan(reader.ReadInt64());
        }
    }
}
