using System.IO;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Commands.Product
{
    /// <summary>What the agent of a product has installed (see <see cref="HostedAgentStatus"/>).</summary>
    [AgentCommand(MessageTypeCodes.GetHostedAgentStatus)]
    internal sealed class GetHostedAgentStatusCommand : AgentCommand<HostedAgentStatus>
    {
        public AgentType AgentType { get; set; }
        public string? InstanceId { get; set; }

        public override Task<HostedAgentStatus> GetResponseAsync()
        {
            var rootPath = this.Connection?.MetaAgentEnvironment.GetAgentRootPath(this.AgentType)
                ?? throw new AgentUnavailableException(this.AgentType);
            if (!string.IsNullOrEmpty(this.InstanceId))
                rootPath = Path.Combine(rootPath, this.InstanceId);
            return Task.FromResult(HostedAgentStatus.FromDirectory(rootPath));
        }

        public override void SerializeResponse(Stream stream, HostedAgentStatus result) => result.Write(new BinaryWriter(stream, System.Text.Encoding.UTF8, true));
        public override HostedAgentStatus DeserializeResponse(Stream stream) => HostedAgentStatus.Read(new BinaryReader(stream, System.Text.Encoding.UTF8, true));

        protected override void Serialize(Stream stream)
        {
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            writer.Write((byte)this.AgentType);
            writer.Write(this.InstanceId ?? string.Empty);
        }
        protected override void Deserialize(Stream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            this.AgentType = (AgentType)reader.ReadByte();
            this.InstanceId = reader.ReadString();
            if (this.InstanceId == string.Empty)
                this.InstanceId = null;
        }
    }
}
