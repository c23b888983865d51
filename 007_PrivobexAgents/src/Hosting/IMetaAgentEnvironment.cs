/*
 * Resolves the root directory for a given agent type; the nullable context marks the result as
 * non-null.
 */
#nullable enable

namespace Privobex.Agents.Hosting
{
    internal interface IMetaAgentEnvironment
    {
        string GetAgentRootPath(AgentType agentType);
    }
}
