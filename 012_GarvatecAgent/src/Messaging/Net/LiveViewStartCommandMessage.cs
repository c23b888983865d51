using System;
using System.IO;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// Opens a live view channel: sent by a viewer for a session, passed to the session's agent,
    /// which answers with a channel of its own carrying the same channel id.
    /// </summary>
    public class LiveViewStartCommandMessage : NetworkMessage
    {
        internal LiveViewStartCommandMessage() : base(6) { }

        public LiveViewStartCommandMessage(Guid repositoryId, Guid sessionId, Guid channelId, long sequence) : this()
        {
            RepositoryId = repositoryId;
            SessionId = sessionId;
            ChannelId = channelId;
            Sequence = sequence;
        }

        public Guid RepositoryId { get; private set; }
        public Guid SessionId { get; private set; }
        public Guid ChannelId { get; private set; }

        /// <summary>
        /// The last message sequence the viewer has; the agent sends what follows it.
        /// </summary>
        public long Sequence { get; private set; }

        public void Validate()
        {
            if (SessionId == Guid.Empty)
                throw new InvalidOperationException("A live view start command needs a session id.");
            if (ChannelId == Guid.Empty)
                throw new InvalidOperationException("A live view start command needs a channel id.");
        }

        protected override void OnWrite(BinaryWriter writer)
        {
            writer.Write(RepositoryId.ToByteArray());
            writer.Write(SessionId.ToByteArray());
            writer.Write(ChannelId.ToByteArray());
            writer.Write(Sequence);
        }

        protected override void OnRead(BinaryReader reader)
        {
            RepositoryId = new Guid(reader.ReadBytes(16));
            SessionId = new Guid(reader.ReadBytes(16));
            ChannelId = new Guid(reader.ReadBytes(16));
            Sequence = reader.ReadInt64();
        }
    }
}
