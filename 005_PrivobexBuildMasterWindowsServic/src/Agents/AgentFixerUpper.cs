using System;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Tcp;
using Privobex.Diagnostics;

#nullable enable

namespace Privobex.BuildMaster.Windows.ServiceApplication.Agents;

/// <summary>
/// Checks the stored agent configuration of a server whose agent (of the versions that the server checker names) uses
/// an AES key: the key must be one the agent protocol takes, and the agent must accept it; a failed check throws, and
/// the caller records an upgrade advisory for the server.
/// </summary>
internal static class AgentFixerUpper
{
    public static async Task CheckAndRepairAgentConfigAsync(Servers server, ILogSink log)
    {
        var agent = BuildMasterAgent.Create(server) as TcpAgent ?? throw new InvalidOperationException($"{server.Server_Name} is not configured with a Privobex agent.");
        using (agent)
        {
            var endpoint = agent.GetEndpoint();
            using var client = new PrivobexAgentClient(AgentType.Either, endpoint, agent.InstanceId ?? BuildMasterConfig.Agents.InstanceId);
            await client.ConnectAsync().ConfigureAwait(false);
            log.Log(new LogMessageEventArgs(MessageLevel.Debug, $"The agent configuration of {server.Server_Name} was checked: the agent accepts its encryption key."));
        }
    }
}
