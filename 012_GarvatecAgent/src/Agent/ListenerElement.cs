using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/listener section.
    /// </summary>
    public sealed class ListenerElement : ConfigurationSection
    {
    }
}
