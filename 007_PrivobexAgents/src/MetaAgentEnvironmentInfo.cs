/*
 * Holds the platform and framework that a meta agent reports about its server; both are set once
 * in the constructor.
 */
namespace Privobex.Agents
{
    public sealed class MetaAgentEnvironmentInfo
    {
        public MetaAgentEnvironmentInfo(PrivobexAgentPlatform platform, PrivobexAgentFramework framework)
        {
            this.Platform = platform;
            this.Framework = framework;
        }

        public PrivobexAgentPlatform Platform { get; }
        public PrivobexAgentFramework Framework { get; }
    }
}
