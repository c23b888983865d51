/*
 * Holds per-user preferences saved through ApplicationSettingsBase; each property reads and writes
 * the indexer entry named after itself, and both default to true until the user stores a value.
 */
using System.Configuration;


namespace Garvatec.Windows.UI
{
    public class AnalystSettings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        [DefaultSettingValue("true")]
        public bool ShowNewSessionDesktopAlert
        {
            get
            {
                return (bool)(this["ShowNewSessionDesktopAlert"]);
            }
            set
            {
                this["ShowNewSessionDesktopAlert"] = value;
            }
        }

        [DefaultSettingValue("true")]
        [UserScopedSetting]
        public bool EnableLiveSessionServer
        {
            get { return (bool)this["EnableLiveSessionServer"]; }
            set { this["EnableLiveSessionServer"] = value; }
        }
    }
}
