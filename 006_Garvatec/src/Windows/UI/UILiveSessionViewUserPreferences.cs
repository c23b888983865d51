using System.Linq;

using System.ComponentModel;
using System.Configuration;
using System.Windows.Forms;
using Garvatec.Analyst.Data;



namespace Garvatec.Windows.UI
{
    /// <summary>
    /// Adds session-specific preferences for the live session view
    /// </summary>
    /// <remarks>End users shouldn't be using this class. It's available for use by code we ship.</remarks>
    internal class UILiveSessionViewUserPreferences : FormUserPreferences
    {
        private readonly UILiveSessionView m_LiveSessionView; //used at all times when saving settings.

        /// <summary>
        /// The same view is passed to the base as a Form and kept here as a UILiveSessionView so
        /// SaveSettings can be called.
        /// </summary>
        public UILiveSessionViewUserPreferences(UILiveSessionView mainWindow, bool preserveFormDefaults = false, string settingsKey = null)
            : base((Form)mainWindow, preserveFormDefaults, settingsKey)
        {
            m_LiveSessionView = mainWindow; //redundant but added to read well!
        }

        /// <summary>
        /// Get or set the severity of the filter used.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("verbose")]
        public LogMessageSeverity SeverityFilter
        {
            // The cast assumes the stored value is a LogMessageSeverity; the default "verbose"
            // must parse to a member of that enum.
            get { return (LogMessageSeverity)this["SeverityFilter"]; }
            set { this["SeverityFilter"] = value; }
        }

        /// <summary>
        /// Get or set the flag for whether or not the pane detail will be shown in the data grid.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("true")]
        public bool ShowDetailsInGrid
        {
            // Property names in the indexer must match the property names, since the settings
            // provider keys values by them.
            get { return (bool)this["ShowDetailsInGrid"]; }
            set { this["ShowDetailsInGrid"] = value; }
        }

        /// <summary>
        /// Raised from the settings class.
        /// </summary>
        protected override void OnSettingsSaving(object sender, CancelEventArgs e)
        {
            // The view copies its current state into these settings before the base saves them, so
            // the saved values match what is on screen; calling base first would persist stale
            // values.
            m_LiveSessionView.SaveSettings(); //synchronizes its setting to these

            //Pass along to base implementation.
            base.OnSettingsSaving(sender, e);
        }
    }
}
