using System;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>An error that a command raised on the agent: its message, its type there and its full text.</summary>
    public sealed class RemoteAgentException : Exception
    {
        public RemoteAgentException(string message, string remoteTypeName, string remoteDetails) : base(message)
        {
            this.RemoteTypeName = remoteTypeName;
            this.RemoteDetails = remoteDetails;
        }

        public string RemoteTypeName { get; }
        public string RemoteDetails { get; }

        public override string ToString() => this.RemoteDetails;
    }
}
