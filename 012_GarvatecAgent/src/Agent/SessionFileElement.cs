using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/sessionFile section.
    /// </summary>
    public sealed class SessionFileElement : ConfigurationSection
    {
    }
}
