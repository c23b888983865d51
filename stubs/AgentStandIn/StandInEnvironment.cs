using System.Collections.Concurrent;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.StandIn;

/// <summary>
/// The agent's meta environment: it hosts the BuildMaster agent (installed under its root folder) and runs everything
/// as the account it was started under, so a connection that asks for another product or another user is refused.
/// </summary>
internal sealed class StandInEnvironment(string rootPath) : IMetaPushAgentEnvironment, IMetaPullAgentEnvironment
{
    private readonly ConcurrentDictionary<int, IConnectionContext> sessions = new();
    private int lastSessionId;

    public string GetAgentRootPath(AgentType agentType) => agentType is AgentType.BuildMaster or AgentType.Either
        ? Path.Combine(rootPath, nameof(AgentType.BuildMaster))
        : throw new AgentUnavailableException(agentType);

    public void SetConnectionContext(IConnectionContext context) => Check(context);

    public int CreateSession(IConnectionContext context)
    {
        Check(context);
        int id = Interlocked.Increment(ref this.lastSessionId);
        this.sessions[id] = context;
        return id;
    }
    public void TerminateSession(int sessionId) => this.sessions.TryRemove(sessionId, out _);

    private static void Check(IConnectionContext context)
    {
        if (context.Product is not (AgentType.BuildMaster or AgentType.Either))
            throw new AgentUnavailableException(context.Product);
        if (!string.IsNullOrEmpty(context.UserName) && !string.Equals(context.UserName, Environment.UserName, StringComparison.OrdinalIgnoreCase))
            throw new AgentConnectionException(AgentConnectionError.CredentialMismatch, $"This agent runs as {Environment.UserName} and cannot run as {context.UserName}.");
    }
}
