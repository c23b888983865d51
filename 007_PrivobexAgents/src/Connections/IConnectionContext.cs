/*
 * Session settings implemented by CreateSessionCommand and SetConnectionContextCommand, each of
 * which passes itself to the environment.
 */
using System.Security;

#nullable enable

namespace Privobex.Agents.Connections
{
    internal interface IConnectionContext
    {
        AgentType Product { get; }
        string? InstanceId { get; }
        bool Isolated { get; }
        string? UserName { get; }
        SecureString? Password { get; }
    }
}
