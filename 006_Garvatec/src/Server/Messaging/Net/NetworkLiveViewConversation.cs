using System;
using Garvatec.Analyst.Data;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;

namespace Garvatec.Server.Messaging.Net
{
    /// <summary>
    /// A single logical conversation between a Garvatec.Agent and a Garvatec.Analyst for live viewing.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Agent: {Source}, Analyst: {Destination}, Id: {Id}")]
    internal class NetworkLiveViewConversation : NetworkConversation
    {
        /// <summary>
        /// Creates a reversed proxy for analysts
        /// </summary>
        /// <param name="agentProxy"></param>
        /// <param name="analystProxy"></param>
        /// <param name="channelId"></param>
        public NetworkLiveViewConversation(NetworkAgentProxy agentProxy, NetworkAnalystProxy analystProxy, Guid channelId) : base(agentProxy, analystProxy, channelId)
        {
        }

        /// <summary>
        /// The agent end of this proxy conversation.
        /// </summary>
        public new NetworkAgentProxy Source
        {
            // The cast holds because the constructor accepts only an agent proxy as source.
            get { return (NetworkAgentProxy)base.Source; }
        }

        /// <summary>
        /// The analyst end of this proxy conversation.
        /// </summary>
        public new NetworkAnalystProxy Destination
        {
            // The cast holds because the constructor accepts only an analyst proxy as destination.
            get { return (NetworkAnalystProxy)base.Destination; }
        }

        public override string ToString()
        {
            return string.Format("Id: {0}\r\nSession Id: {1}\r\n{2}\r\n{3}", Id, Source.SessionId, Source, Destination);
        }

        /// <summary>
        /// Starts the connection so the proxies can send and receive data as needed.
        /// </summary>
        protected override void OnStart()
        {
            //this doesn't stream this data, but we link the two so they'll wait to start streaming until
            //both are ready.
            if (Log.SilentMode == false)
                Log.Write(LogMessageSeverity.Verbose, "Loupe.Network.Proxy", "New proxy conversation starting", "Id: {0}\r\nSession Id: {1}\r\n{2}\r\n{3}", Id, Source.SessionId, Source, Destination);

            // The analyst is linked first. The agent's StartLiveStream then sends the start
            // commands, so both ends are linked before the agent is told to stream. Either call
            // throws if that end is already paired.
            Destination.StartLiveStream(Source);
            Source.StartLiveStream(Destination);
        }

        /// <summary>
        /// Initiated the closing of the connection
        /// </summary>
        protected override void OnClose()
        {
            // Only logs here. The stop command to the agent is sent by the agent proxy's own
            // OnClose when it is closed.
            if (Log.SilentMode == false)
                Log.Write(LogMessageSeverity.Verbose, "Loupe.Network.Proxy", "Proxy conversation closing", "Id: {0}\r\nSession Id: {1}\r\n{2}\r\n{3}", Id, Source.SessionId, Source, Destination);
        }
    }
}
