/*
 * Exception for an agent type that isn't available on this server. Its message names the agent
 * type, and the type survives binary serialization as an int under "AgentType". The dispatcher
 * sends the same int next to the exception's type name.
 */
using System;
using System.Runtime.Serialization;

namespace Privobex.Agents
{
    [Serializable]
    public class AgentUnavailableException : Exception
    {
        public AgentUnavailableException(AgentType agentType)
        {
            this.AgentType = agentType;
        }
        protected AgentUnavailableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.AgentType = (AgentType)info.GetInt32("AgentType");
        }

        public AgentType AgentType { get; }

        public override string Message => this.AgentType.ToString() + " agent is not available on this server.";

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("AgentType", (int)this.AgentType);
        }
    }
}
