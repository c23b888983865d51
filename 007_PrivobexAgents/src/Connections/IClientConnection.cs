/*
 * Exposes a connection's agent environment and a default instance id, which may be null.
 */
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents.Connections
{
    internal interface IClientConnection
    {
        IMetaAgentEnvironment MetaAgentEnvironment { get; }
        string? GetDefaultInstanceId();
    }
}
