/*
 * Runs the agent's side of a live monitor connection on top of NetworkClient. On every new
 * connection it registers the session id and sends the session header, and a one-second timer
 * resends the header only when its message count has changed. Each LiveViewStartCommandMessage
 * from the server starts an AgentLiveViewChannel, which is kept in a locked list until it reports
 * Closed. EndSession stops the timer, sends a final header marked Normal when connected, and
 * closes the channels and then itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    /// The agent's control channel to a live monitor server: registers the session, sends its header
    /// whenever it changed (checked each second), and opens a live view channel for each viewer the
    /// server asks for.
    /// </summary>
    internal sealed class AgentLiveClient : NetworkClient
    {
        private readonly object m_Lock = new object();
        private readonly List<AgentLiveViewChannel> m_Channels = new List<AgentLiveViewChannel>();
        private readonly Timer m_HeaderTimer;
        private int m_SentMessageCount = -1;

        public AgentLiveClient(NetworkConnectionOptions options)
            : base(options, true, FileHeader.DefaultMajorVersion, FileHeader.DefaultMinorVersion)
        {
            // The timer starts in the constructor, before any connection exists; until then each
            // tick records the count but sends nothing, and Connect later sends regardless.
            m_HeaderTimer = new Timer(state => SendHeaderIfChanged(false), null, 1000, 1000);
        }

        /// <summary>
        /// Tells the server the session ended, then closes all channels.
        /// </summary>
        public void EndSession()
        {
            // Disposed first so the timer schedules no further header sends.
            m_HeaderTimer.Dispose();

            SessionHeader header = Log.GetSessionHeader();
            header.Status = Analyst.Data.SessionStatus.Normal;
            try
            {
                if (IsConnected)
                    SendMessage(new SessionHeaderMessage(header, TimeSpan.Zero));
            }
            catch (InvalidOperationException) { }
            catch (System.IO.IOException) { }

            AgentLiveViewChannel[] channels;
            lock (m_Lock)
            {
                // The list is copied and cleared under the lock, and the channels are closed
                // outside it. Each Close raises Closed, whose handler removes the channel from
                // m_Channels, and that must not happen while the list is being enumerated.
                channels = m_Channels.ToArray();
                m_Channels.Clear();
            }
            foreach (AgentLiveViewChannel channel in channels)
                channel.Close();

            Close();
        }

        protected override bool Connect()
        {
            // Registration goes before the header. Passing true resends the header on every
            // reconnection, even if the count is unchanged.
            SendMessage(new RegisterAgentCommandMessage(Log.SessionSummary.Id));
            SendHeaderIfChanged(true);
            return true;
        }

        protected override void TransferData()
        {
            NetworkMessage message;
            while ((message = ReadNetworkMessage()) != null)
            {
                LiveViewStartCommandMessage start = message as LiveViewStartCommandMessage;
                if (start != null)
                {
                    AgentLiveViewChannel channel = new AgentLiveViewChannel(GetOptions(), start);
                    channel.Closed += Channel_Closed;
                    lock (m_Lock)
                    {
                        m_Channels.Add(channel);
                    }
                    channel.Start();
                }
            }
        }

        private void Channel_Closed(object sender, EventArgs e)
        {
            lock (m_Lock)
            {
                m_Channels.Remove((AgentLiveViewChannel)sender);
            }
        }

        private void SendHeaderIfChanged(bool always)
        {
            try
            {
                SessionHeader header = Log.GetSessionHeader();
                lock (m_Lock)
                {
                    if (!always && header.MessageCount == m_SentMessageCount)
                        return;
                    // The count is recorded before sending, even when not connected or when the
                    // send then fails. That header therefore waits for the next change or
                    // reconnection.
                    m_SentMessageCount = header.MessageCount;
                }

                if (IsConnected)
                    SendMessage(new SessionHeaderMessage(header, TimeSpan.Zero));
            }
            catch (InvalidOperationException) { }
            catch (System.IO.IOException) { }
        }
    }
}
