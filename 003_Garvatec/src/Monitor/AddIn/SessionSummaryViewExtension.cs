/*
 * Wraps a registered ISessionSummaryView. CreateView produces view instances through the base
 * class, each new one is initialized with the repository add-in, and the add-in's configuration
 * changes are re-raised as this object's ConfigurationChanged event.
 */
using System;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionSummaryViewExtension : LoadedExtensionView<ISessionSummaryView>
    {
        private readonly RepositoryAddIn m_RepositoryAddIn;

        public SessionSummaryViewExtension(RegisteredExtensionViewType<ISessionSummaryView> registeredType, RepositoryAddIn repositoryAddIn) : base(registeredType)
        {
            m_RepositoryAddIn = repositoryAddIn;
            // Subscribed at construction, so the event is relayed for as long as the add-in holds
            // this handler.
            m_RepositoryAddIn.AddIn.ConfigurationChanged += new EventHandler(AddIn_ConfigurationChanged);
        }

        public ISessionSummaryView CreateView()
        {
            return OnCreateView();
        }

        protected override void OnInitialize(ISessionSummaryView newExtension)
        {
            newExtension.Initialize(m_RepositoryAddIn);
        }

        private void AddIn_ConfigurationChanged(Object sender, EventArgs e)
        {
            // Copied to a local so the null check and the call use the same delegate. Subscribers
            // see this extension as the sender, and an exception from any of them is logged.
            EventHandler handler = ConfigurationChanged;
            if (handler != null)
            {
                try
                {
                    handler(this, e);
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Session Summary View", this.Name, ex.Message);
                }
            }
        }

        public event EventHandler ConfigurationChanged;
    }
}
