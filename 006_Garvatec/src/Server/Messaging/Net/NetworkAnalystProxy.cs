using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using Garvatec.Analyst.Data;
using Garvatec.Messaging.Net;

namespace Garvatec.Server.Messaging.Net
{
    /// <summary>
    /// Encapsulates a single analyst reading information from Garvatec agents - handles all interactions
    /// between the analyst and the proxy before an agent is matched
    /// </summary>
    internal class NetworkAnalystProxy : NetworkSocketProxy
    {
        /// <summary>
        /// Guards the repository, user and ids, which are written on the read thread and read from
        /// other threads.
        /// </summary>
        private readonly object m_Lock = new object();
        /// <summary>
        /// Guards only the link to an agent proxy.
        /// </summary>
        private readonly object m_ProxyLock = new object();

        private NetworkAgentProxy m_AgentProxy;
        private Guid m_RepositoryId;
        private string m_UserName;
        private Guid m_SessionId;
        private Guid m_ChannelId;

        /// <summary>
        /// Establish a new proxy
        /// </summary>
        /// <param name="proxy">The owning server</param>
        /// <param name="analystClient">The underlying TcpClient we use to communicate.</param>
        internal NetworkAnalystProxy(LiveMonitorServer proxy, TcpClient analystClient)
            : base(proxy, analystClient)
        {
        }

        /// <summary>
        /// The Id of the repository this analyst is querying.
        /// </summary>
        public Guid RepositoryId
        {
            get
            {
                Guid retVal;

                lock (m_Lock)
                {
                    retVal = m_RepositoryId;
                }

                return retVal;
            }
        }

        public string UserName
        {
            get
            {
                string retVal;

                lock (m_Lock)
                {
                    retVal = m_UserName;
                }

                return retVal;
            }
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
        /// Once linked, this socket carries the agent's raw relayed bytes, and a header written
        /// here would be mixed into that stream.
        /// </summary>
        public void SendSessionSummary(SessionHeaderMessage sessionHeader)
        {
            lock (m_ProxyLock)
            {
                if (m_AgentProxy != null)
                    throw new InvalidOperationException("The network analyst proxy is configured for live view usage and can't take session summary information");
            }

            Write(sessionHeader);
        }

        /// <summary>
        /// Sends a message to the analyst that the specified session has been closed so it should dump it
        /// from the active session list.
        /// </summary>
        /// <param name="sessionId"></param>
        public void SendSessionClose(Guid sessionId)
        {
            // Same rule as SendSessionSummary: a linked proxy carries only the relayed agent
            // stream.
            lock (m_ProxyLock)
            {
                if (m_AgentProxy != null)
                    throw new InvalidOperationException("The network analyst proxy is configured for live view usage and can't take session summary information");
            }

            Write(new SessionClosedMessage(sessionId));
        }

        /// <summary>
        /// Configures this proxy for live view usage passing the live sockets through on request.
        /// </summary>
        /// <param name="agentProxy">The agent proxy we are paired with.</param>
        public void StartLiveStream(NetworkAgentProxy agentProxy)
        {
            // Only records the link. Unlike the agent side, nothing is written to either socket
            // here.
            lock (m_ProxyLock)
            {
                if (m_AgentProxy != null)
                    throw new InvalidOperationException("There is already an analyst proxy assigned to this agent");

                m_AgentProxy = agentProxy;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(1024);

            sb.AppendLine("Garvatec Analyst " + base.ToString());

            // The getters lock m_Lock again. Monitor is reentrant, so nesting is allowed.
            lock (m_Lock)
            {
                sb.AppendFormat("Repository Id: {0}\r\n", RepositoryId);
                sb.AppendFormat("Session Id: {0}\r\n", SessionId);
                sb.AppendFormat("Channel Id: {0}\r\n", ChannelId);
                sb.AppendFormat("UserName: {0}\r\n", UserName);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Invoked when data is read from analyst's socket.  Only valid when we're not linked.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="dataLength"></param>
        protected override void OnSocketRead(byte[] buffer, int dataLength)
        {
            NetworkAgentProxy agentProxy;

            // Snapshot of the link, so one read is handled wholly in one mode.
            lock (m_ProxyLock)
            {
                agentProxy = m_AgentProxy;
            }

            //if we aren't paired yet - we need to see what kind of packet this is.
            if (agentProxy == null)
            {
                NetworkMessage packet;

                ReceiveSerializer.AppendData(buffer, dataLength);

                do
                {
                    packet = ReceiveSerializer.ReadNext();

                    //if the packet is a live viewstart command then we must record the relevant data and we can setup
                    //the proxy link.
                    if (packet != null)
                    {
                        if (packet is LiveViewStartCommandMessage)
                        {
                            LiveViewStartCommandMessage liveViewPacket = (LiveViewStartCommandMessage)packet;
                            // If Validate throws, the exception escapes OnSocketRead into the read
                            // callback, which fails and closes this proxy before any ids are
                            // stored.
                            liveViewPacket.Validate(); //make sure it all makes sense

                            lock (m_Lock)
                            {
                                m_RepositoryId = liveViewPacket.RepositoryId;
                                m_SessionId = liveViewPacket.SessionId;
                                m_ChannelId = liveViewPacket.ChannelId;
                            }

                            // Registered only after the ids are set, so the manager can match this
                            // analyst by session and channel.
                            ProxyManager.RegisterAnalystLiveView(this, liveViewPacket);
                            
                        } //if it's a live view start command
                        else if (packet is LiveViewStopCommandMessage)
                        {
                            //While this packet isn't super important since we should see a socket close immediately afterwards,
                            //it helps to have control via protocol instead of TCP/IP because proxies don't always pass
                            //socket open/close through reliably.
                            Close();
                            // Close has disposed the socket. Stop here so later buffered packets
                            // aren't acted on, and the read callback won't start another read.
                            return;
                        }
                        else if (packet is RegisterAnalystCommandMessage)
                        {
                            RegisterAnalystCommandMessage registerPacket = (RegisterAnalystCommandMessage)packet;

                            lock (m_Lock)
                            {
                                m_RepositoryId = registerPacket.RepositoryId;
                                m_UserName = registerPacket.UserName;
                            }

                            ProxyManager.RegisterAnalyst(this);
                        } //if it's a register analyst command
                        else if (packet is GetSessionHeadersCommandMessage)
                        {
                            //send the analyst our session headers so it is immediately up-to-date.
                            IEnumerable<SessionHeaderMessage> sessionHeaders = ProxyManager.ActiveSessionHeaders;

                            // A null collection from the manager is treated as no active sessions.
                            if (sessionHeaders != null)
                            {
                                foreach (SessionHeaderMessage headerMessage in sessionHeaders)
                                {
                                    Write(headerMessage);
                                }
                            } //if
                        }
                        else
                        {
                            // Unknown packets are logged, not fatal. The loop keeps reading the
                            // packets that follow.
                            if (Monitor.Log.SilentMode == false)
                                Monitor.Log.Write(LogMessageSeverity.Error, "Loupe.Network.Proxy", "Unexpected packet type received from Analyst", "Packet Type: {0}\r\n{1}", packet.GetType().FullName, packet);
                        }
                    } //if (packet != null)
                } while (packet != null);
            }
            else
            {
                // Once linked, analyst bytes go to the agent unparsed.
                agentProxy.Write(buffer, dataLength);
            }
        }
    }
}
