using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>What a server's agent runs on: its operating system, platform and temporary folder.</summary>
    public sealed class AgentEnvironmentInfo
    {
        /// <summary>The operating system's description ("Debian GNU/Linux 13…").</summary>
        public string? OperatingSystem { get; init; }
        public PrivobexAgentPlatform Platform { get; init; }
        public string? TempPath { get; init; }

        /// <summary>The environment of this process, with the temporary folder it uses.</summary>
        public static Task<AgentEnvironmentInfo> GetCurrentAsync(string? tempPath) => Task.FromResult(new AgentEnvironmentInfo
        {
            OperatingSystem = RuntimeInformation.OSDescription,
            Platform = System.OperatingSystem.IsWindows() ? PrivobexAgentPlatform.Windows : PrivobexAgentPlatform.Linux,
            TempPath = tempPath
        });

        internal void Write(BinaryWriter writer)
        {
            writer.Write(this.OperatingSystem ?? string.Empty);
            writer.Write((byte)this.Platform);
            writer.Write(this.TempPath ?? string.Empty);
        }
        internal static AgentEnvironmentInfo Read(BinaryReader reader) => new()
        {
            OperatingSystem = reader.ReadString(),
            Platform = (PrivobexAgentPlatform)reader.ReadByte(),
            TempPath = reader.ReadString()
        };
    }
}
