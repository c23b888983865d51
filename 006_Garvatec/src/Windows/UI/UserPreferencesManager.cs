using System;
using Garvatec.Analyst;
using Garvatec.Data;

namespace Garvatec.Windows.UI
{
    /// <summary>
    /// Single point of process to hold onto user preferences manager objects
    /// </summary>
    public class UserPreferencesManager
    {
        /// <summary>
        /// One lock guards both lazy fields, so each preferences object is created at most once
        /// even when first read from several threads.
        /// </summary>
        private readonly object m_Lock = new object();
        private UserDataPreferences m_DataPreferences;
        private AnalystSettings m_AnalystPreferences;
 
        /// <summary>
        /// Get the user data preferences. These preferences are saved as user data when they are changed.
        /// </summary>
        public UserDataPreferences Data
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_DataPreferences == null)
                    {
                        // Created on first access only; later reads return this same instance.
                        m_DataPreferences = new UserDataPreferences();
                    }

                    return m_DataPreferences;
                }
            }
        }

        /// <summary>
        /// Get the user Analyst settings. These settings are saved as part of the main user settings when they are changed.
        /// </summary>
        public AnalystSettings Analyst
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_AnalystPreferences == null)
                    {
                        // Same lazy rule as Data: one shared instance for the life of this
                        // manager.
                        m_AnalystPreferences = new AnalystSettings();
                    }

                    return m_AnalystPreferences;
                }
            }
        }
    }
}
