/*
 * Asks the receiving side for an agent's root directory and returns it as a string. The request is
 * an agent-type byte plus an instance id, and the response is one length-prefixed string.
 */
using System.IO;
using Privobex.Agents.Hosting;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.GetAgentRootPath)]
    internal sealed class GetAgentRootPathCommand : AgentCommand<string?>
    {
        public AgentType AgentType { get; set; }
        public string? InstanceId { get; set; }

        public override Task<string?> GetResponseAsync()
        {
            var rootPath = this.Connection.MetaAgentEnvironment.GetAgentRootPath(this.AgentType);
            return Task.FromResult<string?>(rootPath);
        }

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, new System.Text.UTF8Encoding(false), leaveOpen: true);
            writer.Write((byte)this.AgentType);
            writer.Write(this.InstanceId ?? string.Empty);
        }

        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            this.AgentType = (AgentType)reader.ReadByte();
            // A sender that writes only the type byte leaves nothing after it, so InstanceId stays
            // null. This check requires a seekable stream.
            if (stream.Position < stream.Length)
            {
                // potentially null from previous versions
                this.InstanceId = reader.ReadString();
                // An empty string maps back to null, which matches Serialize writing null as an
                // empty string.
                if (this.InstanceId == string.Empty)
                    this.InstanceId = null;
            }
        }

        public override void SerializeResponse(Stream stream, string? result) =>
            new BinaryWriter(stream, new System.Text.UTF8Encoding(false)).Write(result ?? string.Empty);

        /// <summary>
        /// A null result was sent as an empty string, so this returns an empty string, not null.
        /// </summary>
        public override string? DeserializeResponse(Stream stream) =>
            new BinaryReader(stream, System.Text.Encoding.UTF8).ReadString();
    }
}
