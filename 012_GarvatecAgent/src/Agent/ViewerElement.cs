using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/viewer section.
    /// </summary>
    public sealed class ViewerElement : ConfigurationSection
    {
    }
}
