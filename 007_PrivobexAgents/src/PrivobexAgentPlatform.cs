/*
 * Operating systems an agent reports; Windows is 0 and Linux is 1, sent as one byte.
 */
namespace Privobex.Agents
{
    public enum PrivobexAgentPlatform
    {
        Windows,
        Linux
    }
}
