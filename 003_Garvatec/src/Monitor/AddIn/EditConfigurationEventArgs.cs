using System;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Arguments for use when an add in wants the host to edit configuration
    /// </summary>
    internal class EditConfigurationEventArgs : EventArgs
    {
        /// <summary>
        /// Create a new edit configuration event arguments instance
        /// </summary>
        public EditConfigurationEventArgs(GlobalAddIn addIn)
        {
            // Null is not checked here. AddInManager.ConfigurationEdit passes only valid add-ins
            // whose attribute names a configuration editor.
            AddIn = addIn;
        }

        /// <summary>
        /// The Add In whose configuration should be edited
        /// </summary>
        public GlobalAddIn AddIn { get; private set; }
    }
}
