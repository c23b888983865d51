using System;

using Garvatec.Analyst.AddIn;
using Garvatec.Monitor.AddIn.Helpers;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// A concrete repository summary view extension
    /// </summary>
    /// <remarks><see cref="LoadedExtensionView"/> is being used to keep it consistent and up to date with the newest architecture.</remarks>
    internal class RepositorySummaryViewExtension : LoadedExtensionView<IRepositorySummaryView>
    {
        /// <summary>
        /// Raised when the configuration of this view changes.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        private readonly RepositoryAddIn m_RepositoryAddIn;

        /// <summary>
        /// Create the extension
        /// </summary>
        public RepositorySummaryViewExtension(RegisteredExtensionViewType<IRepositorySummaryView> registeredType, RepositoryAddIn repositoryAddIn)
            : base(registeredType)
        {
            m_RepositoryAddIn = repositoryAddIn;

            //We need to hook our handler to the underlying AddIn, we don't care about bubbling up the other events!
            m_RepositoryAddIn.AddIn.ConfigurationChanged += AddIn_ConfigurationChanged;
        }

        /// <summary>
        /// Invoked to get a new repository summary view.
        /// </summary>
        public IRepositorySummaryView CreateView()
        {
            return OnCreateView();
        }

        /// <summary>
        /// Initialize the Viewer.
        /// </summary>
        protected override void OnInitialize(IRepositorySummaryView newExtension)
        {
            // Views get the repository add in as their context, so
            // IRepositoryAddInContext.DisplaySession from a view opens sessions in this
            // repository.
            newExtension.Initialize(m_RepositoryAddIn);
        }

        private void AddIn_ConfigurationChanged(object sender, EventArgs e)
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // leave a null delegate to invoke.
            EventHandler localCopy = this.ConfigurationChanged;

            if (localCopy != null)
            {
                // A subscriber's exception is logged at error level rather than passed back into
                // the global add in's event.
                try
                {
                    // Subscribers see this extension as the sender, not the global add in that
                    // raised the change.
                    localCopy(this, e);
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued,ex,  "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Repository Summary View", this.Name, ex.Message);
                }
            }
        }

    }
}
