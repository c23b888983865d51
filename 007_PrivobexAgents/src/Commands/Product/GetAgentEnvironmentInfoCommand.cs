using System.IO;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Commands.Product
{
    /// <summary>The operating system, platform and temporary folder of the agent's machine.</summary>
    [AgentCommand(MessageTypeCodes.GetAgentEnvironmentInfo)]
    internal sealed class GetAgentEnvironmentInfoCommand : AgentCommand<AgentEnvironmentInfo>
    {
        public override Task<AgentEnvironmentInfo> GetResponseAsync() => AgentEnvironmentInfo.GetCurrentAsync(CleanTempDirectoryJob.AgentTempPath);

        public override void SerializeResponse(Stream stream, AgentEnvironmentInfo result) => result.Write(new BinaryWriter(stream, System.Text.Encoding.UTF8, true));
        public override AgentEnvironmentInfo DeserializeResponse(Stream stream) => AgentEnvironmentInfo.Read(new BinaryReader(stream, System.Text.Encoding.UTF8, true));

        protected override void Serialize(Stream stream)
        {
        }
        protected override void Deserialize(Stream stream)
        {
        }
    }
}
