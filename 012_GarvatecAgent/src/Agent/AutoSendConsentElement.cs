using System.Configuration;

namespace Garvatec.Agent
{
    /// <summary>
    /// The garvatec/autoSendConsent section.
    /// </summary>
    public sealed class AutoSendConsentElement : ConfigurationSection
    {
    }
}
