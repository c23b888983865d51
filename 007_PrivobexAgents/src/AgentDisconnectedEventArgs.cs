/*
 * Event data for an agent disconnect, telling whether the connection closed gracefully.
 */
using System;

namespace Privobex.Agents
{
    internal sealed class AgentDisconnectedEventArgs : EventArgs
    {
        public AgentDisconnectedEventArgs(bool graceful)
        {
            this.Graceful = graceful;
        }

        public bool Graceful { get; }
    }
}
