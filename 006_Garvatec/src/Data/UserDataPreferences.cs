using System.Configuration;

namespace Garvatec.Data
{
    /// <summary>
    /// The user's settings for how session data is shown.
    /// </summary>
    public class UserDataPreferences : ApplicationSettingsBase
    {
    }
}
