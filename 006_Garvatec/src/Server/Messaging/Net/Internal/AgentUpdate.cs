using System;

using Garvatec.Messaging.Net;

namespace Garvatec.Server.Messaging.Net.Internal
{
    /// <summary>
    /// A message record that forwards a change to the agent collection to the client for display and is used when
    /// the controller thread has to pass an update to the client worker thread for delivery.
    /// </summary>
    internal class AgentUpdate
    {
        /// <summary>
        /// The properties are set only in this constructor. The record is handed from the
        /// controller thread to the client worker thread and does not change after it is built.
        /// </summary>
        public AgentUpdate(System.ComponentModel.ListChangedType listChangedType, Guid sessionId, SessionHeaderMessage sessionHeader)
        {
            ListChangedType = listChangedType;
            SessionId = sessionId;
            SessionHeader = sessionHeader;
        }

        public System.ComponentModel.ListChangedType ListChangedType { get; private set; }

        public Guid SessionId { get; private set; }

        public SessionHeaderMessage SessionHeader { get; private set; }
    }
}
