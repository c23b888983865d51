using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

using Garvatec.Monitor.AddIn.Internal;
using Garvatec.Server.Client;
using Garvatec.Analyst.AddIn;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// The static info and state for a given global add-in
    /// </summary>
    [DebuggerDisplay("{Name}")]
    internal class GlobalAddIn : IAddInContext, IAddInControllerContext, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// The manager supplies enabled state, the configuration path, the environment and the
        /// server flags. This class only forwards those calls to it.
        /// </summary>
        private readonly AddInManager m_AddInManager;
        private readonly Type m_AddInType;
        private readonly GarvatecAddInAttribute m_AddInAttribute;
        /// <summary>
        /// This is the instance the plug-in gets through IAddInContext.Log, and it is the same one
        /// for the whole life of the add-in.
        /// </summary>
        private readonly WrappedLog m_Log = new WrappedLog();
        /// <summary>
        /// The controller fills these collections through the Register* calls during its
        /// Initialize. Each collection is built with this add-in, which its registrations later
        /// expose as GlobalAddIn.
        /// </summary>
        private readonly RegisteredExtensionTypeCollection<IAddInCommand> m_RegisteredCommands;
        private readonly RegisteredExtensionTypeCollection<ISessionAnalyzer> m_RegisteredSessionAnalyzers;
        private readonly RegisteredExtensionViewTypeCollection<IRepositorySummaryView> m_RegisteredRepositorySummaryViews;
        private readonly RegisteredExtensionViewTypeCollection<ISessionSummaryView> m_RegisteredSessionSummaryViews;
        private readonly RegisteredExtensionTypeCollection<ISessionCommand> m_RegisteredSessionCommands;
        private readonly RegisteredExtensionTypeCollection<ISessionController> m_RegisteredSessionControllers;
        private readonly RegisteredExtensionTypeCollection<ILogMessageCommand> m_RegisteredLogMessageCommands;
        private readonly RegisteredExtensionViewTypeCollection<ISessionView> m_RegisteredSessionViews;

        /// <summary>
        /// The configuration as it exists in the application; will have been updated when the configuration is updated or set.
        /// </summary>
        private AddInConfiguration m_RunningConfiguration;
        /// <summary>
        /// This is null until EnsureControllerInitialized succeeds and null again after Dispose. A
        /// failed creation also leaves it null, so IsValid reports false.
        /// </summary>
        private IAddInController m_RepositoryController;

        /// <summary>
        /// Guards controller creation, disposal and the flags that IsValid and IsDisposed read.
        /// </summary>
        private readonly object m_Lock = new object();
        private bool m_IsDisposed;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// No add-in object is created here. The controller type is instantiated only by
        /// Initialize.
        /// </summary>
        public GlobalAddIn(AddInManager addInManager, Type addIn, GarvatecAddInAttribute addInAttribute)
        {
            m_AddInManager = addInManager;
            m_AddInType = addIn;
            m_AddInAttribute = addInAttribute;

            // The collections are created up front so that Register* calls made from inside the
            // controller's Initialize find them ready.
            m_RegisteredCommands = new RegisteredExtensionTypeCollection<IAddInCommand>(this);
            m_RegisteredSessionAnalyzers = new RegisteredExtensionTypeCollection<ISessionAnalyzer>(this);
            m_RegisteredRepositorySummaryViews = new RegisteredExtensionViewTypeCollection<IRepositorySummaryView>(this);
            m_RegisteredSessionSummaryViews = new RegisteredExtensionViewTypeCollection<ISessionSummaryView>(this);
            m_RegisteredSessionCommands = new RegisteredExtensionTypeCollection<ISessionCommand>(this);
            m_RegisteredSessionControllers = new RegisteredExtensionTypeCollection<ISessionController>(this);
            m_RegisteredLogMessageCommands = new RegisteredExtensionTypeCollection<ILogMessageCommand>(this);
            m_RegisteredSessionViews = new RegisteredExtensionViewTypeCollection<ISessionView>(this);
        }

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// The extended attributes of this add-in.
        /// </summary>
        public GarvatecAddInAttribute AddInAttribute
        {
            get { return m_AddInAttribute; }
        }

        /// <summary>
        /// The class type of the Add-In object
        /// </summary>
        public Type AddInType
        {
            get { return m_AddInType; }
        }

        /// <summary>
        /// The name of this shared add-in
        /// </summary>
        public string Name
        {
            // The full type name identifies the add-in in log messages and in the debugger
            // display.
            get { return m_AddInType.FullName; }
        }

        /// <summary>
        /// Is this add-in enabled?
        /// </summary>
        public bool Enabled
        {
            // The manager holds enablement, not this object, so it can change without this object
            // being told.
            get { return m_AddInManager.IsAddInEnabled(this); }
        }

        /// <summary>
        /// Is there an object we can call?
        /// </summary>
        public bool IsValid
        {
            get
            {
                // True only while a controller exists and Dispose has not run.
                lock (m_Lock)
                    return (m_RepositoryController != null && !m_IsDisposed);
            }
        }

        /// <summary>
        /// Is the object disposed?
        /// </summary>
        public bool IsDisposed
        {
            get
            {
                lock (m_Lock)
                    return m_IsDisposed;
            }
        }

        /// <summary>
        /// Initializes the loaded add-in with the specified configuration.
        /// </summary>
        /// <param name="configuration"></param>
        public void Initialize(AddInConfiguration configuration)
        {
            // The configuration is stored before the controller is created, so
            // IAddInContext.Configuration is already set when the controller's Initialize reads
            // it.
            m_RunningConfiguration = configuration;
            // Creation failures are logged and swallowed. This returns normally even when IsValid
            // stays false.
            EnsureControllerInitialized();
        }

        /// <summary>
        /// Display the proper configuration form for this add-in and then invoke it.
        /// </summary>
        /// <param name="initialConfiguration"></param>
        /// <returns>The DialogResult from the configuration form indicating if configuration was modified and saved or not.</returns>
        public DialogResult Configure(bool initialConfiguration)
        {
            //what's the configuration form?
            Type editorType = m_AddInAttribute.ConfigurationEditor;
            // Abort means this add-in has no editor to show, which is different from the user
            // cancelling the dialog.
            if(editorType == null)
                return DialogResult.Abort;

            // The editor type needs a public parameterless constructor and must implement
            // IConfigurationEditor, or this throws. The editor is disposed once the dialog
            // returns.
            using (IConfigurationEditor editor = (IConfigurationEditor)Activator.CreateInstance(editorType))
            {
                // A separate configuration object is edited, so a cancelled dialog leaves the
                // running configuration unchanged.
                AddInConfiguration editConfiguration = GetConfiguration();
                //make sure it's freshly loaded.
                editConfiguration.Load();

                // Only OK saves the edits and swaps them in. Any other result discards them.
                DialogResult result = editor.EditConfiguration(this, editConfiguration, initialConfiguration);
                if (result == DialogResult.OK)
                {
                    //it was changed, persist the new configuration and swap it in
                    editConfiguration.Save();
                    // The save comes first so the stored copy already matches when the controller
                    // and subscribers are notified.
                    SetRunningConfiguration(editConfiguration);
                }

                return result;
            }
        }

        /// <summary>
        /// Forces a reload of the configuration and then signals all add-ins of the change.
        /// </summary>
        /// <remarks>Used during an initial load of the configuration</remarks>
        public void ReloadConfiguration()
        {
            // A new configuration object is built and the controller and subscribers are notified
            // every time, even if nothing differs.
            AddInConfiguration loadConfiguration = GetConfiguration();

            SetRunningConfiguration(loadConfiguration);
        }

        /// <summary>
        /// Update the global add-in using the new configuration provided.
        /// </summary>
        /// <param name="newConfiguration"></param>
        public void UpdateConfiguration(AddInConfiguration newConfiguration)
        {
            // Saved before being swapped in, the same order Configure uses.
            newConfiguration.Save();
            SetRunningConfiguration(newConfiguration);
        }

        /// <summary>
        /// Refresh the hub configuration, if it's changed, for any add-in that's requesting it.
        /// </summary>
        public void RefreshHubConfiguration(ref HubConnection connection)
        {
            // Unlike Configure, no explicit Load is called on this object.
            AddInConfiguration config = GetConfiguration();

            //as a side effect, RefreshHubConfiguration also Checks connection
            if (config.RefreshHubConfiguration(ref connection) == true)
            {
                // Notifies only when the refresh reports a change. The connection is passed by
                // ref, so the caller's reference may be replaced either way.
                SetRunningConfiguration(config);
            }
        }

        /// <summary>
        /// The repository command extensions registered by this add-in.
        /// </summary>
        public RegisteredExtensionTypeCollection<IAddInCommand> RegisteredCommands
        {
            get { return m_RegisteredCommands; }
        }

        /// <summary>
        /// The session analyzers registered by this add-in.
        /// </summary>
        public RegisteredExtensionTypeCollection<ISessionAnalyzer> RegisteredSessionAnalyzers
        {
            get { return m_RegisteredSessionAnalyzers; }
        }

        /// <summary>
        /// The repository summary views registered by this add-in.
        /// </summary>
        public RegisteredExtensionViewTypeCollection<IRepositorySummaryView> RegisteredRepositorySummaryViews
        {
            get { return m_RegisteredRepositorySummaryViews; }
        }

        /// <summary>
        /// The session summary views registered by this add-in.
        /// </summary>
        public RegisteredExtensionViewTypeCollection<ISessionSummaryView> RegisteredSessionSummaryViews
        {
            get { return m_RegisteredSessionSummaryViews; }
        }

        /// <summary>
        /// The session commands registered by this add-in.
        /// </summary>
        public RegisteredExtensionTypeCollection<ISessionCommand> RegisteredSessionCommands
        {
            get { return m_RegisteredSessionCommands; }
        }

        /// <summary>
        /// The session controllers registered by this add-in.
        /// </summary>
        public RegisteredExtensionTypeCollection<ISessionController> RegisteredSessionControllers
        {
            get { return m_RegisteredSessionControllers; }
        }

        /// <summary>
        /// The log message commands registered by this add-in.
        /// </summary>
        public RegisteredExtensionTypeCollection<ILogMessageCommand> RegisteredLogMessageCommands
        {
            get { return m_RegisteredLogMessageCommands; }
        }

        /// <summary>
        /// The session views registered by this add-in.
        /// </summary>
        public RegisteredExtensionViewTypeCollection<ISessionView> RegisteredSessionViews
        {
            get { return m_RegisteredSessionViews; }
        }

        /// <summary>
        /// Creates a new configuration object for this add-in.
        /// </summary>
        public AddInConfiguration GetConfiguration()
        {
            // Each call returns a new object bound to the manager's configuration path. It is
            // never the running configuration itself.
            return new AddInConfiguration(m_AddInManager, m_AddInManager.ConfigurationPath, this);
        }

        #endregion

        #region Private Properties and Methods

        private void OnConfigurationChanged()
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            EventHandler handler = ConfigurationChanged;
            if (handler != null)
            {
                try
                {
                    // A subscriber that throws stops the ones after it in the invocation list.
                    // That is why the log message warns that some may have missed the change.
                    handler(this, new EventArgs());
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin extensions that configuration has changed", "Some or all of the loaded extensions for this addin may not have received the change notification.\r\nAdd In: {0}\r\nException: {1}", this.Name, ex.Message);
                }
            }
        }

        /// <summary>
        /// Once a controller exists, later calls do nothing. After a failure the reference stays
        /// null, so the next call tries again.
        /// </summary>
        private void EnsureControllerInitialized()
        {
            lock (m_Lock)
            {
                if (m_RepositoryController == null)
                {
                    Log.Write(LogMessageSeverity.Verbose, "Garvatec.Add Ins", "Initializing addin", "AddIn: {0}", this.Name);

                    try
                    {
                        // The add-in type needs a public parameterless constructor and must
                        // implement IAddInController.
                        IAddInController controller = (IAddInController) Activator.CreateInstance(m_AddInType);
                        // This object is passed for both context parameters. The controller's
                        // Register* calls therefore run here, while the lock is held.
                        controller.Initialize(this, this);

                        //and save it for return
                        m_RepositoryController = controller;

                        // These counts reflect what the controller registered during its
                        // Initialize call.
                        Log.Write(LogMessageSeverity.Information, "Garvatec.Add Ins", "Addin initialized", "AddIn: {0}\r\nRepository Commands: {1}\r\nSession Analyzers: {2}\r\nSession Summary Views: {3}\r\nSession Commands: {4}\r\nSession Controllers: {5}\r\nSession Views: {6}", Name, m_RegisteredCommands.Count, m_RegisteredSessionAnalyzers.Count, m_RegisteredSessionSummaryViews.Count, m_RegisteredSessionCommands.Count, m_RegisteredSessionControllers.Count, m_RegisteredSessionViews.Count);
                    }
                    catch(Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Unable to create and initialize addin", "While initializing the addin a new object couldn't be safely created and initialized.  The addin will not be processed.\r\nAdd In: {0}\r\nException: {1}\r\n", Name, ex.Message);

                        // Clearing the reference keeps IsValid false. Registrations made before
                        // the failure stay in the collections.
                        m_RepositoryController = null;
                    }
                }
            }
        }

        /// <summary>
        /// Update the configuration we're using and signal the add-in (and subscribers) of the change.
        /// </summary>
        /// <param name="configuration"></param>
        private void SetRunningConfiguration(AddInConfiguration configuration)
        {
            // The configuration is stored even when no controller is loaded, so
            // IAddInContext.Configuration still reflects it.
            m_RunningConfiguration = configuration;

            // The add-in may not be loaded; if it hasn't initialized yet don't bother updating it.
            if (m_RepositoryController == null)
            {
                Log.Write(LogMessageSeverity.Information, "Garvatec.Add Ins", "Skipping notifying addin of configuration update because addin is not loaded.", "Add in: {1}\r\nExtension Type: {0}", "Add In Controller", Name);
                return;
            }

            // Signal the Add-In itself that it has been updated first.
            try
            {
                // The controller is told before extension subscribers, so they see an already
                // updated controller. If this throws, the exception is logged and subscribers are
                // still notified.
                m_RepositoryController.ConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying addin of configuration update", "While notifying the {0} for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Add In Controller",  Name, ex.Message);
            }

            // Now have the loaded add-in singal all the loaded extensions update.
            try
            {
                // OnConfigurationChanged already catches exceptions from handlers. This catch
                // covers anything thrown outside that call.
                OnConfigurationChanged();
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Error notifying subscribers of configuration update", "While notifying event subscribers for add in {1} that the configuration has changed an exception was thrown.  The addin may be in an inconsistent state.\r\nException: {2}", "Add In Controller", Name, ex.Message);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Called by user code to invoke all finalizers and clean up all resources used by this object
        /// </summary>
        public void Dispose()
        {
            // This uses the same lock as controller creation, so disposal never overlaps a
            // controller being created.
            lock (m_Lock)
            {
                /* Despite the docs indicating that a double-dispose is okay, Microsoft code always checks
                     * to see if an object has been disposed first and ignores the double-dispose otherwise. It is
                     * best practice to handle any repeated dispose in our code instead of relying on the caller to
                     * honor dispose rules (http://msdn.microsoft.com/en-us/library/system.idisposable.aspx)
                     */

                if (m_IsDisposed)
                    return;

                // Exceptions from the controller's Dispose are swallowed, and the finally block
                // still marks this object disposed.
                try
                {
                    //dispose of the Add-In if it was ever loaded
                    if (m_RepositoryController != null)
                    {
                        m_RepositoryController.Dispose();
                        m_RepositoryController = null;
                    }

                    GC.SuppressFinalize(this);
                }
                catch
                {
                    /* Dispose may be called while the host application is exiting, so an exception thrown
                    * from here could interfere with shutdown. We don't throw an exception here
                    * at all - because there's nothing more to do.
                    * */
                }
                finally
                {
                    /* No matter what, the object is now dead.
                     * */
                    m_IsDisposed = true;
                }
            }
        }

        #endregion

        #region IAddInContext Members

        /// <summary>
        /// Register a new repository command extension for this add-in
        /// </summary>
        public void RegisterCommand(Type command)
        {
            m_RegisteredCommands.Add(command);
        }

        /// <summary>
        /// Register a new log message command extension for this add-in
        /// </summary>
        public void RegisterLogMessageCommand(Type command)
        {
            m_RegisteredLogMessageCommands.Add(command);
        }

        /// <summary>
        /// Register a new session analyzer for this add-in
        /// </summary>
        public void RegisterSessionAnalyzer(Type analyzer)
        {
            m_RegisteredSessionAnalyzers.Add(analyzer);
        }

        /// <summary>
        /// Register a new session command extension for this add-in
        /// </summary>
        public void RegisterSessionCommand(Type command)
        {
            m_RegisteredSessionCommands.Add(command);
        }

        /// <summary>
        /// Register the session controller for this add-in
        /// </summary>
        public void RegisterSessionController(Type controller)
        {
            // Only one session controller is allowed per add-in. A second registration throws
            // instead of replacing the first.
            if (m_RegisteredSessionControllers.Count > 0)
                throw new InvalidOperationException("Only one session controller can be registered per add-in");

            m_RegisteredSessionControllers.Add(controller);
        }

        /// <summary>
        /// Register a new session summary view for this add-in
        /// </summary>
        public void RegisterSessionSummaryView(Type view, string label, string description, string toolTip)
        {
            m_RegisteredSessionSummaryViews.Add(view, label, description, toolTip);
        }

        /// <summary>
        /// Register a new shared session view for this add-in
        /// </summary>
        /// <param name="view"></param>
        /// <param name="label"></param>
        /// <param name="description"></param>
        /// <param name="toolTip"></param>
        public void RegisterSessionView(Type view, string label, string description, string toolTip)
        {
            m_RegisteredSessionViews.Add(view, label, description, toolTip);
        }

        /// <summary>
        /// Register a new shared session view for this add-in with a custom icon.
        /// </summary>
        /// <param name="view">The class handling the view</param>
        /// <param name="label">The label for the view in the ribbon.</param>
        /// <param name="description">The descriptive text when hovering the mouse over the ribbon option.</param>
        /// <param name="toolTip">The pop-up tool tip when hovering the mouse over the ribbon option.</param>
        /// <param name="icon">The icon to use when this view is loaded.</param>
        public void RegisterSessionView(Type view, string label, string description, string toolTip, Icon icon)
        {
            m_RegisteredSessionViews.Add(view, label, description, toolTip, icon);
        }

        /// <summary>
        /// This is an explicit implementation, so it is reachable only through
        /// IAddInControllerContext. Only one repository summary view is allowed per add-in.
        /// </summary>
        void IAddInControllerContext.RegisterRepositorySummaryView(Type view, string label, string description, string toolTip, Icon icon)
        {
            if (m_RegisteredRepositorySummaryViews.Count > 0)
                throw new InvalidOperationException("Only one repository summary view can be registered per add-in");

            m_RegisteredRepositorySummaryViews.Add(view, label, description, toolTip, icon);
        }

        /// <summary>
        /// Register a new session summary view for this add-in with a custom icon.
        /// </summary>
        public void RegisterSessionSummaryView(Type view, string label, string description, string toolTip, Icon icon)
        {
            m_RegisteredSessionSummaryViews.Add(view, label, description, toolTip, icon);
        }

        /// <summary>
        /// These values are read from the manager on each access, so they can change between reads.
        /// </summary>
        GarvatecEnvironment IAddInContext.Environment
        {
            get { return m_AddInManager.Environment; }
        }

        bool IAddInContext.IsUserInterfaceSupported
        {
            get { return m_AddInManager.IsUserInterfaceSupported; }
        }

        bool IAddInContext.IsServerConfigured
        {
            get { return m_AddInManager.IsServerConfigured; }
        }

        bool IAddInContext.IsServerAvailable
        {
            get { return m_AddInManager.IsServerAvailable; }
        }

        ILog IAddInContext.Log
        {
            get { return m_Log; }
        }

        IRepository IAddInContext.CommonRepository
        {
            get { return m_AddInManager.CommonRepository; }
        }

        /// <summary>
        /// Gets this add-in configuration that the loaded add-in can consume.
        /// </summary>
        IAddInConfiguration IAddInContext.Configuration
        {
            // Returns the configuration most recently set through Initialize or
            // SetRunningConfiguration. It is null before either has run.
            get { return m_RunningConfiguration; }
        }

        IAddInController IAddInContext.Controller
        {
            // Null before initialization, after a failed creation, and after Dispose.
            get { return m_RepositoryController; }
        }

        /// <summary>
        /// Called when a loaded add-in wants to load another session into a new tab to display another session.
        /// </summary>
        /// <param name="repository">The repository that contains the session to be displayed.</param>
        /// <param name="sessionId">The id of the session to display.</param>
        /// <param name="state">Additional state that the add-in can determine if it wants to test for on the returned event.</param>
        /// <remarks>Add-Ins are responsible for providing all the needed arguments if they need to indicate what should be loaded after the display.</remarks>
        void IAddInContext.DisplaySession(IRepository repository, Guid sessionId, object state)
        {
            m_AddInManager.SessionDisplay(repository, sessionId);
        }

        /// <summary>
        /// Called to launch the configuration for this add-in.
        /// </summary>
        void IAddInContext.EditConfiguration()
        {
            m_AddInManager.ConfigurationEdit(this);
        }

        #endregion

        #region IAddInControllerContext Members

        /// <summary>
        /// Event that will be raised when the configuration is updated by user or application code.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        #endregion
    }
}
