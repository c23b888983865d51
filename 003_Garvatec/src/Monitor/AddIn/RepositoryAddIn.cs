using System;

using Garvatec.Analyst.AddIn;
using Garvatec.Monitor.AddIn.Helpers;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// An instance of a loaded irepository Add In.
    /// </summary>
    internal class RepositoryAddIn : IRepositoryAddInContext
    {
        /// <summary>
        /// Guards the disposed flag so concurrent Dispose calls run the body once.
        /// </summary>
        private readonly object m_Lock = new object();
        private readonly GlobalAddIn m_AddIn;
        private readonly IRepository m_Repository;
        private bool m_IsDisposed;

        /// <summary>
        /// Instantiate a repository Add In.
        /// </summary>
        /// <param name="addIn">The Add In under which this repository add in is loaded.</param>
        /// <param name="repository">The repository this add in is loaded to.</param>
        /// <remarks>Throws an exception if the Add In type does not match.</remarks>
        public RepositoryAddIn(GlobalAddIn addIn, IRepository repository)
        {
            m_AddIn = addIn;
            m_Repository = repository;

            // RepositoryAddInManager catches these exceptions, logs them and skips the add in.
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (repository == null)
                throw new ArgumentNullException("repository");
        }

        /// <summary>
        /// The class name of the Add In.
        /// </summary>
        public Type AddInType
        {
            get { return m_AddIn.AddInType; }
        }

        /// <summary>
        /// The friendly name of this Add In.
        /// </summary>
        public string Name
        {
            get { return m_AddIn.Name; }
        }

        /// <summary>
        /// True if this Add In is valid and has been initialized.
        /// </summary>
        public bool IsValid
        {
            // Always true, so RepositoryAddInManager drops a repository add in only when its
            // constructor throws.
            get { return true; }
        }

        /// <summary>
        /// Returns the Add In that created this Repository Add In
        /// </summary>
        public GlobalAddIn AddIn
        {
            get { return m_AddIn;  }
        }

        /// <summary>
        /// Dispose all resources for the Add In.
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                // Disposal only marks this instance; the global add in it delegates to is not
                // disposed here.
                if (!m_IsDisposed)
                {
                    m_IsDisposed = true;

                    GC.SuppressFinalize(this);
                }
            }
        }

        //**These are just delegates to the AddIn!
        GarvatecEnvironment IAddInContext.Environment { get { return ((IAddInContext)m_AddIn).Environment; } }
        bool IAddInContext.IsUserInterfaceSupported { get { return ((IAddInContext)m_AddIn).IsUserInterfaceSupported; } }
        bool IAddInContext.IsServerConfigured { get { return ((IAddInContext)m_AddIn).IsServerConfigured; } }
        bool IAddInContext.IsServerAvailable { get { return ((IAddInContext)m_AddIn).IsServerAvailable; } }
        ILog IAddInContext.Log { get { return ((IAddInContext)m_AddIn).Log; } }
        IRepository IAddInContext.CommonRepository { get { return ((IAddInContext)m_AddIn).CommonRepository; } }
        IAddInConfiguration IAddInContext.Configuration { get { return ((IAddInContext)m_AddIn).Configuration; } }
        IAddInController IAddInContext.Controller { get { return ((IAddInContext)m_AddIn).Controller; } }
        public void DisplayRepositorySummary(object state) { ((IAddInContext)m_AddIn).DisplayRepositorySummary(state); }
        void IAddInContext.DisplaySession(IRepository repository, Guid sessionId, object state) { ((IAddInContext)m_AddIn).DisplaySession(repository, sessionId, state); }
        /// <summary>
        /// The repository-scoped DisplaySession fills in the repository this instance was loaded
        /// for, so an add in using this context opens sessions there.
        /// </summary>
        void IRepositoryAddInContext.DisplaySession(Guid sessionId, object state) { ((IAddInContext)m_AddIn).DisplaySession(m_Repository, sessionId, state); }
        void IAddInContext.EditConfiguration() { ((IAddInContext)m_AddIn).EditConfiguration(); }
        /// <summary>
        /// The repository is reachable only through IRepositoryAddInContext.
        /// </summary>
        IRepository IRepositoryAddInContext.Repository { get { return m_Repository; } }

    }
}
