/*
 * Builds and owns the add-in objects for one session. Nothing is loaded until
 * GetLogMessageCommands, GetSessionViews or HaveLogMessageCommands first calls EnsureLoaded.
 * LoadAddIns then wraps each add-in loaded by the RepositoryAddInManager in a SessionAddIn with
 * its first registered session controller, keeps those that prove valid under a case-insensitive
 * name, and for each kept one creates its log message command and session view extensions bound to
 * that SessionAddIn. Failures are logged per add-in or per extension, and loading moves on.
 * Dispose releases views, then commands, then session add-ins, guarding each one so a single
 * failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    //WARNING: This class does NOT support being used on multiple threads concurrently.

    internal class SessionAddInManager : IDisposable
    {
        #region Private Fields

        private readonly Object m_Lock = new Object();

        /// <summary>
        /// Keyed by SessionAddIn.Name with OrdinalIgnoreCase, so add-ins named "Trace" and "TRACE"
        /// collide and only the first is kept.
        /// </summary>
        private readonly Dictionary<String, SessionAddIn> m_LoadedSessionAddIns = new Dictionary<String, SessionAddIn>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only by LoadAddIns and emptied by Dispose, the same as m_SessionViewExtensions.
        /// </summary>
        private readonly LoadedExtensionCollection<LogMessageCommandExtension, ILogMessageCommand> m_LogMessageCommandExtensions = new LoadedExtensionCollection<LogMessageCommandExtension, ILogMessageCommand>();
        private readonly LoadedExtensionCollection<SessionViewExtension, ISessionView> m_SessionViewExtensions = new LoadedExtensionCollection<SessionViewExtension, ISessionView>();

        private readonly RepositoryAddInManager m_AddInManager;
        private readonly ISession m_Session;
        /// <summary>
        /// Handed to each SessionAddIn and from there to its controller's Open.
        /// </summary>
        private readonly Object m_State;

        /// <summary>
        /// Set at the end of LoadAddIns whatever the individual add-ins did, so a finished load is
        /// not repeated.
        /// </summary>
        private Boolean m_IsLoaded;
        /// <summary>
        /// Created on the first read of LogMessageCommands and then reused.
        /// </summary>
        private LogMessageCommandManager m_LogMessageCommandManager;

        private Boolean m_Disposed;


        #endregion

        /// <summary>
        /// No argument is checked here. A null session makes each SessionAddIn constructor throw
        /// later, and LoadAddIns logs that for each add-in.
        /// </summary>
        public SessionAddInManager(RepositoryAddInManager addInManager, ISession session, Object state)
        {
            m_AddInManager = addInManager;
            m_Session = session;
            m_State = state;
        }

        #region Public Properties

        /// <summary>
        /// The session these addins are for.
        /// </summary>
        public ISession Session
        {
            get { return m_Session; }
        }

        /// <summary>
        /// The parent repository addin manager.
        /// </summary>
        public RepositoryAddInManager RepositoryAddInManager
        {
            get { return m_AddInManager; }
        }

        internal IList<LogMessageCommandExtension> GetLogMessageCommands()
        {
            lock (m_Lock)
            {
                // The first call here or in GetSessionViews performs the whole load while the lock
                // is held.
                EnsureLoaded();

                return m_LogMessageCommandExtensions.ToArray();
            }
        }

        public IList<SessionViewExtension> GetSessionViews()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return m_SessionViewExtensions.ToArray();
            }
        }

        public Boolean HaveLogMessageCommands
        {
            get
            {
                EnsureLoaded();
                // False both when the loaded add-ins registered no commands and when every command
                // extension failed to construct.
                return (m_LogMessageCommandExtensions.Count > 0);
            }
        }

        public LogMessageCommandManager LogMessageCommands
        {
            get
            {
                lock (m_Lock)
                {
                    if (m_LogMessageCommandManager == null)
                        m_LogMessageCommandManager = new LogMessageCommandManager(this);
                }

                return m_LogMessageCommandManager;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Releases acquired resources.
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                if (m_Disposed == false)
                {
                    // Marked first so a second Dispose call does nothing.
                    m_Disposed = true;

                    // Views and commands were built around the SessionAddIn objects, so they are
                    // released before those add-ins. Each Dispose is wrapped, so a throwing
                    // extension is logged and the rest are still released.
                    foreach (SessionViewExtension extension in m_SessionViewExtensions)
                    {
                        try
                        {
                            extension.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose session view", "While disposing the view an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }

                    m_SessionViewExtensions.Clear();

                    foreach (LogMessageCommandExtension extension in m_LogMessageCommandExtensions)
                    {
                        try
                        {
                            extension.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose log message command", "While disposing the command an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }

                    m_LogMessageCommandExtensions.Clear();

                    // Disposing each SessionAddIn releases its session controller.
                    foreach (SessionAddIn sessionAddIn in m_LoadedSessionAddIns.Values)
                    {
                        try
                        {
                            sessionAddIn.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose Session Add In", "While disposing the addin an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                        }
                    }

                    m_LoadedSessionAddIns.Clear();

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
                // Only a finished load sets m_IsLoaded; if an exception escapes LoadAddIns, the
                // next call tries again.
                if (m_IsLoaded == false)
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
            IList<RepositoryAddIn> repositoryAddins = m_AddInManager.GetLoadedAddIns();

            lock (m_Lock)
            {
                foreach (RepositoryAddIn repositoryAddIn in repositoryAddins)
                {
                    // RegisteredSessionControllers may be null; the check below handles that.
                    RegisteredExtensionTypeCollection<ISessionController> registeredControllers = repositoryAddIn.AddIn.RegisteredSessionControllers;
                    RegisteredExtensionType<ISessionController> controller = null;

                    // A null or empty controller collection leaves controller null. The
                    // SessionAddIn is still created and can be valid without a controller.
                    if (registeredControllers != null && registeredControllers.Count > 0)
                    {
                        controller = registeredControllers[0]; //we only use the first one.
                    }

                    SessionAddIn addIn = null;

                    try
                    {
                        // The constructor throws only for a null add-in or session, so a failure
                        // here is logged and this add-in is skipped.
                        addIn = new SessionAddIn(repositoryAddIn, m_Session, controller, m_State);
                    }
                    catch (Exception ex)
                    {
                        //an unhandled exception here will cause us to stop loading this AddIn.
                        Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", repositoryAddIn.AddInType.FullName, ex.Message, "Session Controller");
                    }

                    // Reading IsValid is what creates, initializes and opens the add-in's session
                    // controller. An add-in whose controller failed reports false and is not kept.
                    if (addIn != null && addIn.IsValid)
                    {
                        // An add-in whose name matches, ignoring case, one already loaded is
                        // logged, disposed and skipped.
                        if (m_LoadedSessionAddIns.ContainsKey(addIn.Name))
                        {
                            Log.Write(LogMessageSeverity.Warning, "Garvatec.Add Ins", "Unable to load an addin", "Another addin named {0} is already loaded, so this one will not be used.", addIn.Name);
                            try
                            {
                                // Disposal matters here because the IsValid check above has
                                // already opened this duplicate's session controller.
                                addIn.Dispose();
                            }
                            catch (Exception ex)
                            {
                                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to dispose Session Add In", "While disposing the addin an exception was thrown.  Some resources may not be freed until the process exits.\r\nException: {0}", ex.Message);
                            }
                            continue;
                        }

                        // Only add-ins that passed the checks above get command and view
                        // extensions.
                        m_LoadedSessionAddIns.Add(addIn.Name, addIn);

                        // Each registration is constructed in its own try block, so a failing
                        // extension is logged and the loop moves to the next registration.
                        foreach (RegisteredExtensionType<ILogMessageCommand> registeredLogMessageCommand in repositoryAddIn.AddIn.RegisteredLogMessageCommands)
                        {
                            try
                            {
                                m_LogMessageCommandExtensions.Add(new LogMessageCommandExtension(registeredLogMessageCommand, addIn));
                            }
                            catch (Exception ex)
                            {
                                //an unhandled exception here will cause us to stop loading this AddIn.
                                Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", registeredLogMessageCommand.AddInType.FullName, ex.Message, "Log Message Command");
                            }
                        }

                        foreach (RegisteredExtensionViewType<ISessionView> registeredSessionViews in repositoryAddIn.AddIn.RegisteredSessionViews)
                        {
                            try
                            {
                                // Views receive the SessionAddIn, not the RepositoryAddIn, as
                                // their context, so they see this session.
                                m_SessionViewExtensions.Add(new SessionViewExtension(registeredSessionViews, addIn));
                            }
                            catch (Exception ex)
                            {
                                //an unhandled exception here will cause us to stop loading this AddIn.
                                Log.Write(LogMessageSeverity.Error, "Garvatec.Add Ins", "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", registeredSessionViews.AddInType.FullName, ex.Message, "Session View");
                            }
                        }
                    }
                }

                m_IsLoaded = true;
            }
        }
    }
}
