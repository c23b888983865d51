using System;
using System.Text;
using Garvatec.Messaging.Net;
using System.Net.Sockets;

namespace Garvatec.Server.Messaging.Net
{
    /// <summary>
    /// Encapsulates a single agent that wishes to publish live information
    /// </summary>
    internal class NetworkAgentProxy : NetworkSocketProxy
    {
        /// <summary>
        /// Guards the session and channel ids, which are written on the socket read thread and read
        /// from other threads.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// Guards only the pairing with an analyst, so pairing checks never wait on id access.
        /// </summary>
        private readonly object m_ProxyLock = new object();

        private NetworkAnalystProxy m_AnalystProxy;
        private Guid m_SessionId;
        private Guid m_ChannelId;

        /// <summary>
        /// Establish a new proxy
        /// </summary>
        /// <param name="server">The owning server</param>
        /// <param name="agentClient">The underlying TcpClient we use to communicate.</param>
        internal NetworkAgentProxy(LiveMonitorServer server, TcpClient agentClient)
            : base(server, agentClient)
        {
        }

        public Guid SessionId
        {
            get
            {
                Guid retVal;

                lock (m_Lock)
                {
                    retVal = m_SessionId;
                }

                return retVal;
            }
        }
        public Guid ChannelId
        {
            get
            {
                Guid retVal;

                lock (m_Lock)
                {
                    retVal = m_ChannelId;
                }

                return retVal;
            }
        }

        /// <summary>
        /// Starts transmitting the live packet stream to the specified analyst, after notifying the agent that it should
        /// resume heartbeats.
        /// </summary>
        /// <param name="analystProxy">The analyst proxy we are paired with.</param>
        public void StartLiveStream(NetworkAnalystProxy analystProxy)
        {
            byte[] unusedData;

            // Pairing happens at most once; a second call throws and leaves the first analyst in
            // place.
            lock (m_ProxyLock)
            {
                if (m_AnalystProxy != null)
                    throw new InvalidOperationException("There is already an analyst proxy assigned to this agent");

                m_AnalystProxy = analystProxy;

                //this seems a little backwards, called from the Analyst's proxy, but it is correct.
                m_AnalystProxy.Write(new PacketStreamStartCommandMessage());

                // Bytes the serializer already received beyond its last complete packet belong to
                // the live stream, so they go to the analyst before any later socket data.
                if (ReceiveSerializer.HaveUnusedData)
                {
                    unusedData = ReceiveSerializer.UnusedData;

                    m_AnalystProxy.Write(unusedData, unusedData.Length);
                }
            }

            // The agent is told to start only after the analyst link is set and the leftover bytes
            // have been flushed, so everything it sends next is forwarded in order. The write
            // happens outside m_ProxyLock.
            Write(new PacketStreamStartCommandMessage());
        }

        /// <summary>
        /// Loads a new clock drift value from the agent.
        /// </summary>
        public void UpdateClockDrift()
        {
            // Once paired, OnSocketRead forwards agent bytes unparsed, so a clock drift reply
            // would never be read here.
            lock (m_ProxyLock)
            {
                if (m_AnalystProxy != null)
                    throw new InvalidOperationException("This proxy is being used to pass live stream data and can't be used to update clock drift");
            }

            Write(new ClockDriftMessage(SessionId));
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);

            sb.AppendLine("Garvatec Agent " + base.ToString());

            // The property getters take m_Lock again. Monitor is reentrant, so this does not
            // deadlock.
            lock (m_Lock)
            {
                sb.AppendFormat("Session Id: {0}\r\n", SessionId);
                sb.AppendFormat("Channel Id: {0}\r\n", ChannelId);
            }

            return sb.ToString();
        }

        protected override void OnClose()
        {
            // Runs from the base Close before the socket is disposed, so the agent can still
            // receive the stop command.
            Write(new LiveViewStopCommandMessage(ChannelId, SessionId));
        }

        /// <summary>
        /// Invoked when data is read from the agent's socket.  Agent sockets are unidirectional - they only send
        /// data, so our only reason to read is to detect when they disconnect so we can shut down the proxy.
        /// </summary>
        /// <param name="buffer">The buffer we've read.</param>
        /// <param name="dataLength">The count of valid bytes in the buffer.</param>
        protected override void OnSocketRead(byte[] buffer, int dataLength)
        {
            NetworkAnalystProxy analystProxy;

            // Takes a snapshot of the pairing, so the branch below acts on one consistent value
            // even if pairing happens during the read.
            lock (m_ProxyLock)
            {
                analystProxy = m_AnalystProxy;
            }

            //if we aren't paired yet - we need to see what kind of packet this is.
            if (analystProxy == null)
            {
                NetworkMessage packet;

                // Appends the new bytes, then drains every complete packet. ReadNext returns null
                // when no complete packet is left, and any partial bytes stay buffered for the
                // next read.
                ReceiveSerializer.AppendData(buffer, dataLength);

                do
                {
                    packet = ReceiveSerializer.ReadNext();

                    //if the packet is a live view start command then we must record the relevant data and we can setup
                    //the proxy link.
                    if (packet != null)
                    {
                        if (packet is LiveViewStartCommandMessage)
                        {
                            LiveViewStartCommandMessage liveViewPacket = (LiveViewStartCommandMessage)packet;

                            lock (m_Lock)
                            {
                                // The ids are stored before registering, so the manager sees them
                                // when it pairs this proxy.
                                m_SessionId = liveViewPacket.SessionId;
                                m_ChannelId = liveViewPacket.ChannelId;
                            }

                            ProxyManager.RegisterAgentLiveView(this);
                        } //if it's a live view start command
                        else if (packet is RegisterAgentCommandMessage)
                        {
                            RegisterAgentCommandMessage registerPacket = (RegisterAgentCommandMessage)packet;

                            lock (m_Lock)
                            {
                                m_SessionId = registerPacket.SessionId;
                            }

                            ProxyManager.RegisterAgent(this);
                        } //if it's a register agent command
                        else if (packet is SessionHeaderMessage)
                        {
                            SessionHeaderMessage sessionSummary = (SessionHeaderMessage)packet;
                            ProxyManager.UpdateAgent(this, sessionSummary);
                        } //if it's a session summary message
                        else if (packet is ClockDriftMessage)
                        {
                            ClockDriftMessage clockDriftMessage = (ClockDriftMessage)packet;
                            // Any packet type not matched above is dropped without logging.
                            ProxyManager.UpdateAgentDrift(this, clockDriftMessage);
                        }
                    } //if (packet != null)
                } while (packet != null);
            }
            else
            {
                // Once paired, bytes are copied through with no parsing, so packet boundaries are
                // whatever the socket delivered.
                analystProxy.Write(buffer, dataLength);
            } //if we're already linked, we just need to copy our buffer to the other proxy - we never filter the agent data

        }
    }
}
