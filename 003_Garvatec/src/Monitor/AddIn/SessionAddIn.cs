/*
 * Presents one repository add-in to one session. Every IAddInContext and IRepositoryAddInContext
 * member is forwarded to the wrapped RepositoryAddIn, while Session and SessionController come
 * from this object. The session controller is created lazily under m_Lock: reading IsValid calls
 * EnsureLoaded, which runs LoadAddIns once, building a SessionControllerExtension with this object
 * as its context and initializing it. A load that throws is logged and marks the object as failed
 * and disposed, so IsValid stays false and loading is not retried. Dispose releases the controller
 * once and logs, rather than rethrows, any error from it.
 */
using System;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionAddIn : ISessionAddInContext, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Guards the load and dispose flags and m_SessionController. IsValid, EnsureLoaded and
        /// LoadAddIns nest their locks on one thread, and Monitor locks are re-entrant, so this
        /// does not deadlock.
        /// </summary>
        private readonly Object m_Lock = new Object();

        private readonly RepositoryAddIn m_AddIn;
        /// <summary>
        /// May be null; loading then succeeds with no controller and SessionController returns
        /// null.
        /// </summary>
        private readonly RegisteredExtensionType<ISessionController> m_RegisteredController;
        private readonly ISession m_Session;
        /// <summary>
        /// Passed unchanged to the SessionControllerExtension, which hands it to the controller's
        /// Open.
        /// </summary>
        private readonly Object m_State;

        /// <summary>
        /// Stays null until LoadAddIns creates an extension from a registered controller, and is
        /// set back to null by Dispose.
        /// </summary>
        private SessionControllerExtension m_SessionController;

        private Boolean m_IsDisposed;
        private Boolean m_IsLoaded;
        /// <summary>
        /// Set when creating or initializing the controller threw; EnsureLoaded then skips any
        /// further load attempt.
        /// </summary>
        private Boolean m_LoadFailed;

        #endregion

        #region Public Properties

        /// <summary>
        /// The type of AddIn represented by this class.
        /// </summary>
        public Type AddInType
        {
            get
            {
                return m_AddIn.AddInType; //we're a wrapper of the repository AddIn and base our type on that.
            }
        }

        /// <summary>
        /// The name of the addin.
        /// </summary>
        public String Name
        {
            get
            {
                return m_AddIn.Name; //we're a wrapper of the repository AddIn and base our name on that.
            }
        }

        /// <summary>
        /// True if and only if the AddIn was loaded and is usable.
        /// </summary>
        public Boolean IsValid
        {
            get
            {
                lock (m_Lock)
                {
                    EnsureLoaded();

                    // Within this class only this getter starts loading, so SessionController is
                    // null until IsValid has been read. Example: a controller whose Initialize
                    // throws leaves m_IsLoaded false and m_LoadFailed true, so this returns false.
                    return (m_IsLoaded && (m_IsDisposed == false) && (m_LoadFailed == false));
                }
            }
        }
        
        #endregion

        /// <summary>
        /// Only addIn and session are checked; sessionController and state may be null.
        /// </summary>
        public SessionAddIn(RepositoryAddIn addIn, ISession session, RegisteredExtensionType<ISessionController> sessionController, Object state)
        {
            if (addIn == null)
                throw new ArgumentNullException("addIn");

            if (session == null)
                throw new ArgumentNullException("session");


            m_AddIn = addIn;

            m_State = state;

            //we have to cache this info because loading it again might cause it to get disposed twice.
            m_RegisteredController = sessionController;

            m_Session = session;
        }

        #region ISessionAddIn members

        #region IAddInContext members

        /// <summary>
        /// This and the other IAddInContext members delegate to the wrapped add-in by casting it to
        /// the interface.
        /// </summary>
        GarvatecEnvironment IAddInContext.Environment
        {
            get { return ((IAddInContext) m_AddIn).Environment; }
        }

        bool IAddInContext.IsUserInterfaceSupported
        {
            get { return ((IAddInContext) m_AddIn).IsUserInterfaceSupported; }
        }

        bool IAddInContext.IsServerConfigured
        {
            get { return ((IAddInContext) m_AddIn).IsServerConfigured; }
        }

        bool IAddInContext.IsServerAvailable
        {
            get { return ((IAddInContext) m_AddIn).IsServerAvailable; }
        }

        ILog IAddInContext.Log
        {
            get { return ((IAddInContext) m_AddIn).Log; }
        }

        IRepository IAddInContext.CommonRepository
        {
            get { return ((IAddInContext) m_AddIn).CommonRepository; }
        }

        IAddInConfiguration IAddInContext.Configuration
        {
            get { return ((IAddInContext) m_AddIn).Configuration; }
        }

        IAddInController IAddInContext.Controller
        {
            get { return ((IAddInContext) m_AddIn).Controller; }
        }

        void IAddInContext.DisplayRepositorySummary(Object state)
        {
            ((IAddInContext) m_AddIn).DisplayRepositorySummary(state);
        }

        void IAddInContext.DisplaySession(IRepository repository, Guid sessionId, Object state)
        {
            ((IAddInContext) m_AddIn).DisplaySession(repository, sessionId, state);
        }

        /// <summary>
        /// The two-argument overload goes through the wrapped add-in's IRepositoryAddInContext
        /// implementation, not through IAddInContext.
        /// </summary>
        void IRepositoryAddInContext.DisplaySession(Guid sessionId, Object state)
        {
            ((IRepositoryAddInContext) m_AddIn).DisplaySession(sessionId, state);
        }

        void IAddInContext.EditConfiguration()
        {
            ((IAddInContext) m_AddIn).EditConfiguration();
        }

        #endregion

        #region IRepositoryAddInContext members

        IRepository IRepositoryAddInContext.Repository
        {
            get { return ((IRepositoryAddInContext) m_AddIn).Repository; }
        }

        #endregion

        #region ISessionAddInContext members

        ISession ISessionAddInContext.Session
        {
            get { return m_Session; }
        }

        ISessionController ISessionAddInContext.SessionController
        {
            get
            {
                // Returns null before loading has created a controller, when none was registered,
                // and after Dispose.
                if (m_SessionController == null)
                    return null;

                return m_SessionController.Extension;
            }
        }

        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases acquired resources.
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                if (m_IsDisposed == false)
                {
                    // The flag is set before the controller is touched, so a repeated Dispose does
                    // nothing.
                    m_IsDisposed = true;

                    if (m_SessionController != null)
                    {
                        try
                        {
                            m_SessionController.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose session controller", "While disposing the controller an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }

                        m_SessionController = null;
                    }

                    GC.SuppressFinalize(this);
                }
            }
        }

        #endregion

        /// <summary>
        /// Ensures that the add ins are loaded, loading them if they're not.
        /// </summary>
        private void EnsureLoaded()
        {
            lock (m_Lock)
            {
                // A finished load is not repeated, and neither is a failed one.
                if ((m_IsLoaded == false) && (m_LoadFailed == false))
                {
                    LoadAddIns();
                }
            }
        }

        /// <summary>
        /// Actually loads all of the AddIns.
        /// </summary>
        private void LoadAddIns()
        {
            lock (m_Lock)
            {
                m_LoadFailed = false;

                if (m_RegisteredController != null)
                {
                    try
                    {
                        // This object is passed as the controller's ISessionAddInContext, so the
                        // controller reaches the session and the forwarded add-in members through
                        // it.
                        m_SessionController = new SessionControllerExtension(m_RegisteredController, this, m_Session, m_State);

                        m_SessionController.Initialize();
                    }
                    catch (Exception ex)
                    {
                        //an unhandled exception here will cause us to stop loading this AddIn.
                        m_IsDisposed = true;
                        m_LoadFailed = true;
                        Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load session addin", "While starting a session controller addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", m_RegisteredController.AddInType.FullName, ex.Message);
                    }
                }

                // With no registered controller nothing is attempted, so the add-in counts as
                // loaded and IsValid is true.
                m_IsLoaded = (m_LoadFailed == false);
            }
        }
    }
}
