using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/networkViewer section.
    /// </summary>
    public sealed class NetworkViewerElement : ConfigurationSection
    {
    }
}
