using System;
using System.Collections.Generic;

using Garvatec.Analyst.AddIn;
using Garvatec.Monitor.AddIn.Helpers;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Manages access to repository Add Ins.
    /// </summary>
    /// <remarks>This is an instance of the Add In manager for a particular repository.  It provides
    /// all access to the add in's repository extensions.</remarks>
    internal class RepositoryAddInManager : IDisposable
    {
        /// <summary>
        /// One lock guards loading, all extension collections, the cached session managers, the
        /// session command manager and disposal.
        /// </summary>
        private readonly object m_Lock = new object();

        private readonly AddInManager m_AddInManager; //the Add In manager the contols us.
        private readonly IRepository m_Repository;  //the repository we are a manager for

        private SessionCommandManager m_SessionCommandManager;

        private bool m_IsLoaded;
        private bool m_Disposed;

        /// <summary>
        /// Keyed by the add in name, compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, RepositoryAddIn> m_LoadedRepositoryAddIns = new Dictionary<string, RepositoryAddIn>(StringComparer.OrdinalIgnoreCase);
        private readonly LoadedExtensionCollection<SessionAnalyzerExtension, ISessionAnalyzer> m_SessionAnalyzerExtensions = new LoadedExtensionCollection<SessionAnalyzerExtension, ISessionAnalyzer>();
        private readonly LoadedExtensionCollection<SessionCommandExtension, ISessionCommand> m_SessionCommandExtensions = new LoadedExtensionCollection<SessionCommandExtension, ISessionCommand>();
        private readonly LoadedExtensionCollection<RepositorySummaryViewExtension, IRepositorySummaryView> m_RepositorySummaryViewExtensions = new LoadedExtensionCollection<RepositorySummaryViewExtension, IRepositorySummaryView>();
        private readonly LoadedExtensionCollection<SessionSummaryViewExtension, ISessionSummaryView> m_SessionSummaryViewExtensions = new LoadedExtensionCollection<SessionSummaryViewExtension, ISessionSummaryView>();

        /// <summary>
        /// One session manager per session Id, kept until DisposeSessionManager removes it.
        /// </summary>
        private readonly Dictionary<Guid, SessionAddInManager> m_LoadedSessionManagers = new Dictionary<Guid, SessionAddInManager>();

        /// <summary>
        /// Create the fresh, uninitialized, session add in manager.
        /// </summary>
        internal RepositoryAddInManager(AddInManager addInManager, IRepository repository)
        {
            // Nothing is loaded here; add ins load on the first query that calls EnsureLoaded.
            m_AddInManager = addInManager;
            m_Repository = repository;
        }

        /// <summary>
        /// The repository we are a repository add in for.
        /// </summary>
        public IRepository Repository
        {
            get { return m_Repository; }
        }

        /// <summary>
        /// True if the specified repository is the one the this manager manages.
        /// </summary>
        public bool IsRepository(IRepository repository)
        {
            //we compare by reference because they could have two separately instantiated objects that are the both the same repository file.
            return Object.ReferenceEquals(m_Repository, repository);
        }

        /// <summary>
        /// The Add In Manager that is controlling us.
        /// </summary>
        public AddInManager AddInManager
        {
            get { return m_AddInManager; }
        }

        /// <summary>
        /// The primary Session display function.
        /// </summary>
        public void SessionDisplay(Guid sessionId)
        {
            // Sessions are always shown from this manager's repository.
            m_AddInManager.SessionDisplay(m_Repository, sessionId);
        }

        /// <summary>
        /// True if there are any session analyzers.
        /// </summary>
        public bool HaveSessionAnalyzers
        {
            get
            {
                EnsureLoaded();
                return m_SessionAnalyzerExtensions.Count > 0;
            }
        }

        /// <summary>
        /// Gets the session analyzers to be displayed for a session.
        /// </summary>
        public IList<SessionAnalyzerExtension> GetSessionAnalyzers()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return m_SessionAnalyzerExtensions.ToArray();
            }
        }

        /// <summary>
        /// Get the list of loaded repository Add Ins.
        /// </summary>
        public IList<RepositoryAddIn> GetLoadedAddIns()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                // A new list, so callers never enumerate the dictionary the loader fills.
                return new List<RepositoryAddIn>(m_LoadedRepositoryAddIns.Values);
            }
        }

        /// <summary>
        /// True if there are any repository summary views.
        /// </summary>
        public bool HaveRepositorySummaryViews
        {
            get
            {
                EnsureLoaded();
                return m_RepositorySummaryViewExtensions.Count > 0;
            }
        }

        /// <summary>
        /// Gets the repository summary views to be displayed for a session.
        /// </summary>
        public IList<RepositorySummaryViewExtension> GetRepositorySummaryViews()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return m_RepositorySummaryViewExtensions.ToArray();
            }
        }

        /// <summary>
        /// True if there are any session summary views.
        /// </summary>
        public bool HaveSessionSummaryViews
        {
            get
            {
                EnsureLoaded();
                return m_SessionSummaryViewExtensions.Count > 0;
            }
        }

        /// <summary>
        /// Gets the session summary views to be displayed for a session.
        /// </summary>
        public IList<SessionSummaryViewExtension> GetSessionSummaryViews()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return m_SessionSummaryViewExtensions.ToArray();
            }
        }


        /// <summary>
        /// True if there are any session commands
        /// </summary>
        public bool HaveSessionCommands
        {
            get
            {
                EnsureLoaded();
                return m_SessionCommandExtensions.Count > 0;
            }
        }

        /// <summary>
        /// Gets the Session Commands for our loaded add ins.
        /// </summary>
        public SessionCommandManager SessionCommands
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_SessionCommandManager == null)
                    {
                        // Created on first use under the lock, so one command manager exists per
                        // repository manager until Dispose clears it.
                        m_SessionCommandManager = new SessionCommandManager(this);
                    }
                    return m_SessionCommandManager;
                }
            }
        }

        /// <summary>
        /// Gets the session add in manager for particular session.  This gets and caches session managers so we link up all the
        /// appropriate objects to our Session Summary Views.
        /// </summary>
        /// <param name="session">The session info.</param>
        /// <param name="state">The presentation layer object.</param>
        /// <returns>The load session add in manager.</returns>
        public SessionAddInManager GetSessionManager(Analyst.Data.ISession session, object state)
        {
            lock (m_Lock)
            {
                SessionAddInManager found;
                
                // TryGetValue leaves found null when the Id is not cached.
                m_LoadedSessionManagers.TryGetValue(session.Id, out found);

                // The state from the first request for a session is kept; later calls for the same
                // session Id get the cached manager and their state is ignored.
                if (found == null)
                {
                    found = new SessionAddInManager(this, session, state);
                    m_LoadedSessionManagers.Add(session.Id, found);
                }

                return found;
            }
        }

        /// <summary>
        /// Disposes the loaded session manager (if we've loaded it).
        /// </summary>
        public void DisposeSessionManager(Analyst.Data.ISession session)
        {
            lock (m_Lock)
            {
                SessionAddInManager found;

                // A session with no cached manager makes this a no-op.
                m_LoadedSessionManagers.TryGetValue(session.Id, out found);

                if (found != null)
                {
                    // A manager that throws while disposing is still removed, so it is never
                    // disposed a second time through this method.
                    try
                    {
                        found.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose a loaded Session Add In Manager", "While attempting to dispose a session add in manager an exception was thrown.  Some resources may not be cleaned up until the process exists.\r\nException: {0}", ex.Message);
                    }

                    m_LoadedSessionManagers.Remove(session.Id);
                }
            }
        }

        /// <summary>
        /// Disposes this Add In Manager and all the Add Ins it loaded.  Also disposes all the sub-managers.
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                if (!m_Disposed)
                {
                    // m_IsLoaded stays true after disposal, so later queries see the cleared
                    // collections instead of loading the add ins again.
                    m_Disposed = true;

                    //dispose the cached session managers first since they were created from our extensions.
                    foreach (SessionAddInManager sessionManager in m_LoadedSessionManagers.Values)
                    {
                        try
                        {
                            sessionManager.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose a loaded Session Add In Manager", "While attempting to dispose a session add in manager an exception was thrown.  Some resources may not be cleaned up until the process exists.\r\nException: {0}", ex.Message);
                        }
                    }
                    m_LoadedSessionManagers.Clear();

                    //dispose our loaded extensions.

                    //dispose in reverse order of load.

                    foreach (SessionSummaryViewExtension extension in m_SessionSummaryViewExtensions)
                    {
                        // Each extension is disposed in its own try, so one failure does not stop
                        // the others from being disposed.
                        try
                        {
                            extension.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose session summary view", "While disposing the view an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }
                    m_SessionSummaryViewExtensions.Clear();

                    foreach (RepositorySummaryViewExtension extension in m_RepositorySummaryViewExtensions)
                    {
                        try
                        {
                            extension.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose repository summary view", "While disposing the view an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }
                    m_RepositorySummaryViewExtensions.Clear();

                    foreach (SessionCommandExtension extension in m_SessionCommandExtensions)
                    {
                        try
                        {
                            extension.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose session command", "While disposing the command an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }
                    m_SessionCommandExtensions.Clear();

                    foreach (SessionAnalyzerExtension extension in m_SessionAnalyzerExtensions)
                    {
                        try
                        {
                            extension.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose session analyzer", "While disposing the analyzer an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }
                    m_SessionAnalyzerExtensions.Clear();

                    // Repository add ins go last because every extension above was created with
                    // one as its context.
                    foreach (RepositoryAddIn repositoryAddIn in m_LoadedRepositoryAddIns.Values)
                    {
                        try
                        {
                            repositoryAddIn.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose Repository Add In", "While disposing the addin an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }
                    m_LoadedRepositoryAddIns.Clear();

                    //that's all we know about
                    m_SessionCommandManager = null;
                    
                    GC.SuppressFinalize(this);
                }
            }
        }

        /// <summary>
        /// Gets the session commands for our loaded add ins.
        /// </summary>
        internal IList<SessionCommandExtension> GetSessionCommands()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return m_SessionCommandExtensions.ToArray();
            }
        }

        /// <summary>
        /// Ensure we've loaded all our add ins.  Safe to invoke multiple times.
        /// </summary>
        private void EnsureLoaded()
        {
            // The lock is re-entrant; most callers already hold it when they get here.
            lock (m_Lock)
            {
                if (!m_IsLoaded)
                {
                    // LoadAddIns takes no lock of its own and relies on the caller holding m_Lock;
                    // m_IsLoaded is set only after its loop ends, so an exception escaping it
                    // leaves the manager unloaded.
                    this.LoadAddIns();
                }
            }
        }

        /// <summary>
        /// Loads the add ins available to this add in manager.
        /// </summary>
        private void LoadAddIns()
        {
            //Convert all our RegisteredExtensionTypes into LoadedExtensions
            IList<GlobalAddIn> addIns = m_AddInManager.GetLoadedAddIns();

            //First, all the valid Global Add Ins

            foreach (GlobalAddIn addIn in addIns)
            {
                RepositoryAddIn repositoryAddIn = null;

                // If the repository add in cannot be created, that global add in and all of its
                // extension types are skipped for this repository.
                try
                {
                    repositoryAddIn = new RepositoryAddIn(addIn, m_Repository);
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", addIn.AddInType.FullName, ex.Message, "repository");
                }

                //if we got one, add it to our dictionary
                if ((repositoryAddIn != null) && (repositoryAddIn.IsValid))
                {
                    // Only after the repository add in is stored are its extension types turned
                    // into loaded extensions bound to it.
                    m_LoadedRepositoryAddIns.Add(repositoryAddIn.Name, repositoryAddIn);

                    //Now we can tell ourselves about the rest of them we're interested in.

                    //First up: session analyzers.
                    foreach (RegisteredExtensionType<ISessionAnalyzer> registeredSessionAnalyzer in addIn.RegisteredSessionAnalyzers)
                    {
                        // Each extension is created in its own try, so one failing type is left
                        // out while the rest from the same add in still load.
                        try
                        {
                            //just by using this those extensions are now officially part of our very own managers.
                            m_SessionAnalyzerExtensions.Add(new SessionAnalyzerExtension(registeredSessionAnalyzer, repositoryAddIn));
                        }
                        catch (Exception ex)
                        {
                            // {2} names the kind of extension that failed and {0} its type.
                            Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", registeredSessionAnalyzer.AddInType.FullName, ex.Message, "Session Analyzer");
                        }
                    }

                    //Now session commands
                    foreach (RegisteredExtensionType<ISessionCommand> registeredSessionCommand in addIn.RegisteredSessionCommands)
                    {
                        try
                        {
                            //just by using this those extensions are now officially part of our very own managers.
                            m_SessionCommandExtensions.Add(new SessionCommandExtension(registeredSessionCommand, repositoryAddIn));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", registeredSessionCommand.AddInType.FullName, ex.Message, "Session Command");
                        }
                    }

                    //and repository summary views
                    foreach (RegisteredExtensionViewType<IRepositorySummaryView> registeredRepositorySummaryView in addIn.RegisteredRepositorySummaryViews)
                    {
                        try
                        {
                            //just by using this those extensions are now officially part of our very own managers.
                            m_RepositorySummaryViewExtensions.Add(new RepositorySummaryViewExtension(registeredRepositorySummaryView, repositoryAddIn));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", registeredRepositorySummaryView.AddInType.FullName, ex.Message, "Repository Summary View");
                        }
                    }

                    //and session summary views
                    foreach (RegisteredExtensionViewType<ISessionSummaryView> registeredSessionSummaryView in addIn.RegisteredSessionSummaryViews)
                    {
                        try
                        {
                            //just by using this those extensions are now officially part of our very own managers.
                            m_SessionSummaryViewExtensions.Add(new SessionSummaryViewExtension(registeredSessionSummaryView, repositoryAddIn));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", registeredSessionSummaryView.AddInType.FullName, ex.Message, "Session Summary View");
                        }
                    }
                }
            }

            // Set last, while EnsureLoaded still holds m_Lock.
            m_IsLoaded = true;
        }
    }
}
