/*
 * Adapts a registered ISessionAnalyzer for the monitor. The analyzer is initialized with the
 * repository add-in it belongs to, Process hands it a session to analyze, and configuration
 * changes are passed on with any exception logged instead of propagated.
 */
using System;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionAnalyzerExtension : LoadedExtension<ISessionAnalyzer>
    {
        private readonly RepositoryAddIn m_RepositoryAddIn;

        public SessionAnalyzerExtension(RegisteredExtensionType<ISessionAnalyzer> registeredType, RepositoryAddIn repositoryAddIn) : base(registeredType)
        {
            m_RepositoryAddIn = repositoryAddIn;
        }

        public void Process(ISession session)
        {
            this.Extension.Process(session);
        }

        protected override void OnInitialize(ISessionAnalyzer newExtension)
        {
            newExtension.Initialize(m_RepositoryAddIn);
        }

        /// <summary>
        /// An exception from the add-in is logged as an error and swallowed, so the code raising
        /// the event is not interrupted.
        /// </summary>
        protected override void OnConfigurationChanged(Object sender, EventArgs args)
        {
            try
            {
                this.Extension.ConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Session Analyzer", this.Name, ex.Message);
            }
        }
    }
}
