/*
 * Adds session handling: CreateSession returns an integer id, which TerminateSession takes back.
 */
using Privobex.Agents.Connections;

#nullable enable

namespace Privobex.Agents.Hosting
{
    internal interface IMetaPullAgentEnvironment : IMetaAgentEnvironment
    {
        int CreateSession(IConnectionContext context);
        void TerminateSession(int sessionId);
    }
}
