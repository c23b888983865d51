using System;
using System.IO;
using System.Xml.Serialization;

using Garvatec.Analyst.AddIn;
using Garvatec.Data;
using Garvatec.Server.Client;


namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Implements the interface that allows add-ins to get and update their configuration.
    /// </summary>
    internal class AddInConfiguration : IAddInConfiguration
    {
        private const string LogCategory = "Garvatec.Add Ins.Configuration";

        private const string ConfigFileExtension = ".config";
        private const string CredentialsFileExtension = ".bin";
        private const string MachineConfig = @"machine" + ConfigFileExtension;
        private const string MachineCredentialsConfig = @"credentials_machine" + CredentialsFileExtension;
        private const string CommonConfig = @"common" + ConfigFileExtension;
        private const string HubConfig = @"hub" + ConfigFileExtension;
        private const string HubCredentials = @"credentials_hub" + CredentialsFileExtension;

        /// <summary>
        /// Passed to RepositoryLockManager as the wait limit for the per-category file lock.
        /// </summary>
        private const int ConfigurationLockTimeout = 10;

        private readonly string m_ConfigurationPath;
        private readonly string m_HubConfigurationFileNamePath;
        private readonly string m_CommonConfigurationFileNamePath;
        private readonly string m_UserConfigurationFileNamePath;
        private readonly string m_MachineConfigurationFileNamePath;
        private readonly string m_UserCredentialsFileNamePath;
        private readonly string m_MachineCredentialsFileNamePath;
        private readonly string m_HubCredentialsFileNamePath;

        private readonly AddInManager m_AddInManager;
        private readonly GlobalAddIn m_AddIn;
        private readonly object m_Lock = new object(); //we use this to control reads and writes of the config information and coordinate it on the file system.

        private object m_MachineConfig;
        private object m_CommmonConfig;
        private object m_UserConfig;
        private object m_HubConfig;
        private bool m_Initialized;

        private StoredCredentialCollection m_MachineCredentials;
        private StoredCredentialCollection m_UserCredentials;
        private StoredCredentialCollection m_HubCredentials;

        private bool m_HubCredentialsAvailable;

        /// <summary>
        /// Creates an instance of AddInConfiguration
        /// </summary>
        public AddInConfiguration(AddInManager addInManager, string configurationPath, GlobalAddIn addIn)
        {
            m_AddInManager = addInManager;
            m_AddIn = addIn;

            // Each add-in gets its own subfolder, named after the add-in, under the configuration
            // path.
            m_ConfigurationPath = Path.Combine(configurationPath, addIn.Name);
            m_HubConfigurationFileNamePath = Path.Combine(m_ConfigurationPath, HubConfig);
            m_HubCredentialsFileNamePath = Path.Combine(m_ConfigurationPath, HubCredentials);
            m_CommonConfigurationFileNamePath = Path.Combine(m_ConfigurationPath, CommonConfig);
            // The domain separator is replaced so the qualified name fits in one file name
            // segment. For example, "DOMAIN\name" gives "user_DOMAIN_name.config" and
            // "credentials_user_DOMAIN_name.bin".
            string fullyQualifiedUserName = Log.SessionSummary.FullyQualifiedUserName.Replace(@"\", @"_");
            m_UserConfigurationFileNamePath = Path.Combine(m_ConfigurationPath, @"user_" + fullyQualifiedUserName + ConfigFileExtension);
            m_UserCredentialsFileNamePath = Path.Combine(m_ConfigurationPath, @"credentials_user_" + fullyQualifiedUserName + CredentialsFileExtension);
            m_MachineConfigurationFileNamePath = Path.Combine(m_ConfigurationPath, MachineConfig);
            m_MachineCredentialsFileNamePath = Path.Combine(m_ConfigurationPath, MachineCredentialsConfig);
        }

        #region Public Members

        /// <summary>
        /// The machine level configuration for the add-in.
        /// </summary>
        public object Machine
        {
            get
            {
                lock (m_Lock)
                {
                    EnsureInitialized();
                    return m_MachineConfig;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    // Setting does not load first. If the configuration is not loaded (for example
                    // straight after Save), the next get rereads the files and replaces this
                    // value. The same holds for the other three setters.
                    m_MachineConfig = value;
                }
            }
        }

        /// <summary>
        /// The common level configuration for the add-in.
        /// </summary>
        public object Common
        {
            get
            {
                lock (m_Lock)
                {
                    EnsureInitialized();
                    return m_CommmonConfig;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    m_CommmonConfig = value;
                }
            }
        }

        /// <summary>
        /// The hub level configuration for the add-in.
        /// </summary>
        public object Hub
        {
            get
            {
                lock (m_Lock)
                {
                    EnsureInitialized();
                    return m_HubConfig;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    m_HubConfig = value;
                }
            }
        }

        /// <summary>
        /// The user level configuration for the add-in.
        /// </summary>
        public object User
        {
            get
            {
                lock (m_Lock)
                {
                    EnsureInitialized();
                    return m_UserConfig;
                }
            }
            set
            {
                lock (m_Lock)
                {
                    m_UserConfig = value;
                }
            }
        }

        /// <summary>
        /// Read a stored hub credential for the specified key.
        /// </summary>
        /// <param name="account">Receives the account name from the stored credentials (if found)</param>
        /// <param name="password">Receives the account password from the stored credentials (if found)</param>
        /// <returns>True if the item was found in the stored credentials, false if it wasn't</returns>
        public bool GetHubCredentials(string key, out string account, out string password)
        {
            lock (m_Lock)
            {
                EnsureHubCredentialsInitialized();

                // m_Lock is always taken before the collection's own lock. Keeping this order
                // everywhere avoids two threads each holding one lock and waiting for the other.
                lock (m_HubCredentials)
                {
                    return m_HubCredentials.GetCredentials(key, out account, out password);
                }
            }
        }

        /// <summary>
        /// Add or update a stored hub credential for the specified key.  Must call Save() to persist the change.
        /// </summary>
        /// <returns>True if a change was made, false if the existing values were identical and no change was needed</returns>
        public bool SetHubCredentials(string key, string account, string password)
        {
            lock (m_Lock)
            {
                EnsureHubCredentialsInitialized();

                lock (m_HubCredentials)
                {
                    return m_HubCredentials.SetCredentials(key, account, password);
                }
            }
        }

        /// <summary>
        /// Read a stored machine credential for the specified key.
        /// </summary>
        /// <param name="account">Receives the account name from the stored credentials (if found)</param>
        /// <param name="password">Receives the account password from the stored credentials (if found)</param>
        /// <returns>True if the item was found in the stored credentials, false if it wasn't</returns>
        public bool GetMachineCredentials(string key, out string account, out string password)
        {
            lock (m_Lock)
            {
                EnsureMachineCredentialsInitialized();

                lock (m_MachineCredentials)
                {
                    return m_MachineCredentials.GetCredentials(key, out account, out password);
                }
            }
        }

        /// <summary>
        /// Add or update a stored machine credential for the specified key.  Must call Save() to persist the change.
        /// </summary>
        /// <returns>True if a change was made, false if the existing values were identical and no change was needed</returns>
        public bool SetMachineCredentials(string key, string account, string password)
        {
            lock (m_Lock)
            {
                EnsureMachineCredentialsInitialized();

                lock (m_MachineCredentials)
                {
                    return m_MachineCredentials.SetCredentials(key, account, password);
                }
            }
        }

        /// <summary>
        /// Read a stored user credential for the specified key.
        /// </summary>
        /// <param name="account">Receives the account name from the stored credentials (if found)</param>
        /// <param name="password">Receives the account password from the stored credentials (if found)</param>
        /// <returns>True if the item was found in the stored credentials, false if it wasn't</returns>
        public bool GetUserCredentials(string key, out string account, out string password)
        {
            lock (m_Lock)
            {
                EnsureUserCredentialsInitialized();

                lock (m_UserCredentials)
                {
                    return m_UserCredentials.GetCredentials(key, out account, out password);
                }
            }
        }

        /// <summary>
        /// Add or update a stored user credential for the specified key.  Must call Save() to persist the change.
        /// </summary>
        /// <returns>True if a change was made, false if the existing values were identical and no change was needed</returns>
        public bool SetUserCredentials(string key, string account, string password)
        {
            lock (m_Lock)
            {
                EnsureUserCredentialsInitialized();

                lock (m_UserCredentials)
                {
                    return m_UserCredentials.SetCredentials(key, account, password);
                }
            }
        }


        /// <summary>
        /// True if the last attempt to retrieve the credentials from the server succeeded.  False means
        /// the credentials are not available (or probably not available) due to not being connected to the server,
        /// no attempt having been made yet, or some other failure.
        /// </summary>
        public bool HubCredentialsAvailable
        {
            get
            {
                // Read without m_Lock. It is only assigned off the hub, so on the hub server it
                // stays false.
                return m_HubCredentialsAvailable;
            }
        }

        /// <summary>
        /// Save all the pending changes to the configuration information.
        /// </summary>
        public void Save()
        {
            lock (m_Lock)
            {
                //we attempt to write each configuration separately, that way if one fails the rest are probably still okay.
                if (m_MachineConfig != null)
                {
                    WriteConfiguration(AddInConfigurationCategory.Machine, m_MachineConfig, m_MachineConfigurationFileNamePath);
                }

                // Credential files are written only when the collection reports a change since
                // loading.
                if ((m_MachineCredentials != null) && (m_MachineCredentials.Modified))
                {
                    m_MachineCredentials.Save(m_MachineCredentialsFileNamePath);
                }

                // One connection is shared by reference across the common, hub and credential
                // uploads, so at most one is opened. It is disposed in the finally even when a
                // step throws.
                HubConnection hubConnection = null;
                try
                {
                    if (m_CommmonConfig != null)
                    {
                        WriteConfiguration(AddInConfigurationCategory.Common, m_CommmonConfig, m_CommonConfigurationFileNamePath);

                        //write to hub if we aren't running as part of the hub itself
                        if (m_AddInManager.Environment != GarvatecEnvironment.HubServer)
                        {
                            WriteHubConfiguration(AddInConfigurationCategory.Common, m_CommmonConfig, ref hubConnection);
                        }
                    }

                    if (m_HubConfig != null)
                    {
                        WriteConfiguration(AddInConfigurationCategory.Hub, m_HubConfig, m_HubConfigurationFileNamePath);

                        //write to hub if we aren't running as part of the hub itself
                        if (m_AddInManager.Environment != GarvatecEnvironment.HubServer)
                        {
                            WriteHubConfiguration(AddInConfigurationCategory.Hub, m_HubConfig, ref hubConnection);
                        }
                    }

                    if ((m_HubCredentials != null) && (m_HubCredentials.Modified))
                    {
                        //if running as part of the hub store the raw data.
                        if (m_AddInManager.Environment == GarvatecEnvironment.HubServer)
                        {
                            // On the hub itself the credential file is the store, so it is written
                            // directly in its local format.
                            m_HubCredentials.Save(m_HubCredentialsFileNamePath);
                        }
                        else //write to hub regardless, passing the public key of the hub.
                        {
                            // Away from the hub, hub credentials are never written locally. The
                            // raw export goes to the hub, encrypted there with the connection's
                            // public key. WriteHubCredentials throws if that key is missing; the
                            // exception leaves Save after the connection is disposed, and the user
                            // writes below do not run.
                            WriteHubCredentials(m_HubCredentials.Export(), ref hubConnection);
                        }
                    }
                }
                finally
                {
                    if (hubConnection != null)
                    {
                        hubConnection.Dispose();                        
                    }
                }

                // User settings and credentials are written after the hub section, so they are
                // skipped if that section throws.
                if (m_UserConfig != null)
                {
                    WriteConfiguration(AddInConfigurationCategory.User, m_UserConfig, m_UserConfigurationFileNamePath);
                }

                if ((m_UserCredentials != null) && (m_UserCredentials.Modified))
                {
                    m_UserCredentials.Save(m_UserCredentialsFileNamePath);
                }

                // Dropping the loaded flag makes the next getter reread every file. Callers then
                // get new deserialized objects, and a reference taken before Save keeps pointing
                // at the old one. If a write above failed and was only logged, the reload returns
                // what is still on disk, and the unsaved value is lost.
                m_Initialized = false; //force a reload of the configuration on next call.  Keeps it simple.
            }
        }

        /// <summary>
        /// Load the configuration information for the add-in (forces a reload)
        /// </summary>
        /// <remarks>This is called after the constructor to force loading when the add-in is created, before anything ever accesses the
        /// configuration information.</remarks>
        public void Load()
        {
            //ignored unless the hub is available.
            HubConnection connection = null;
            try
            {
                // The hub is queried first so that its latest configuration is already in the
                // local files when they are loaded below. Without a server this only logs, and the
                // local copies are used.
                RefreshHubConfiguration(ref connection);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Dispose();                    
                }
            }

            // Usually a no-op after a successful refresh, which already reloaded. It still runs to
            // load the local files when the refresh failed or was skipped.
            EnsureInitialized();
            EnsureUserCredentialsInitialized();
            EnsureMachineCredentialsInitialized();
            // Away from the hub this creates an empty collection unless ReadHubCredentials already
            // filled one from the server.
            EnsureHubCredentialsInitialized();
        }

        /// <summary>
        /// Refreshes the configuration from the hub server
        /// </summary>
        public bool RefreshHubConfiguration(ref HubConnection connection)
        {
            bool success = false;

            try
            {
                GarvatecAddInAttribute addInAttribute = m_AddIn.AddInAttribute;

                //Common has the common connection information, updated from hub (but don't read from the hub if WE ARE the hub, we already have the right information)
                if (addInAttribute.CommonConfiguration != null && (m_AddInManager.Environment != GarvatecEnvironment.HubServer))
                {
                    // A configuration returned by the hub is written over the local file, so the
                    // local file acts as a cache of the hub copy.
                    bool thisSuccess = ReadHubConfiguration(AddInConfigurationCategory.Common, addInAttribute.CommonConfiguration, m_CommonConfigurationFileNamePath, ref connection);
                    // Either category reading successfully makes the whole refresh count as
                    // successful and triggers the reload.
                    success = (success || thisSuccess); // once successful it stays successful
                }

                //Hub has server-specific configuration for add-ins, if present.
                if (addInAttribute.HubConfiguration != null && (m_AddInManager.Environment != GarvatecEnvironment.HubServer))
                {
                    bool thisSuccess = ReadHubConfiguration(AddInConfigurationCategory.Hub, addInAttribute.HubConfiguration, m_HubConfigurationFileNamePath, ref connection);
                    success = (success || thisSuccess); // once successful it stays successful
                }

                //we don't track local success/failure here because the public credentials are just unused, not required.
                if (m_AddInManager.Environment != GarvatecEnvironment.HubServer)
                {
                    // Credentials do not affect success, because they are never cached in the
                    // configuration files and so need no reload.
                    m_HubCredentialsAvailable = ReadHubCredentials(ref connection);
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and swallowed. The result reflects only the reads that
                // finished before it.
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to refresh addin configuration from hub", @"While attempting to read the latest configuration information from the hub an exception was thrown.
Add In: {0}
Exception: {1}", m_AddIn.Name, ex.Message);
            }

            //if we successfully read a change from the hub then process the changes.
            if (success)
            {
                // The hub reads above ran outside m_Lock. Only the reload of the rewritten files
                // is done under it.
                lock (m_Lock)
                {
                    m_Initialized = false;  //force a reload of the configuration at the next request
                    EnsureInitialized();
                }
            }

            return success;
        }

        /// <summary>
        /// Extracts all credentials in an encrypted array suitable for hub-to-hub transfer.  The protocol is only
        /// valid between servers (it is NOT valid for a server to publish it's public key to anyone other than it's
        /// official parent server)
        /// </summary>
        /// <param name="publicKey">The public key to use to encrypt the data</param>
        /// <remarks>You should never transfer credentials if you aren't already using an encrypted connection... and
        /// then you should still take extra caution that you are trusting the recipient of the credentials absolutely</remarks>
        public byte[] ExportHubCredentials(string publicKey)
        {
            // Only the hub holds the credentials in its local file. Other environments hold them
            // only in memory.
            if (m_AddInManager.Environment != GarvatecEnvironment.HubServer)
            {
                throw new InvalidOperationException(@"Exporting credentials is only supported on the hub server"); //should never happen, paranoid check
            }

            lock (m_Lock)
            {
                EnsureHubCredentialsInitialized();

                // Export returns the unencrypted credentials, so they are encrypted with the
                // recipient's public key before leaving this method.
                byte[] unprotectedData = m_HubCredentials.Export();
                if ((unprotectedData != null) && (unprotectedData.Length > 0))
                {
                    Encryption encryption = new Encryption(publicKey);
                    return encryption.Encrypt(unprotectedData);
                }

                // A null or empty export is returned as is, because there is nothing to encrypt.
                return unprotectedData; //just the empty data that we already had
            }
        }

        /// <summary>
        /// Stores hub credentials that were transfered from a parent server, encrypted using this server's public key (which must 
        /// have been transfered to the parent in the first place.  The protocol is only valid between servers (it is NOT valid for a
        /// server to accept a directly published public key from anyone other than it's official parent server)
        /// </summary>
        /// <param name="encryptedData">The credentials, encrypted using this server's public key</param>
        /// <remarks>You should never transfer credentials if you aren't already using an encrypted connection... and
        /// then you should still take extra caution that you are trusting the sender of the credentials absolutely</remarks>
        public void ImportHubCredentials(byte[] encryptedData)
        {
            if (m_AddInManager.Environment != GarvatecEnvironment.HubServer)
            {
                throw new InvalidOperationException(@"Importing credentials is only supported on the hub server"); //should never happen, paranoid check
            }

            lock (m_Lock)
            {
                EnsureHubCredentialsInitialized();
                // Unlike the Set methods, an import is written to disk immediately, with no need
                // to call Save.
                m_HubCredentials.Decrypt(encryptedData);
                m_HubCredentials.Save(m_HubCredentialsFileNamePath);
            }
        }

        #endregion Public Members

        #region Private Members

        /// <summary>
        /// Ensures that the configuration has been loaded if it hasn't before.
        /// </summary>
        /// <remarks>This is provided as a separate function in hopes of improved performance in the future -
        /// we would only load the configuration when the configuration is actually requested instead of at
        /// add-in initialization.</remarks>
        private void EnsureInitialized()
        {
            // Monitor locks are reentrant, so the getters and RefreshHubConfiguration can call
            // this while already holding m_Lock.
            lock (m_Lock)
            {
                if (!m_Initialized)
                {
                    // The flag is set before reading, so a failed read (logged, result null) is
                    // not retried until Save or a successful refresh clears the flag again.
                    m_Initialized = true;

                    //reset the configuration objects:
                    m_MachineConfig = null;
                    m_CommmonConfig = null;
                    m_HubConfig = null;
                    m_UserConfig = null;

                    //read the configuration from file:
                    GarvatecAddInAttribute addInAttribute = m_AddIn.AddInAttribute;

                    //Machine has only specific hardware configuration
                    if (addInAttribute.MachineConfiguration != null && File.Exists(m_MachineConfigurationFileNamePath))
                    {
                        m_MachineConfig = ReadConfiguration(AddInConfigurationCategory.Machine, addInAttribute.MachineConfiguration, m_MachineConfigurationFileNamePath);
                    }

                    //Common has the common connection information, updated from hub
                    if (addInAttribute.CommonConfiguration != null && File.Exists(m_CommonConfigurationFileNamePath))
                    {
                        m_CommmonConfig = ReadConfiguration(AddInConfigurationCategory.Common, addInAttribute.CommonConfiguration, m_CommonConfigurationFileNamePath);
                    }

                    //Hub has server-specific configuration for add-ins, if present.
                    if (addInAttribute.HubConfiguration != null && File.Exists(m_HubConfigurationFileNamePath))
                    {
                        m_HubConfig = ReadConfiguration(AddInConfigurationCategory.Hub, addInAttribute.HubConfiguration, m_HubConfigurationFileNamePath);
                    }

                    //User has all the field account connection information
                    if (addInAttribute.UserConfiguration != null && File.Exists(m_UserConfigurationFileNamePath))
                    {
                        m_UserConfig = ReadConfiguration(AddInConfigurationCategory.User, addInAttribute.UserConfiguration, m_UserConfigurationFileNamePath);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures that the remote credentials have been read if they haven't been before.
        /// </summary>
        private void EnsureHubCredentialsInitialized()
        {
            lock (m_Lock)
            {
                if (m_HubCredentials == null)
                {
                    // Remote scope. Away from the hub the collection starts empty and is filled
                    // only by ReadHubCredentials.
                    m_HubCredentials = new StoredCredentialCollection(StoredCredentialScope.Remote);

                    //read the credentials from file if we are the hub, otherwise we defer to the remote credentials until we make an attempt to retrieve them.
                    if (m_AddInManager.Environment == GarvatecEnvironment.HubServer)
                    {
                        m_HubCredentials.Load(m_HubCredentialsFileNamePath);
                    }
                }
            }
        }

        /// <summary>
        /// Ensures that the machine credentials have been read if they haven't been before.
        /// </summary>
        private void EnsureMachineCredentialsInitialized()
        {
            lock (m_Lock)
            {
                if (m_MachineCredentials == null)
                {
                    m_MachineCredentials = new StoredCredentialCollection(StoredCredentialScope.Machine);
                    m_MachineCredentials.Load(m_MachineCredentialsFileNamePath);
                }
            }
        }

        /// <summary>
        /// Ensures that the user credentials have been read if they haven't been before.
        /// </summary>
        private void EnsureUserCredentialsInitialized()
        {
            lock (m_Lock)
            {
                if (m_UserCredentials == null)
                {
                    m_UserCredentials = new StoredCredentialCollection(StoredCredentialScope.User);
                    m_UserCredentials.Load(m_UserCredentialsFileNamePath);
                }
            }
        }

        /// <summary>
        /// Gets the name of the AddInConfigurationCategory with capitalization as requried by the hub API
        /// </summary>
        private static string GetCategoryName(AddInConfigurationCategory category)
        {
            // The hub API needs these exact capitalised names. Any value not listed throws
            // ArgumentOutOfRangeException.
            switch (category)
            {
                case AddInConfigurationCategory.Common:
                    return @"Common";

                case AddInConfigurationCategory.Hub:
                    return @"Hub";

                case AddInConfigurationCategory.Machine:
                    return @"Machine";

                case AddInConfigurationCategory.User:
                    return @"User";

                default:
                    throw new ArgumentOutOfRangeException(@"category");
            }
        }

        /// <summary>
        /// Read a configuration from the underlying file store.
        /// </summary>
        private object ReadConfiguration(AddInConfigurationCategory category, Type configType, string configFileNamePath)
        {
            object configuration = null;
            try
            {
                // The repository lock is named by folder and category, so a read and a write of
                // the same category are serialised through the file system as well as in this
                // process. A null result means the lock wasn't obtained; the exception is caught
                // below and the method returns null.
                using (RepositoryLock writeLock = RepositoryLockManager.Lock(this, m_ConfigurationPath, category.ToString(), ConfigurationLockTimeout, true))
                {
                    if (writeLock == null)
                    {
                        throw new GarvatecException(@"Unable to get a lock on the configuration file to read it.");
                    }

                    using (FileStream readStream = new FileStream(configFileNamePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // A zero-length file yields a fresh instance of the declared type, which
                        // needs a public parameterless constructor. Any other failure is logged
                        // and gives null.
                        if (readStream.Length > 0)
                        {
                            XmlSerializer serializer = new XmlSerializer(configType);
                            configuration = serializer.Deserialize(readStream);
                        }
                        else
                        {
                            //an empty file gives a default configuration
                            return Activator.CreateInstance(configType);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                //Report the error
                string categoryText = GetCategoryName(category);
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to read " + categoryText + @" addin configuration", @"While reading the configuration an exception was thrown.
File: {0}
Exception: {1}", configFileNamePath, ex.Message);
            }

            return configuration;
        }

        /// <summary>
        /// Attempts to read the latest configuration from the hub and store it if found
        /// </summary>
        /// <param name="connection">STOUT parameter to hand back the current hub connection</param>
        /// <returns>True if the configuration file was found</returns>
        private bool ReadHubConfiguration(AddInConfigurationCategory category, Type configType, string configFileNamePath, ref HubConnection connection)
        {
            bool success = false; //assume failure until we complete

            AddInConfigurationGetRequest request = new AddInConfigurationGetRequest(m_AddIn.Name, category, configType);

            // Without a server no connection is attempted, and false keeps the local cache in use.
            if (!m_AddInManager.IsServerAvailable)
            {
                //can't attempt if we know there is no connection
                Log.Write(LogMessageSeverity.Warning, LogCategory, @"Unable to retrieve " + GetCategoryName(category) + @" addin configuration from server because no server connection is available", @"There is currently no server connection available so no attempt will be made to retrieve the latest configuration file. The local cached configuration will be used (if available).
Add In: {0}
Category: {1}
", m_AddIn.Name, category);

                return false; //can't read; not available
            }

            try
            {
                // The connection is created lazily and handed back through ref. Disposing it is
                // the caller's job.
                if (connection == null)
                {
                    connection = m_AddInManager.GetServerConnection();
                }
            }
            catch (Exception ex)
            {
                //can't attempt if connecting failed for some other reason (shouldn't happen, internal error such as missing address)
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to create hub connection", @"While attempting to get the hub connection an exception was thrown which indicates an internal processing problem.
Exception: {0}", ex.Message);
            }

            if (connection != null)
            {
                // Servers below protocol 1.0 lack this request. The call is skipped and the local
                // cached file remains in use.
                if (connection.ProtocolVersion < new Version(1, 0))
                {
                    //the server is out of date.
                    Log.Write(LogMessageSeverity.Warning, LogCategory, @"Unable to retrieve " + GetCategoryName(category) + @" addin configuration from server because the server is out of date", @"The server is available but it implements version {2} of the server protocol which is too old for this functionality. The local cached configuration will be used (if available).
Add In: {0}
Category: {1}
", m_AddIn.Name, category, connection.ProtocolVersion);
                }
                else
                {
                    try
                    {
                        connection.EnableLogging = true;
                        connection.ExecuteRequest(request, 1);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to retrieve " + GetCategoryName(category) + @" addin configuration from server", @"While attempting to retrieve the latest addin configuration from the server an exception was thrown.
Add In: {0}
Category: {1}
Exception: {2}", m_AddIn.Name, category, ex.Message);
                    }

                    // Checked even after a logged exception; a failed request is expected to leave
                    // this false.
                    if (request.IsValid)
                    {
                        //NOTE that we don't currently validate that the configuration type is the same as what we
                        //expect - if the format is wrong we'll read garbage and throw exceptions.

                        //store the configuration
                        WriteConfiguration(category, request.Configuration, configFileNamePath);
                        // WriteConfiguration logs its own errors and never throws, so true means
                        // the hub returned a valid configuration, not that the file was written.
                        success = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Attempts to read the latest credentials from the hub and store it if found
        /// </summary>
        /// <param name="connection">STOUT parameter to hand back the current hub connection</param>
        /// <returns>True if the credentials file was found</returns>
        private bool ReadHubCredentials(ref HubConnection connection)
        {
            bool success = false; //assume failure until we complete

            // This machine's public key is sent so the hub can encrypt the credentials for it;
            // Decrypt below unpacks them.
            AddInCredentialsGetRequest request = new AddInCredentialsGetRequest(m_AddIn.Name, m_AddInManager.PublicKey);

            if (!m_AddInManager.IsServerAvailable)
            {
                //can't attempt if we know there is no connection
                Log.Write(LogMessageSeverity.Warning, LogCategory, @"Unable to retrieve addin credentials from server because no server connection is available", @"There is currently no server connection available so no attempt will be made to retrieve the latest credential data.  Since credentials are never cached locally they will not be available.
Add In: {0}
", m_AddIn.Name);

                return false; //can't read; not available
            }

            try
            {
                if (connection == null)
                {
                    connection = m_AddInManager.GetServerConnection();
                }
            }
            catch (Exception ex)
            {
                //can't attempt if connecting failed for some other reason (shouldn't happen, internal error such as missing address)
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to create hub connection", @"While attempting to get the hub connection an exception was thrown which indicates an internal processing problem.
Exception: {0}", ex.Message);
            }

            if (connection != null)
            {
                if (connection.ProtocolVersion < new Version(1, 0))
                {
                    //the server is out of date.
                    Log.Write(LogMessageSeverity.Warning, LogCategory, @"Unable to retrieve addin credentials from server because the server is out of date", @"The server is available but it implements version {1} of the server protocol which is too old for this functionality.
Add In: {0}
", m_AddIn.Name, connection.ProtocolVersion);
                }
                else
                {
                    try
                    {
                        connection.EnableLogging = true;
                        connection.ExecuteRequest(request, 1);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to retrieve addin credentials from server", @"While attempting to retrieve the latest addin credentials from the server an exception was thrown.
Add In: {0}
Exception: {1}", m_AddIn.Name, ex.Message);
                    }

                    if (request.IsValid)
                    {
                        // Called before m_Lock is taken, which is fine because the method takes
                        // m_Lock itself.
                        EnsureHubCredentialsInitialized();
                        lock (m_Lock)
                        {
                            lock (m_HubCredentials)
                            {
                                // The received credentials replace or extend the in-memory
                                // collection only. Off the hub they are not saved to disk.
                                m_HubCredentials.Decrypt(request.RawData);
                            }
                        }

                        success = true;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Write a single configuration to disk.
        /// </summary>
        private void WriteConfiguration(AddInConfigurationCategory category, object configuration, string configFileNamePath)
        {
            try
            {
                // Creates the add-in's folder on first save, since Create fails on a missing
                // directory.
                FileSystemTools.EnsurePathExists(configFileNamePath); //create our directory if it doesn't already exist.

                using (RepositoryLockManager.Lock(this, m_ConfigurationPath, category.ToString(), ConfigurationLockTimeout, true))
                {
                    // FileMode.Create truncates an existing file, so the file always holds only
                    // the newest serialised configuration.
                    using (FileStream writeStream = new FileStream(configFileNamePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        // The serializer uses the object's runtime type, while reading uses the
                        // type declared on the add-in attribute. The two must match for the file
                        // to read back.
                        XmlSerializer serializer = new XmlSerializer(configuration.GetType());
                        serializer.Serialize(writeStream, configuration);
                    }
                }
            }
            catch (Exception ex)
            {
                //Report the error
                string categoryText = GetCategoryName(category);
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to write " + categoryText + @" addin configuration", @"While writing the configuration an exception was thrown.
File: {0}
Exception: {1}", configFileNamePath, ex.Message);
            }
        }

        /// <summary>
        /// Generates hub configuration update request for the named add-in and configuration category
        /// </summary>
        /// <param name="category">The category for which the configuration is being updated</param>
        /// <param name="config">the configuration to send to the hub</param>
        /// <param name="connection">STOUT parameter to hand back the current hub connection</param>
        /// <remarks>This method attempts to write the provided configuration to the hub.</remarks>
        private void WriteHubConfiguration(AddInConfigurationCategory category, object config, ref HubConnection connection)
        {
            if (config != null)
            {
                //if we get here there had better be config properties.
                AddInConfigurationUploadRequest request = new AddInConfigurationUploadRequest(m_AddIn.Name, category, config);

                try
                {
                    if (connection == null)
                    {
                        connection = m_AddInManager.GetServerConnection();
                    }
                }
                catch (Exception ex)
                {
                    //can't attempt if connecting failed for some other reason (shouldn't happen, internal error such as missing address)
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to create hub connection", @"While attempting to get the hub connection an exception was thrown which indicates an internal processing problem.
Exception: {0}", ex.Message);
                }

                if (connection != null)
                {
                    if (connection.ProtocolVersion < new Version(1, 0))
                    {
                        //the server is out of date.
                        Log.Write(LogMessageSeverity.Warning, LogCategory, @"Unable to update " + GetCategoryName(category) + @" addin configuration on server because the server is out of date", @"The server is available but it implements version {2} of the server protocol which is too old for this functionality.
Add In: {0}
Category: {1}
", m_AddIn.Name, category, connection.ProtocolVersion);
                        // Returning leaves the connection in the ref parameter, and the caller
                        // still disposes it.
                        return;
                    }

                    try
                    {
                        connection.EnableLogging = true;
                        connection.ExecuteRequest(request, 1);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to update " + GetCategoryName(category) + @" addin configuration on server", @"While attempting to store the latest addin configuration to the server an exception was thrown.
Add In: {0}
Category: {1}
Exception: {2}", m_AddIn.Name, category, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Generate and transmit a credential update to the hub server.
        /// </summary>
        /// <param name="rawData">The raw credential data to transmit (unencrypted)</param>
        /// <param name="connection">STOUT parameter to hand back the current hub connection</param>
        /// <remarks>This method attempts to write the provided credentials (in raw format) to the hub
        /// only - local credentials are maintained in the native format.</remarks>
        private void WriteHubCredentials(byte[] rawData, ref HubConnection connection)
        {
            if (rawData != null)
            {
                try
                {
                    if (connection == null)
                    {
                        connection = m_AddInManager.GetServerConnection();
                    }
                }
                catch (Exception ex)
                {
                    //can't attempt if connecting failed for some other reason (shouldn't happen, internal error such as missing address)
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to create hub connection", @"While attempting to get the hub connection an exception was thrown which indicates an internal processing problem.
Exception: {0}", ex.Message);
                }

                if (connection != null)
                {
                    if (connection.ProtocolVersion < new Version(1, 0))
                    {
                        //the server is out of date.
                        Log.Write(LogMessageSeverity.Warning, LogCategory, @"Unable to update addin credentials on server because the server is out of date", @"The server is available but it implements version {1} of the server protocol which is too old for this functionality.
Add In: {0}
", m_AddIn.Name, connection.ProtocolVersion);
                        return;
                    }

                    if (String.IsNullOrEmpty(connection.PublicKey))
                    {
                        // This is not caught here and passes up to Save, whose finally disposes
                        // the connection.
                        throw new InvalidOperationException(@"The current hub connection doesn't have a public key so it isn't possible to encrypt credentials for transfer.");
                    }

                    //encrypt the data
                    Encryption encryption = new Encryption(connection.PublicKey);
                    byte[] sendData = encryption.Encrypt(rawData);

                    AddInCredentialsUploadRequest request = new AddInCredentialsUploadRequest(m_AddIn.Name, sendData);

                    try
                    {
                        connection.EnableLogging = true;
                        connection.ExecuteRequest(request, 1);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory, @"Unable to update addin credentials on server", @"While attempting to store the latest addin credentials to the server an exception was thrown.
Add In: {0}
Exception: {1}", m_AddIn.Name, ex.Message);
                    }
                }
            }
        }
        #endregion Private Members

    }
}
