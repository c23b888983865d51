/*
 * Protocol version numbers. PullAgent1 has the same value as Agent1 (1000), so code that switches
 * on the version treats the two alike.
 */
namespace Privobex.Agents
{
    internal static class AgentProtocolVersions
    {
        public const int Agent1 = 1000;
        public const int Agent2 = 2000;
        public const int PullAgent1 = 1000;
    }
}
