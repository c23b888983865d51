using System;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;
using Garvatec.Monitor.AddIn.Internal;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// A viewer's live view channel to one session: asks the live monitor server for the session's
    /// messages after a sequence number and raises MessageAvailable for each one that arrives. It
    /// closes when the server refuses the session or the channel ends.
    /// </summary>
    public class LiveSessionSubscriber : NetworkClient
    {
        private readonly Guid m_RepositoryId;
        private readonly Guid m_SessionId;
        private readonly Guid m_ChannelId;
        private readonly long m_Sequence;

        public LiveSessionSubscriber(NetworkConnectionOptions options, Guid repositoryId, Guid sessionId, Guid channelId, long sequence)
            : base(options, true, FileHeader.DefaultMajorVersion, FileHeader.DefaultMinorVersion)
        {
            m_RepositoryId = repositoryId;
            m_SessionId = sessionId;
            m_ChannelId = channelId;
            m_Sequence = sequence;
        }

        public event MessageAvailableEventHandler MessageAvailable;

        /// <summary>
        /// Whether the server has paired this channel with the session's agent.
        /// </summary>
        public bool IsStreaming { get; private set; }

        public void SendToServer(SessionCriteria criteria)
        {
            SendMessage(new SendSessionCommandMessage(m_SessionId, criteria));
        }

        protected override bool RetryConnections
        {
            get { return false; }
        }

        protected override bool Connect()
        {
            SendMessage(new LiveViewStartCommandMessage(m_RepositoryId, m_SessionId, m_ChannelId, m_Sequence));
            return true;
        }

        protected override void TransferData()
        {
            NetworkMessage message;
            while ((message = ReadNetworkMessage()) != null)
            {
                if (message is PacketStreamStartCommandMessage)
                {
                    IsStreaming = true;
                }
                else if (message is LogMessageMessage)
                {
                    MessageAvailableEventHandler handler = MessageAvailable;
                    if (handler != null)
                        handler(this, new MessageAvailableEventArgs(new ReadOnlyLogMessage(null, ((LogMessageMessage)message).Message)));
                }
                else if (message is SessionClosedMessage || message is LiveViewStopCommandMessage)
                {
                    Close();
                    return;
                }
            }
        }
    }
}
