/*
 * Asks for a live view channel to be closed, as type code 7. It carries the channel id and then
 * the session id, each as 16 raw Guid bytes, so its body is always 32 bytes.
 */
using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Closes a live view channel.
    /// </summary>
    public class LiveViewStopCommandMessage : NetworkMessage
    {
        internal LiveViewStopCommandMessage() : base(7) { }

        /// <summary>
        /// The argument order is channel id first and session id second, the same order they take
        /// on the wire.
        /// </summary>
        public LiveViewStopCommandMessage(Guid channelId, Guid sessionId) : this()
        {
            ChannelId = channelId;
            SessionId = sessionId;
        }

        public Guid ChannelId { get; private set; }
        public Guid SessionId { get; private set; }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(ChannelId.ToByteArray());
            writer.Write(SessionId.ToByteArray());
        }

        protected override void OnRead(BinaryReader reader)
        {
            ChannelId = new Guid(reader.ReadBytes(16));
            SessionId = new Guid(reader.ReadBytes(16));
        }
    }
}
