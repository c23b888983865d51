/*
 * Answers a health check with true. No request or response bytes are sent, and the caller's
 * DeserializeResponse returns true without reading, so any reply counts as the process being
 * alive.
 */
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Commands
{
    [AgentCommand(MessageTypeCodes.HealthCheck)]
    internal sealed class HostedProcessHealthCheckCommand : AgentCommand<bool>
    {
        private static Task<bool>? TrueTask;
        public override Task<bool> GetResponseAsync() => TrueTask ??= Task.FromResult(true);
        public override void SerializeResponse(Stream stream, bool result)
        {
        }
        public override bool DeserializeResponse(Stream stream) => true;

        protected override void Serialize(Stream stream)
        {
        }

        protected override void Deserialize(Stream stream)
        {
        }
    }
}
