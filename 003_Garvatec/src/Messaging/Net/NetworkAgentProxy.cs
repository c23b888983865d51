using System;
using System.Net.Security;
using System.Net.Sockets;
using Garvatec.Monitor;

namespace Garvatec.Messaging.Net
{
    /// <summary>
    ///     A class that proxies all the packets received or written to a particular socket connection.
	///     This should only be used for the proxying of an agent connection and its used primarily for
	///     live control and other live proxying.
    /// </summary>
    class NetworkAgentProxy : NetworkSocketProxy
    {
        /// <summary>
        ///     The lock to ensure thread-safety of multiple proxies for this connection.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// This is null until Start. Once set, OnSocketRead stops parsing packets and forwards raw
        /// bytes to this analyst.
        /// </summary>
        private NetworkAnalystProxy m_AnalystProxy;


        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="proxy">The server this object will proxy traffic for.</param>
        /// <param name="agentClient">The network connection to the agent.</param>
        internal NetworkAgentProxy(LiveMonitorServer proxy, TcpClient agentClient) : base(proxy, agentClient)
        {
        }

        /// <summary>
        /// Starts a live session with the specified analyst.
        /// </summary>
        /// <param name="analystProxy">The analyst proxy to begin recieving the live data.</param>
        public void Start(NetworkAnalystProxy analystProxy)
        {
            // Start may succeed only once per agent; a second call throws. Reads also take this
            // lock, so no read can fall between assigning the analyst and forwarding the leftover
            // data.
            lock (m_Lock)
            {
                if (m_AnalystProxy != null)
                {
                    throw new InvalidOperationException("There is already an analyst proxy assigned to this agent");
                }

                m_AnalystProxy = analystProxy;

                //Let the analyst know we're starting to stream.
                m_AnalystProxy.Write(new PacketStreamStartCommandPacket());

                // Bytes the serializer holds but has not turned into packets go out after the
                // start packet. The analyst then receives the stream from where parsing stopped.
                if (ReceiveSerializer.HaveUnusedData)
                {
                    //forward any data we already received
                    byte[] newBuffer = ReceiveSerializer.UnusedData;
                    m_AnalystProxy.Write(newBuffer, newBuffer.Length);
                }
            }

            //Let the agent know we're starting to stream.
            Write(new PacketStreamStartCommandPacket());
        }

        /// <summary>
        /// Gets the globally unique identifier for the agent session we're proxying.
        /// </summary>
        public Guid SessionId
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns a string representation of the <see cref="NetworkSocketProxy" />.
        /// </summary>
        /// <returns>A <see cref="System.String" /> describing the connection.</returns>
        public override string ToString()
        {
            return "Garvatec Agent " + base.ToString();
        }

        /// <summary>
        /// Performs any processing when a close request is received and acknowledges the close.
        /// </summary>
        protected override void OnClose()
        {
            // The agent is sent a stop for SessionId as the proxy closes. If no start or register
            // packet ever arrived, SessionId is Guid.Empty.
            lock (m_Lock)
            {
                Write(new LiveViewStopCommandPacket(SessionId));
            }
        }

        /// <summary>
        ///     This method actually does the socket read.
        /// </summary>
        protected override void OnSocketRead(byte[] buffer, int dataLength)
        {
            //Until an analyst is assigned we interpret the packets the agent sends;
            //afterwards we just forward the bytes.

            lock (m_Lock)
            {
                // Before Start, each read is parsed. Bytes that do not yet form a whole packet
                // stay in the serializer for the next read.
                if (m_AnalystProxy == null)
                {
                    //Haven't negotiated it, so let's see what we can do with it...
                    ReceiveSerializer.AppendData(buffer, dataLength);

                    NetworkPacket packet;
                    // This drains every complete packet from the data received so far. Packet
                    // types other than the three handled below are read and dropped.
                    do
                    {
                        packet = ReceiveSerializer.ReadNext();
                        if (packet != null)
                        {
                            if (packet is LiveViewStartCommandPacket)
                            {
                                var startPacket = (LiveViewStartCommandPacket)packet;
                                // SessionId is set before registering, so the server already sees
                                // the session id.
                                SessionId = startPacket.SessionId;
                                ProxyManager.RegisterAgentLiveView(this);
                            }
                            else if (packet is RegisterAgentCommandPacket)
                            {
                                var registerPacket = (RegisterAgentCommandPacket)packet;
                                SessionId = registerPacket.SessionId;
                                ProxyManager.RegisterAgent(this);
                            }
                            else if (packet is SessionHeaderPacket)
                            {
                                var headerPacket = (SessionHeaderPacket)packet;
                                ProxyManager.UpdateAgent(this, headerPacket);
                            }
                        }
                    } while (packet != null);
                }
                else
                {
                    //Have negotiated already, so forward the data...
                    m_AnalystProxy.Write(buffer, dataLength);
                }
            }
        }
    }
}
