using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Serialization;

using Garvatec.Analyst.AddIn;
using Garvatec.Data;
using Garvatec.Monitor.Internal;
using Garvatec.Server.Client;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Handles all management of AddIn controllers and their passing of data
    /// </summary>
    /// <remarks>This object is designed for load once per application process.  The same instance should be used for all repositories
    /// that might be loaded by that process.  The add in controllers can manage data in individual repositories by name, but only one
    /// repository can be managed at a time per controller.</remarks>
    internal class AddInManager : IDisposable
    {
        public const string LogCategory = "Garvatec.Add Ins";

        private const string GlobalConfigurationFile = "addInConfiguration.xml";
        private readonly Object m_Lock = new object();
        private readonly GarvatecEnvironment m_Environment;
        private readonly string m_ConfigurationPath;
        private readonly string m_ConfigurationFileNamePath;
        private readonly string[] m_AddInPaths;
        private readonly Garvatec.Analyst.AddIn.IRepository m_Repository;
        /// <summary>
        /// Holds every saved entry, including those for add-ins not found on disk.
        /// </summary>
        private readonly Dictionary<string, GlobalAddInConfiguration> m_GlobalAddInConfiguration = new Dictionary<string, GlobalAddInConfiguration>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GlobalAddIn> m_RegisteredAddIns = new Dictionary<string, GlobalAddIn>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The registered add-ins that initialized, under the same names as in m_RegisteredAddIns.
        /// </summary>
        private readonly Dictionary<string, GlobalAddIn> m_LoadedAddIns = new Dictionary<string, GlobalAddIn>(StringComparer.OrdinalIgnoreCase);
        private readonly LoadedExtensionCollection<GlobalCommandExtension, IAddInCommand> m_GlobalCommandExtensions = new LoadedExtensionCollection<GlobalCommandExtension, IAddInCommand>();
        private readonly List<RepositoryAddInManager> m_LoadedRepositoryManagers = new List<RepositoryAddInManager>();

        private bool m_IsLoaded = false;
        private string m_PublicKey;
        private GlobalCommandManager m_GlobalCommandManager;

        //volatile since these are accessed by our worker threads
        private volatile bool m_BackgroundConfigRefreshRequested = false;
        /// <summary>
        /// Written by the state-changed handler and read on the next event, without taking m_Lock.
        /// </summary>
        private volatile ChannelConnectionState m_LastConnectionState;

        #region Constructors

        /// <summary>
        /// Creates a new add in manager that will look for add ins in the all openly available paths.  Only
        /// providers that claim they work with the specified repository will be loaded.
        /// </summary>
        /// <param name="environment">The garvatec environment in which this addin manager is being run.</param>
        /// <param name="repository">The repository with which these add ins will share logged data.  If null,
        /// create one manually using CreateRepository to gain access to add in features.</param>
        /// <param name="configurationPath">The path to be used for writing addin configuration files.  Use null for the default location.</param>
        public AddInManager(GarvatecEnvironment environment, Garvatec.Analyst.AddIn.IRepository repository, String configurationPath)
        {
            m_Environment = environment;
            m_Repository = repository;

            string commonDataPath = PathManager.FindBestPath(PathType.AddIns); //the common data path

            //now figure out what the old path was - remember, 64-bit applications can only get x64 filters, so we need to check both versions
            string programFilesCommon = System.Environment.GetEnvironmentVariable("CommonProgramFiles(x86)");

            if (string.IsNullOrEmpty(programFilesCommon))
            {
                programFilesCommon = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
            }

            string oldDataPath = Path.Combine(programFilesCommon, @"Garvatec\Add In");

            // Order matters. Scanning keeps the first add-in registered under a name and skips
            // later duplicates, so an add-in in the common folder hides one of the same name in the
            // old folder.
            m_AddInPaths = new string[] { commonDataPath, oldDataPath }; //I want this to be in order from most correct to least correct - new common folder will be scanned first

            // Null or empty means the default configuration location.
            m_ConfigurationPath = string.IsNullOrEmpty(configurationPath) ? PathManager.FindBestPath(PathType.Configuration) : PathManager.FindBestPath(PathType.Configuration, configurationPath);

            // In the hub server the global file always goes in the default configuration folder
            // and configurationPath is ignored for it. Per add-in configuration still uses
            // m_ConfigurationPath.
            if ((environment == GarvatecEnvironment.HubServer))
            {
                //Global configuration is stored in the locked down configuration directory, but for historical reasons its still in the AddIn directory.
                //We want to force it into the Hub AddIn file location though since its guaranteed writable in the hub environment
                m_ConfigurationFileNamePath = Path.Combine(PathManager.FindBestPath(PathType.Configuration), GlobalConfigurationFile);
            }
            else
            {
                //now build the path for configuration 
                m_ConfigurationFileNamePath = Path.Combine(m_ConfigurationPath, GlobalConfigurationFile);
            }

            // Only the public key and saved settings are read here. Add-in assemblies are scanned
            // lazily by the first call that needs them, through EnsureLoaded.
            LoadConfiguration();
        }
        #endregion

        #region events

        /// <summary>
        /// Notification that the system wants an add in to display specific data.
        /// </summary>
        public event DisplaySessionEventHandler DisplaySession;

        /// <summary>
        /// Notification that the user wants to edit the system configuration for a specific add in.
        /// </summary>
        public event EditConfigurationEventHandler EditConfiguration;
        
        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// The list of file paths searched for add in modules (DLLs), in the order they are scanned.
        /// </summary>
        public string[] AddInPaths
        {
            get { return m_AddInPaths; }
        }

        /// <summary>
        /// The file paths the forwarder looks in for configuration files.
        /// </summary>
        public string ConfigurationPath
        {
            get { return m_ConfigurationPath; }
        }

        /// <summary>
        /// The current default repository add ins are working with
        /// </summary>
        public Garvatec.Analyst.AddIn.IRepository CommonRepository
        {
            get { return m_Repository; }
        }

        /// <summary>
        /// The public key string identifying the configuration between programs for this instance
        /// </summary>
        public string PublicKey
        {
            get { return m_PublicKey; }
        }

        /// <summary>
        /// Gets a list of all registered add ins.
        /// </summary>
        /// <returns>A read only collection of global addins.</returns>
        public IList<GlobalAddIn> GetAddIns()
        {
            lock (m_Lock)
            {
                // On first use this scans every add-in folder and loads the enabled add-ins while
                // holding m_Lock, so the first caller pays for the whole scan.
                EnsureLoaded();

                // A copy taken under the lock, so callers can enumerate it while the manager
                // changes.
                return new List<GlobalAddIn>(m_RegisteredAddIns.Values);
            }
        }

        /// <summary>
        /// Gets a list of all loaded add ins.
        /// </summary>
        /// <returns>A read only collection of loaded addins.</returns>
        public IList<GlobalAddIn> GetLoadedAddIns()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return new List<GlobalAddIn>(m_LoadedAddIns.Values);
            }
        }

        /// <summary>
        /// Gets the matached loaded addin
        /// </summary>
        /// <param name="name">The name of the AddIn to fetch</param>
        /// <returns>The loaded AddIn (or null if not a loaded AddIn)</returns>
        public GlobalAddIn GetLoadedAddIn(string name)
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                GlobalAddIn addIn;
                // TryGetValue throws ArgumentNullException for a null name. An unknown name gives
                // null.
                m_LoadedAddIns.TryGetValue(name, out addIn);
                return addIn;
            }
        }

        /// <summary>
        /// Get all registered Global Command add ins.
        /// </summary>
        /// <returns>A read only collection of global commands.</returns>
        public IList<GlobalCommandExtension> GetGlobalCommands()
        {
            lock (m_Lock)
            {
                EnsureLoaded();

                return m_GlobalCommandExtensions.ToArray();
            }
        }

        /// <summary>
        /// The environment in which this add in manager is being run
        /// </summary>
        public GarvatecEnvironment Environment
        {
            get { return m_Environment; }
        }

        /// <summary>
        /// Check to see if the addin manager supports user interface for its addins
        /// </summary>
        public bool IsUserInterfaceSupported
        {
            get
            {
                // Only the Analyst environment shows add-in user interface.
                return (m_Environment == GarvatecEnvironment.Analyst);
            }
        }

        /// <summary>
        /// Check to see if the local server connection, if any, is live
        /// </summary>
        /// <returns>True if a connection to the hub is configured, no matter whether connected, trying to connect or lost connection.</returns>
        public bool IsServerConfigured
        {
            get
            {
                ChannelConnectionState connectionState; //not used

                // True whenever a subscription exists, even while disconnected or reconnecting.
                return GetServerAvailability(out connectionState);
            }
        }

        /// <summary>
        /// Check to see if the local server connection, if any, is live
        /// </summary>
        /// <returns>True IFF the Repository is configured to connect to a server hub and it currently is connected.</returns>
        public bool IsServerAvailable
        {
            get
            {
                ChannelConnectionState connectionState;
                // The return value is ignored. With no subscription the state comes back
                // Disconnected, which counts as unavailable.
                GetServerAvailability(out connectionState);

                return ((connectionState == ChannelConnectionState.Connected)
                     || (connectionState == ChannelConnectionState.TransferingData));
            }
        }

        /// <summary>
        /// Gets an instance of the global command manager
        /// </summary>
        public GlobalCommandManager GlobalCommands
        {
            get
            {
                lock (m_Lock)
                {
                    // Created lazily under the lock so concurrent first calls share one instance.
                    if (m_GlobalCommandManager == null)
                    {
                        m_GlobalCommandManager = new GlobalCommandManager(this);
                    }
                }

                return m_GlobalCommandManager;
            }
        }

        /// <summary>
        /// Gets or creates a repository add in manager for the specified repository
        /// </summary>
        /// <param name="repository">The add in repository to get the repository manager for</param>
        public RepositoryAddInManager GetRepositoryManager(Garvatec.Analyst.AddIn.IRepository repository)
        {
            RepositoryAddInManager manager = null;

            lock (m_Lock)
            {
                foreach (RepositoryAddInManager addInManager in m_LoadedRepositoryManagers)
                {
                    // The search and the add share one lock, so concurrent callers for the same
                    // repository get the same manager.
                    if (addInManager.IsRepository(repository))
                    {
                        manager = addInManager;
                        break;
                    }
                }

                if (manager == null)
                {
                    manager = new RepositoryAddInManager(this, repository);
                    m_LoadedRepositoryManagers.Add(manager);
                }
            }

            return manager;
        }

        /// <summary>
        /// Disposes the associated repository manager for repository, if one exists
        /// </summary>
        /// <param name="repository">The add in repository to find the repository manager for</param>
        public void DisposeRepositoryManager(Garvatec.Analyst.AddIn.IRepository repository)
        {
            RepositoryAddInManager manager = null;

            lock (m_Lock)
            {
                foreach (RepositoryAddInManager addInManager in m_LoadedRepositoryManagers)
                {
                    if (addInManager.IsRepository(repository))
                    {
                        manager = addInManager;
                        break;
                    }
                }

                if (manager != null)
                {
                    try
                    {
                        manager.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to dispose a loaded Repository Manager",
                                  "While attempting to dispose a repository manager an exception was thrown.  Some resources may not be cleaned up until the process exists.\r\nException: {0}",
                                  ex.Message);
                    }

                    // Removed even if Dispose threw, so a later GetRepositoryManager for this
                    // repository builds a new one. Nothing happens when no manager matches.
                    m_LoadedRepositoryManagers.Remove(manager);
                }
            }
        }

        /// <summary>
        /// Enable or disable the specified Add In and persist the configuration
        /// </summary>
        /// <param name="addIn">The Add In whose status should be set</param>
        /// <param name="enabled">Whether the add in should be enabled or disabled</param>
        public void SetAddInEnabled(GlobalAddIn addIn, bool enabled)
        {
            lock (m_Lock)
            {
                GlobalAddInConfiguration addInConfig;

                //if the add in isn't already defined in configuration, add it
                if (!m_GlobalAddInConfiguration.TryGetValue(addIn.Name, out addInConfig))
                {
                    addInConfig = new GlobalAddInConfiguration();

                    addInConfig.TypeName = addIn.Name;
                    m_GlobalAddInConfiguration.Add(addInConfig.TypeName, addInConfig);
                }

                addInConfig.Enabled = enabled;
                // This only persists the setting. Add-ins are loaded only by LoadAddIns, which
                // does not run again once it has completed, so the change applies when a later
                // manager loads. Write errors reach the caller after the in-memory change has been
                // made.
                SaveConfiguration();
            }
        }

        /// <summary>
        /// Wrap the repository session so plugins can read it
        /// </summary>
        public static Analyst.Data.ISession WrapSession(Session session)
        {
            return new Internal.ReadOnlySession(session);
        }

        /// <summary>
        /// Wrap datatable summaries so that plugins can enumerate session headers without the whole session
        /// </summary>
        public static Analyst.Data.ISessionSummary[] WrapSessionSummaries(Garvatec.Data.IRepository repository, DataTable sessions)
        {
            //for historical reasons,we implement this here using DataTable instead of just telling the repository to fill the objctua
            if ((sessions == null) || (sessions.Rows.Count == 0))
            {
                // Null or empty input returns an empty array without querying the repository.
                return new Analyst.Data.ISessionSummary[0];
            }

            DataTable details = repository.GetSessionsDetails().Tables[0];
            // Column 0 of both tables is taken as the session Guid. Setting the key throws if that
            // column holds null or duplicate values, and that happens outside the per-row try, so
            // it reaches the caller.
            details.PrimaryKey = new[] { details.Columns[0] }; //SessionId.  The alternative is to send the summary key to the sessions header list but that breaks our abstraction barrier

            List<Analyst.Data.ISessionSummary> result = new List<Analyst.Data.ISessionSummary>(sessions.Rows.Count);
            foreach (DataRow headerRow in sessions.Rows)
            {
                try
                {
                    // A value that is not a Guid throws InvalidCastException, which the catch
                    // below logs, and the row is skipped.
                    Guid sessionId = (Guid)headerRow[0];
                    DataRow detailRow = details.Rows.Find(sessionId);

                    // Rows without a matching detail row are skipped, so the result can be shorter
                    // than sessions.Rows. It keeps their order.
                    if (detailRow == null)
                    {
                        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Unable to load session header for requested session Id because data is missing",
                                    "In general this shouldn't happen because the data should be consistent, but it's possible due to background threads modifying the repository.\r\nSession Id: {0}\r\nSession Row Is Null: {1}\r\nSession Details Row Is Null: {2}",
                                    sessionId, headerRow == null, detailRow == null);
                    }
                    else
                    {
                        Internal.ReadOnlySessionSummary summary = new Internal.ReadOnlySessionSummary(repository, headerRow, detailRow);

                        result.Add(summary);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Information, LogWriteMode.Queued, ex, LogCategory, "Unable to load session header for requested session id",
                                "In general this shouldn't happen because the data should be consistent, but it's possible due to background threads modifying the repository.\r\nException: {0}",
                                ex.Message);
                }
            }

            return result.ToArray();
        }
        #endregion

        /// <summary>
        /// Performs clean up when disposing this instance
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                // Iterate over a copy. UnloadAddIn removes entries from m_LoadedAddIns, and
                // changing a dictionary while enumerating it throws InvalidOperationException.
                List<GlobalAddIn> loadedAddIns = new List<GlobalAddIn>(m_LoadedAddIns.Values);

                foreach (GlobalAddIn addIn in loadedAddIns)
                {
                    UnloadAddIn(addIn);
                }
            }

            // Unsubscribing stops the engine from calling into this manager after disposal. Any
            // exception is ignored so disposal always completes.
            try
            {
                Repository repository = m_Repository as Repository;

                // Same condition under which LoadAddIns subscribed. Removing a handler that was
                // never added has no effect.
                if ((repository != null) && (repository.SubscriptionEngine != null))
                {
                    repository.SubscriptionEngine.StateChanged -= SubscriptionEngine_StateChanged;
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Common function for generating the configuration object that allows connecting to the server, if any
        /// </summary>
        internal HubConnection GetServerConnection()
        {
            // Null unless m_Repository is a concrete Repository whose subscription engine has a
            // subscription.
            Repository repository = m_Repository as Repository;

            if (repository == null)
            {
                return null;
            }

            if (repository.SubscriptionEngine == null)
            {
                return null;
            }

            if (!repository.SubscriptionEngine.HasSubscription)
            {
                return null; //we don't have a subscription, so we're done
            }

            // Each call creates a new connection from the subscription.
            HubConnection hubConnection = repository.SubscriptionEngine.GetSubscription().CreateConnection();
            return hubConnection;
        }

        /// <summary>
        /// Display the specified session in an addin-managed display mechanism
        /// </summary>
        internal void SessionDisplay(Garvatec.Analyst.AddIn.IRepository repository, Guid sessionId)
        {
            // Copied to a local so a handler removed between the check and the call cannot cause a
            // NullReferenceException. With no subscribers the request is dropped silently.
            DisplaySessionEventHandler displayEvent = DisplaySession;
            if (displayEvent != null)
            {
                displayEvent(this, new DisplaySessionEventArgs(repository, sessionId));
            }
        }

        /// <summary>
        /// Request editing of the configuration of the specified add in
        /// </summary>
        internal void ConfigurationEdit(GlobalAddIn addIn)
        {
            EditConfigurationEventHandler displayEvent = EditConfiguration;

            // Raised only for a valid add-in whose attribute names a configuration editor.
            // Otherwise nothing happens.
            if (displayEvent != null && addIn.IsValid && (addIn.AddInAttribute.ConfigurationEditor != null))
            {
                displayEvent(this, new EditConfigurationEventArgs(addIn));
            }
        }

        /// <summary>
        /// Check to see if the specified add in is enabled
        /// </summary>
        internal bool IsAddInEnabled(GlobalAddIn addIn)
        {
            lock (m_Lock)
            {
                GlobalAddInConfiguration addInConfig;

                // An add-in with no saved entry counts as disabled, so newly found add-ins stay
                // off until SetAddInEnabled turns them on.
                if (!m_GlobalAddInConfiguration.TryGetValue(addIn.Name, out addInConfig))
                {
                    return false;
                }

                return addInConfig.Enabled;
            }
        }

        /// <summary>
        /// A WaitCallback that refreshes the hub-side configuration for all loaded addins
        /// </summary>
        private void AsyncHubConfigurationGet(object state)
        {
            GlobalAddIn[] addIns;

            lock (m_Lock)
            {
                //get the loaded addins then release the lock quickly since its extremely rare that more than one addin is loaded
                addIns = new GlobalAddIn[m_LoadedAddIns.Count];
                m_LoadedAddIns.Values.CopyTo(addIns, 0);
            }

            if (addIns.Length > 0)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Background addin configuration refresh started", "There are {0} loaded addins to refresh.", addIns.Length);
                // One connection is created for the whole pass, not one per add-in.
                HubConnection connection = GetServerConnection();

                foreach (GlobalAddIn addIn in addIns)
                {
                    // Checked before each add-in, so a cancel lets the refresh in progress finish
                    // and skips the remaining add-ins.
                    if (!m_BackgroundConfigRefreshRequested) //There can only be one, and when another one is triggered, this one should stop
                    {
                        Log.Write(LogMessageSeverity.Information, LogCategory, "Background addin configuration refresh from hub cancelled", null);
                        return; //we are being instructed to stop
                    }

                    // Passed by reference so an add-in may replace the connection and the
                    // following add-ins reuse the replacement. It is null when there is no
                    // subscription.
                    addIn.RefreshHubConfiguration(ref connection);
                }
            }
        }

        /// <summary>
        /// Check to see if the local server connection, if any, is live
        /// </summary>
        private bool GetServerAvailability(out ChannelConnectionState connectionState)
        {
            //ok, unless we can get all the way in, we're not available.
            connectionState = ChannelConnectionState.Disconnected;

            Repository repository = m_Repository as Repository;

            if (repository == null)
            {
                return false;
            }

            if (repository.SubscriptionEngine == null)
            {
                return false;
            }

            if (!repository.SubscriptionEngine.HasSubscription)
            {
                return false;
            }

            // Reaching here means a subscription is configured, so the method returns true
            // whatever the state.
            connectionState = repository.SubscriptionEngine.ConnectionState;
            return true;
        }

        /// <summary>
        /// Loads all the configuration and extensions if they aren't already loaded
        /// </summary>
        private void EnsureLoaded()
        {
            // Monitor locks are re-entrant, so LoadAddIns and LoadAddIn taking m_Lock again on the
            // same thread does not deadlock.
            lock (m_Lock)
            {
                // m_IsLoaded is set only at the end of LoadAddIns, so if loading throws, the next
                // call scans again.
                if (!m_IsLoaded)
                {
                    LoadAddIns();
                }
            }
        }

        private void LoadAddIn(GlobalAddIn addIn)
        {
            lock (m_Lock)
            {
                bool isLoaded = true;

                //load the global add in
                try
                {
                    AddInConfiguration addInConfig = new AddInConfiguration(this, m_ConfigurationPath, addIn);
                    addIn.Initialize(addInConfig);
                    // Added only after Initialize succeeds, so an add-in that throws is never
                    // listed as loaded. A name that is already loaded makes Add throw, and that is
                    // logged as a load failure too.
                    m_LoadedAddIns.Add(addIn.Name, addIn);
                }
                catch (Exception ex)
                {
                    isLoaded = false;
                    Log.Write(LogMessageSeverity.Error, LogCategory, "Unable to load addin", "While starting an addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}", addIn.AddInType.FullName, ex.Message);
                }

                if (isLoaded)
                {
                    // Commands are published only for add-ins that initialized. Each command fails
                    // on its own without affecting the others.
                    foreach (RegisteredExtensionType<IAddInCommand> extensionType in addIn.RegisteredCommands)
                    {
                        try
                        {
                            m_GlobalCommandExtensions.Add(new GlobalCommandExtension(extensionType, addIn));
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Error, LogCategory, "Unable to load part of an addin", "While starting part of a {2} addin it threw an exception and will not be used.\r\nType: {0}\r\nException: {1}",
                                extensionType.AddInType.FullName, ex.Message, "Global Command");
                        }
                    }
                }
            }
        }

        private void LoadAddIns()
        {
            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Initializing Add In Manager", null);
            
            lock (m_Lock)
            {
                bool triggerHubConfig = false;

                if (m_AddInPaths != null)
                {
                    foreach (string addInPath in m_AddInPaths)
                    {
                        LoadAddIns(addInPath);
                    }
                }

                // Registered add-ins with no saved entry are skipped without a log line. Only
                // enabled entries load.
                foreach (GlobalAddIn addIn in m_RegisteredAddIns.Values)
                {
                    GlobalAddInConfiguration addInConfig;
                    if (m_GlobalAddInConfiguration.TryGetValue(addIn.Name, out addInConfig))
                    {
                        //if the add in is enabled, use it, otherwise don't.
                        if (addInConfig.Enabled)
                        {
                            LoadAddIn(addIn);

                            // Set even if LoadAddIn just failed, because only the attribute is
                            // inspected. The background refresh then covers every loaded add-in,
                            // not only those declaring hub or common configuration.
                            if (!triggerHubConfig && (addIn.AddInAttribute.HubConfiguration != null || addIn.AddInAttribute.CommonConfiguration != null))
                            {
                                //this is the first addin we found that needed hub config, so we'll have to schedule it
                                triggerHubConfig = true;
                            }
                        }
                        else
                        {
                            //skip
                            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Skipping Add In", "The add in {0} is not enabled so it will not be loaded.", addIn.Name);
                        }
                    }
                }

                // The hub server itself never subscribes to state changes or refreshes hub
                // configuration.
                if (triggerHubConfig && (m_Environment != GarvatecEnvironment.HubServer))
                {
                    Repository repository = m_Repository as Repository;

                    if ((repository != null) && (repository.SubscriptionEngine != null))
                    {
                        // Subscribed even when not yet connected, so a later connection can
                        // trigger the refresh through SubscriptionEngine_StateChanged.
                        repository.SubscriptionEngine.StateChanged += SubscriptionEngine_StateChanged;
                    }

                    //not in hubserver mode so we should probably try to get hub configurations.
                    if (IsServerAvailable)
                    {
                        //try to get them in the background
                        QueueHubConfigurationRefresh();
                    }
                }

                Log.Write(LogMessageSeverity.Information, LogCategory, "Add In Manager Initialization Complete", "There are {0} add ins loaded and {1} registered.", m_LoadedAddIns.Count, m_RegisteredAddIns.Count);
                // Set last, after loading and the refresh request, so a failure anywhere above
                // leaves the manager unloaded.
                m_IsLoaded = true;
            }
        }

        private void LoadAddIns(string addInPath)
        {
            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Scanning path for Add Ins", "Loading all addins from assemblies in {0}", addInPath);

            lock (m_Lock)
            {
                // load all add in assemblies in the configuration folder
                if (Directory.Exists(addInPath))
                {
                    // A missing folder is skipped silently. Only *.dll files directly in the
                    // folder are considered, not those in subfolders.
                    foreach (string addInFile in Directory.GetFiles(addInPath, "*.dll"))
                    {
                        // ignore problems loading any one add in, just keep loading the rest.
                        try
                        {
                            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Loading assembly to check for addins", "Assembly file: {0}", addInFile);
                            Assembly addInAssembly = Assembly.LoadFrom(addInFile);

                            if (addInAssembly != null)
                            {
                                // GetTypes throws ReflectionTypeLoadException if any type cannot
                                // load. The catch below then skips every add-in in that assembly.
                                foreach (Type addInType in addInAssembly.GetTypes())
                                {
                                    if (addInType.IsClass && (!addInType.IsAbstract) && addInType.IsPublic)
                                    {
                                        // inherit is true, so an attribute on a base class also
                                        // marks a derived class. Only the first attribute found is
                                        // used.
                                        object[] classAttributes = addInType.GetCustomAttributes(typeof(GarvatecAddInAttribute), true);
                                        if ((classAttributes != null) && (classAttributes.Length > 0))
                                        {
                                            //inspect all the interfaces to see if we should consider this for load
                                            Type[] interfaces = addInType.GetInterfaces();
                                            bool isLoadable = false;
                                            foreach (Type interfaceType in interfaces)
                                            {
                                                // GetInterfaces includes interfaces inherited
                                                // through base classes and base interfaces, so
                                                // implementing IAddInController anywhere in the
                                                // hierarchy counts.
                                                if (interfaceType == typeof(IAddInController))
                                                {
                                                    isLoadable = true;
                                                    break;
                                                }
                                            }

                                            if (!isLoadable)
                                            {
                                                Log.Write(LogMessageSeverity.Error, LogCategory, "Addin can't be loaded because it doesn't implement the correct interface", "Assembly: {0}\r\nType: {1}\r\nThe type can't be loaded as an addin because it doesn't implement the IAddInController interface.", addInFile, addInType.FullName);
                                            }
                                            else
                                            {
                                                //load it
                                                GlobalAddIn globalAddIn = new GlobalAddIn(this, addInType, (GarvatecAddInAttribute)classAttributes[0]);

                                                // The first add-in registered under a name wins,
                                                // compared case-insensitively. Later ones are logged
                                                // and skipped.
                                                if (m_RegisteredAddIns.ContainsKey(globalAddIn.Name))
                                                {
                                                    Log.Write(LogMessageSeverity.Warning, LogCategory, "Skipping duplicate addin", "There is already an addin with the name {0} loaded so the new one will be skipped.\r\nNew Assembly: {1}\r\nNew Type: {2}\r\n", globalAddIn.Name, addInFile, addInType.FullName);
                                                }
                                                else
                                                {
                                                    m_RegisteredAddIns.Add(globalAddIn.Name, globalAddIn);  //it's available now
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to load assembly in addin folder", "Assembly: {0}\r\nException: {1}", addInFile, ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shuts down an Add In that was already loaded
        /// </summary>
        private void UnloadAddIn(GlobalAddIn addIn)
        {
            // The add-in is removed from the loaded set even when its Dispose throws. Callers must
            // hold m_Lock, as Dispose does.
            try
            {
                addIn.Dispose();
            }
            catch (Exception ex)
            {
                Log.RecordException(0, ex, null, LogCategory, true);
            }

            m_LoadedAddIns.Remove(addIn.Name);
        }

        /// <summary>
        /// Load the configured add in settings from the configuration file
        /// </summary>
        private void LoadConfiguration()
        {
            lock (m_Lock)
            {
                //first if we can, see if we know what our public key is so we can let remote addins read encrypted credentials properly
                try
                {
                    // On failure m_PublicKey stays null and the settings below still load.
                    StoredCredentialCollection credentials = new StoredCredentialCollection(StoredCredentialScope.Remote);

                    //this will cause the public key to load
                    m_PublicKey = credentials.PublicKey;
                }
                catch (Exception ex)
                {
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to establish public key for remote credential encryption",
                        "While attempting to get the local computer's public key for remote credential encryption an exception was thrown.  It won't be possible to retrieve credentails from a hub conneced to this computer.\r\nException: {0}", ex.Message);
                }

                if (!File.Exists(m_ConfigurationFileNamePath))
                {
                    Log.Write(LogMessageSeverity.Verbose, LogCategory, "No global addin configuration file to load", m_ConfigurationFileNamePath);
                }
                else
                {
                    //load it
                    try
                    {
                        GlobalAddInConfiguration[] addInConfiguration;
                        using (TextReader configurationFile = new StreamReader(m_ConfigurationFileNamePath))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(GlobalAddInConfiguration[]));

                            // The whole file is deserialized before anything is added, so a
                            // malformed file adds no entries and leaves every add-in disabled.
                            addInConfiguration = (GlobalAddInConfiguration[])serializer.Deserialize(configurationFile);
                        }

                        if ((addInConfiguration != null) && (addInConfiguration.Length > 0))
                        {
                            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Loading global addin configuration file from disk", "There are {0} addins in the file being restored.\r\nFile: {1}", addInConfiguration.Length, m_ConfigurationFileNamePath);

                            foreach(GlobalAddInConfiguration addIn in addInConfiguration)
                            {
                                // For duplicate TypeName entries the first wins, compared
                                // case-insensitively.
                                if (m_GlobalAddInConfiguration.ContainsKey(addIn.TypeName))
                                {
                                    Log.Write(LogMessageSeverity.Warning, LogCategory, "Duplicate global add in configuration being skipped", "There is more than one addin with the type {0} specified on the configuration file, only the first will be loaded.\r\nFile: {1}", addIn.TypeName, m_ConfigurationFileNamePath);
                                }
                                else
                                {
                                    m_GlobalAddInConfiguration.Add(addIn.TypeName, addIn);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, "Unable to load global add in configuration from disk", "While attempting to load the global add in configuration from disk we got an exception.  Some or all addins will be disabled.\r\nException: {0}", ex.Message);
                    }
                }

                //let everyone waiting know that we loaded
                System.Threading.Monitor.PulseAll(m_Lock);  // Alerts locking threads to recheck state.
            }
        }

        /// <summary>
        /// Save the current configuration to disk
        /// </summary>
        private void SaveConfiguration()
        {
            lock (m_Lock)
            {
                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Saving global addin configuration to file", m_ConfigurationFileNamePath);

                // Every entry is written, enabled or not, so disabled add-ins stay recorded.
                GlobalAddInConfiguration[] configuration = (new List<GlobalAddInConfiguration>(m_GlobalAddInConfiguration.Values)).ToArray();

                // The file is overwritten, not appended. Write errors are not caught here.
                using (TextWriter configurationFile = new StreamWriter(m_ConfigurationFileNamePath, false))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(GlobalAddInConfiguration[]));
                    serializer.Serialize(configurationFile, configuration);
                }

                //let everyone waiting know that we saved
                System.Threading.Monitor.PulseAll(m_Lock);  // Alerts locking threads to recheck state.
            }
        }

        /// <summary>
        /// Kick off an async worker thread to fetch hub configuration that's currently completely outdated for loaded addins
        /// </summary>
        private void QueueHubConfigurationRefresh()
        {
            //we are under lock essentially, but still
            lock (m_Lock)
            {
                // The flag stays true after the worker finishes. Only
                // SubscriptionEngine_StateChanged clears it, when a live connection drops, so at
                // most one refresh is queued per period of connection.
                if (!m_BackgroundConfigRefreshRequested)
                {
                    // The flag is set after queuing, but the worker still never starts with it
                    // false. The worker first takes m_Lock, and this thread keeps holding it until
                    // the flag is true.
                    ThreadPool.QueueUserWorkItem(AsyncHubConfigurationGet);
                    m_BackgroundConfigRefreshRequested = true;
                }
            }
        }

        /// <summary>
        /// Trigger to recheck hub configuration if possible after the channel has changed state
        /// </summary>
        private void SubscriptionEngine_StateChanged(object sender, RepositorySubscriptionStateChangedEventArgs e)
        {
            // Only transitions matter. Leaving Connected or TransferingData for Disconnected or
            // Connecting clears the flag, which also stops a running refresh before its next
            // add-in. Entering Connected or TransferingData from any other state queues a refresh.
            // Moving between Connected and TransferingData does neither.
            if (m_LastConnectionState == ChannelConnectionState.Connected || m_LastConnectionState == ChannelConnectionState.TransferingData)
            {
                if (e.ConnectionState == ChannelConnectionState.Disconnected || e.ConnectionState == ChannelConnectionState.Connecting)
                {
                    //we may need to redo the configuration once we connect again
                    m_BackgroundConfigRefreshRequested = false;
                }
            }
            else if ((e.ConnectionState == ChannelConnectionState.Connected || e.ConnectionState == ChannelConnectionState.TransferingData))
            {
                //this may mean we can get the hub configuration now, let's try if it's required
                QueueHubConfigurationRefresh();
            }

            // Remembered so the next event can tell a move into a live connection from a move out
            // of one.
            m_LastConnectionState = e.ConnectionState;
        }
    }
}
