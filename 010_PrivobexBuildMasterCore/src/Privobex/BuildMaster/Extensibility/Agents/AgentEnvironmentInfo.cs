using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Privobex.Agents;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>What a server's agent runs on: its operating system, platform and temporary folder.</summary>
    public sealed class AgentEnvironmentInfo
    {
        /// <summary>The operating system's description ("Debian GNU/Linux 13…").</summary>
        public string OperatingSystem { get; init; }
        public PrivobexAgentPlatform Platform { get; init; }
        public string TempPath { get; init; }

        /// <summary>The environment of this process, with the temporary folder it uses.</summary>
        public static Task<AgentEnvironmentInfo> GetCurrentAsync(string tempPath) => Task.FromResult(new AgentEnvironmentInfo
        {
            OperatingSystem = RuntimeInformation.OSDescription,
            Platform = System.OperatingSystem.IsWindows() ? PrivobexAgentPlatform.Windows : PrivobexAgentPlatform.Linux,
            TempPath = tempPath
        });
    }
}
