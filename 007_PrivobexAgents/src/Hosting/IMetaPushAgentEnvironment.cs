/*
 * Adds a call that receives the connection context sent by SetConnectionContextCommand.
 */
using Privobex.Agents.Connections;

#nullable enable

namespace Privobex.Agents.Hosting
{
    internal interface IMetaPushAgentEnvironment : IMetaAgentEnvironment
    {
        void SetConnectionContext(IConnectionContext context);
    }
}
