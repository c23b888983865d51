/*
 * Lists three encryption modes for agent connections; None is 0, the default value.
 */
namespace Privobex.Agents
{
    public enum AgentEncryptionMode
    {
        None = 0,
        Ssl = 1,
        Aes = 2
    }
}
