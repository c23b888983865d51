/*
 * Tells a pull-agent environment to end the session with the given id. The request is just that id
 * as a 32-bit integer, and there is no response.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

#nullable enable
namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.TerminateSession)]
    internal sealed class TerminateSessionCommand : AgentCommand
    {
        public int SessionId { get; set; }

        public override Task ExecuteAsync()
        {
            // Any other environment type rejects the command with NotSupportedException.
            if (this.Connection.MetaAgentEnvironment is not IMetaPullAgentEnvironment pullAgent)
                throw new NotSupportedException("TerminateSession command is only supported using the Pull Agent.");

            pullAgent.TerminateSession(this.SessionId);

            return Util.CompletedTask;
        }

        protected override void Serialize(Stream stream) => stream.WriteInt32(this.SessionId);

        protected override void Deserialize(Stream stream)
        {
            this.SessionId = stream.ReadInt32();
        }
    }
}
