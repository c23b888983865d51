/*
 * Reports the receiving process's operating system and framework as two bytes. The request has no
 * body, so Serialize and Deserialize write and read nothing.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.GetMetaAgentEnvironmentInfo)]
    internal sealed class GetMetaAgentEnvironmentInfoCommand : AgentCommand<MetaAgentEnvironmentInfo>
    {
        public override Task<MetaAgentEnvironmentInfo> GetResponseAsync()
        {
            var info = GetInfo();
            return Task.FromResult(info);
        }

        public override void SerializeResponse(Stream stream, MetaAgentEnvironmentInfo result)
        {
            // The response is exactly two bytes, platform then framework, and DeserializeResponse
            // reads them back in the same order.
            stream.WriteByte((byte)result.Platform);
            stream.WriteByte((byte)result.Framework);
        }

        public override MetaAgentEnvironmentInfo DeserializeResponse(Stream stream)
        {
            var platform = (PrivobexAgentPlatform)stream.ReadByte();
            var framework = (PrivobexAgentFramework)stream.ReadByte();
            return new(platform, framework);
        }

        protected override void Serialize(Stream stream)
        {
        }

        protected override void Deserialize(Stream stream)
        {
        }

        private static MetaAgentEnvironmentInfo GetInfo()
        {
            // Starts at Windows, so any operating system other than Linux is also reported as
            // Windows.
            var platform = PrivobexAgentPlatform.Windows;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                platform = PrivobexAgentPlatform.Windows;
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                platform = PrivobexAgentPlatform.Linux;

            // The framework is always reported as Net50, wherever the code runs.
            var framework = PrivobexAgentFramework.Net50;

            return new(platform, framework);
        }
    }
}
