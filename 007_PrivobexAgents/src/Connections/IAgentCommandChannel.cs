using System;
using System.Threading;
using System.Threading.Tasks;

#nullable enable

namespace Privobex.Agents.Connections
{
    /// <summary>Carries commands to an agent and their responses back.</summary>
    internal interface IAgentCommandChannel
    {
        /// <summary>Sends the command and completes with its response (null for commands without one).</summary>
        Task<object?> ExecuteCommandAsync(AgentCommand command, CancellationToken cancellationToken = default);
        /// <summary>Sends data to a running command.</summary>
        Task SubmitDataAsync(Guid commandId, byte[] data);
        /// <summary>Asks the agent to cancel a running command.</summary>
        Task CancelCommandAsync(Guid commandId);
    }
}
