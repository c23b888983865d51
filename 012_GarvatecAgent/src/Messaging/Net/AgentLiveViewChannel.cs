using System;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// One live view channel of the agent: announces itself with the viewer's channel id and, once the
    /// server has paired it with the viewer, sends the recent messages the viewer lacks and then every
    /// new message.
    /// </summary>
    internal sealed class AgentLiveViewChannel : NetworkClient
    {
        private readonly object m_Lock = new object();
        private readonly LiveViewStartCommandMessage m_Start;
        private bool m_Streaming;
        private long m_LastSent;

        public AgentLiveViewChannel(NetworkConnectionOptions options, LiveViewStartCommandMessage start)
            : base(options, true, FileHeader.DefaultMajorVersion, FileHeader.DefaultMinorVersion)
        {
            m_Start = start;
            Closed += (sender, e) => Log.MessageRecorded -= Log_MessageRecorded;
        }

        protected override bool RetryConnections
        {
            get { return false; }
        }

        protected override bool Connect()
        {
            SendMessage(m_Start);
            return true;
        }

        protected override void TransferData()
        {
            NetworkMessage message;
            while ((message = ReadNetworkMessage()) != null)
            {
                if (message is PacketStreamStartCommandMessage)
                {
                    lock (m_Lock)
                    {
                        if (m_Streaming)
                            continue;
                        m_Streaming = true;

                        // under the lock so that no new message goes out before the backlog
                        Log.MessageRecorded += Log_MessageRecorded;
                        m_LastSent = m_Start.Sequence;
                        foreach (LogMessage recent in Log.GetRecentMessages(m_Start.Sequence))
                            Send(recent);
                    }
                }
                else if (message is LiveViewStopCommandMessage)
                {
                    Close();
                    return;
                }
            }
        }

        private void Send(LogMessage message)
        {
            // a message written while the backlog went out comes twice: once is enough
            if (message.Sequence <= m_LastSent)
                return;

            SendMessage(new LogMessageMessage(message));
            m_LastSent = message.Sequence;
        }

        private void Log_MessageRecorded(LogMessage message)
        {
            try
            {
                lock (m_Lock)
                {
                    if (m_Streaming && !IsClosed)
                        Send(message);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.IO.IOException)
            {
                Close();
            }
        }
    }
}
