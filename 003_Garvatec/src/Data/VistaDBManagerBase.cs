using System;
using System.IO;
using System.Globalization;
using System.Data;
using System.Data.Common;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Garvatec.Data.Internal;
using Garvatec.Monitor;
using VistaDB.DDA;
using System.Threading;

namespace Garvatec.Data
{
    /// <summary>
    /// Shared base functionality for database operations on a VistaDB repository / index.
    /// </summary>
    /// <remarks>This class handles ensuring the database is open and handles
    /// opening databases (new or existing) as well as upgrading the database if
    /// the schema has changed between versions.</remarks>
    internal abstract class VistaDBManagerBase : IDisposable
    {
        #region Private Static

        /// <summary>
        /// Category under which every log message from this class is written.
        /// </summary>
        private const string LogCategory = "Garvatec.Repository.Database";

        private const string VersionAttributeName = "Version";
        private const string VersionAttributeCaption = "Index Version";
        private const string VersionAttributeDescription = "The version number of the index database schema";

        /// <summary>
        /// The upgrade flag is a repository attribute stored inside the database file itself. A
        /// non-empty value means an upgrade is in progress, and a null or empty value means none
        /// is.
        /// </summary>
        private const string DatabaseUpgradeAttributeName = "Schema_Upgrade";
        private const string DatabaseUpgradeAttributeCaption = "Schema Upgrade In Progress";
        private const string DatabaseUpgradeAttributeDescription = "Presence of a value for this attribute means the database is in the middle of a schema upgrade.";

        private const int MaintenanceLockTimeout = 10;

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Create a new instance of the IndexManager
        /// </summary>
        /// <param name="databasePath">The folder to put the index in (file will be automatically created as needed).</param>
        /// <param name="loggingEnabled">True if we should log internal usage issues before throwing exceptions, etc.</param>
        protected VistaDBManagerBase(string databasePath, bool loggingEnabled)
        {
            m_DatabasePath = databasePath;
            m_LoggingEnabled = loggingEnabled;
        }

        /// <summary>
        /// Dispose all resources used by the index
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Private Properties and Methods

        private readonly object m_Lock = new object();
        private event CollectionChangeEventHandler CollectionChangedEvent;
        private VistaDBDatabase m_Database;
        private readonly string m_DatabasePath;
        private bool m_Disposed;
        private bool m_LoggingEnabled;
        /// <summary>
        /// Set only while Open is running an automatic restore. RestoreDatabase reopens through
        /// Open, and without this flag that nested Open would see the upgrade flag and start
        /// another restore.
        /// </summary>
        private volatile bool m_InRecoveryMode;

        protected abstract string DatabaseFileName { get; }
        protected abstract DatabaseUpgradeManagerBase GetDatabaseUpgradeManager();
        /// <summary>
        /// Called only through CreateDatabase, which refuses if a file already exists at the path.
        /// </summary>
        protected abstract void OnCreateDatabase(string databaseFileNamePath);
        /// <summary>
        /// Called under m_Lock, and the result becomes m_Database. Every later operation goes
        /// through this object until CloseDatabase disposes it.
        /// </summary>
        protected abstract VistaDBDatabase OnOpenDatabase(string databaseFileNamePath);

        #endregion

        #region Public Interface

        /// <summary>
        /// Raised when the collection has changed.
        /// </summary>
        /// <remarks>There's no guarantee as to the thread.</remarks>
        public event CollectionChangeEventHandler CollectionChanged
        {
            // Synchronized accessors lock on the instance. Combine and Remove build a new delegate
            // each time, so the snapshot taken in OnCollectionChanged never changes while it is
            // being invoked.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                CollectionChangedEvent = (CollectionChangeEventHandler)Delegate.Combine(CollectionChangedEvent, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                CollectionChangedEvent = (CollectionChangeEventHandler)Delegate.Remove(CollectionChangedEvent, value);
            }
        }

        /// <summary>
        /// Gets an exclusive lock on the database for maintenance tasks,
        /// such as compacting it.
        /// </summary>
        /// <param name="failureCaption">The caption to show in the log event
        /// when we failed to get a lock.</param>
        /// <param name="failureDescription">The description that will go with
        /// the log event if any when we failed to get a lock.</param>
        /// <returns></returns>
        public RepositoryLock GetMaintenanceLock(string failureCaption, string failureDescription)
        {
            // A null handle means the lock could not be obtained. It is turned into an exception,
            // so callers never receive a null handle.
            RepositoryLock lockHandle = RepositoryLockManager.Lock(this, m_DatabasePath, "Maintenance", MaintenanceLockTimeout, true);
            if (lockHandle == null)
            {
                // An empty or null caption suppresses the warning log, but the exception is still
                // thrown.
                if (m_LoggingEnabled && (string.IsNullOrEmpty(failureCaption) == false))
                    Log.Write(LogMessageSeverity.Warning, LogCategory, failureCaption, failureDescription);

                throw new GarvatecDatabaseException("Unable to lock database file.");
            }

            return lockHandle;
        }

        /// <summary>
        /// Gets an exclusive lock on the database to query with.
        /// </summary>
        /// <returns></returns>
        /// <remarks>Opening a DataReader when in a using block for the result of this call
        /// ensures that the database isn't closed while the query is in progress.</remarks>
        public RepositoryLock GetQueryLock()
        {
            // Database opens the file on demand, so getting a query lock can create, convert or
            // recover the database first.
            return Database.GetLock();
        }

        /// <summary>
        /// Compact the database file
        /// </summary>
        public bool CompactDatabase()
        {
            // Null when logging is disabled, which is why the finally block checks for null before
            // disposing.
            OperationMetric metric = CreateOperationMetric("CompactDatabase",
                "Compacting Index Database\r\nCompacting database at '{0}'",
                "Completed Index Database Compact Process\r\nFinished attempting to compact database at '{0}' (see previous message for success/failure)",
                m_DatabasePath);

            try
            {
                using (RepositoryLock lockHandle = GetMaintenanceLock("Unable to compact database", "We were unable to get the maintenance lock on the database so we couldn't compact it"))
                {
                    // Compaction is retried for up to 2000 ms, with 150 ms of sleep after each
                    // failure. If every failure is instant that allows about 13 or 14 attempts.
                    // When the window runs out the method returns false rather than throwing.
                    DateTimeOffset startTime = DateTimeOffset.Now;
                    DateTimeOffset endTime = startTime.AddMilliseconds(2000);
                    bool compacted = false;
                    while ((compacted == false) && (endTime > DateTimeOffset.Now))
                    {
                        try
                        {
                            Database.Compact();

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Information, LogCategory, "Database Compact Successful", "Successfully Compacted database at '{0}'", m_DatabasePath);

                            compacted = true;
                        }
                        catch (Exception ex)
                        {
                            GC.KeepAlive(ex);

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Error attempting to Compact Database", "While attempting to compact the database at '{0}' an exception was thrown.  The database may be in use; compact will be reattempted until timeout at {1}", m_DatabasePath, endTime, ex.Message);

                            Thread.Sleep(150); //wait 150 milliseconds before retrying
                        }
                    }

                    // False only when every attempt failed within the window. A failure to get the
                    // maintenance lock throws instead.
                    return compacted;
                }
            }
            finally
            {
                if (metric != null)
                    metric.Dispose();
            }
        }

        /// <summary>
        /// Convert a legacy V3 database to a new V4 database.
        /// </summary>
        /// <returns><c>true</c> if successful.</returns>
        public bool ConvertLegacyDatabase()
        {
            OperationMetric metric = CreateOperationMetric("ConvertLegacyDatabase",
                "Converting Legacy Index Database\r\nCompacting database at '{0}'",
                "Completed Legacy Index Database Conversion Process\r\nFinished attempting to compact database at '{0}' (see previous message for success/failure)",
                m_DatabasePath);

            try
            {
                using (RepositoryLock lockHandle = GetMaintenanceLock("Unable to convert database", "We were unable to get the maintenance lock on the database so we couldn't convert it"))
                {
                    // Derived classes that do not override LegacyDatabaseFileName get null here,
                    // so conversion is refused for them.
                    if (string.IsNullOrEmpty(LegacyDatabaseFileName))
                        throw new InvalidOperationException("There is no legacy database file name for the current database so legacy conversion isn't possible");

                    string legacyFileNamePath = Path.Combine(m_DatabasePath, LegacyDatabaseFileName);
                    
                    DateTimeOffset startTime = DateTimeOffset.Now;
                    DateTimeOffset endTime = startTime.AddMilliseconds(2000);
                    bool converted = false;
                    while ((converted == false) && (endTime > DateTimeOffset.Now))
                    {
                        try
                        {
                            // Packing the legacy file is the conversion step. The file keeps its
                            // legacy name until the move below.
                            using (IVistaDBDDA v = VistaDBEngine.Connections.OpenDDA())
                            {
                                v.PackDatabase(legacyFileNamePath, null, false, null);
                            }

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Information, LogCategory, "Database Conversion Successful", "Successfully converted database at '{0}'", m_DatabasePath);

                            converted = true;
                        }
                        catch (Exception ex)
                        {
                            GC.KeepAlive(ex);

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Error attempting to Convert Database", "While attempting to convert the database at '{0}' from VistaDB 3 to VistaDB 4 format an exception was thrown.  The database may be in use; compact will be reattempted until timeout at {1}", m_DatabasePath, endTime, ex.Message);

                            Thread.Sleep(150); //wait 150 milliseconds before retrying
                        }
                    }

                    // The file is renamed only after a successful pack. File.Move throws if a file
                    // with the current name already exists, which Open avoids by converting only
                    // when no current file is present.
                    if (converted)
                    {
                        //rename the converted file.
                        string fileNamePath = Path.Combine(m_DatabasePath, DatabaseFileName);
                        File.Move(legacyFileNamePath, fileNamePath);
                    }

                    return converted;
                }
            }
            finally
            {
                if (metric != null)
                    metric.Dispose();
            }
        }

        /// <summary>
        /// Upgrade the database if it is an old version
        /// </summary>
        public DatabaseUpgradeEventArgs UpgradeDatabase(ProgressMonitorStack progressMonitors)
        {
            using (OperationMetric metric = CreateOperationMetric("UpgradeDatabase",
                "Verifying Database Upgrade Status\r\nStarting to verify the version of the repository index at '{0}'",
                "Completed Verifying Database Upgrade\r\nStarting to verify the version of the repository index at '{0}'",
                m_DatabasePath))
            {
                // lock us for maintenance
                using (RepositoryLock maintenanceLockHandle = GetMaintenanceLock("Unable to lock the repository", null))
                {
                    // lock us up for query - since we're going to be browsing stuff
                    using (RepositoryLock queryLockHandle = Database.GetLock())
                    {
                        // The upgrade manager runs with both locks held, so no query or other
                        // maintenance can run while it changes the schema.
                        DatabaseUpgradeManagerBase upgradeManager = GetDatabaseUpgradeManager();
                        return upgradeManager.Upgrade(progressMonitors);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a backup named for current date/time
        /// </summary>
        public void BackupDatabase()
        {
            using (OperationMetric metric = CreateOperationMetric("BackupDatabase",
                "Starting Database Backup\r\nA backup was requested for the repository index at '{0}'",
                "Completed Database Backup\r\nBackup completed for the repository index at '{0}'",
                m_DatabasePath))
            {
                using (RepositoryLock lockHandle = GetMaintenanceLock("Unable to backup database", "We were unable to get the maintenance lock on the database so we couldn't back it up"))
                {
                    using (RepositoryLock queryLockHandle = Database.GetLock())
                    {
                        // The upgrade flag is cleared before copying so that a restore from this
                        // backup does not find the flag set and trigger recovery again.
                        if (IsOpen)
                        {
                            //first clear the upgrade mode in our database so the backup isn't flagged as mid-upgrade.
                            try
                            {
                                SetUpgradeMode(false);
                            }
                            catch (Exception ex)
                            {
                                //eat exceptions - its just a bit of bookkeeping.
                                if (m_LoggingEnabled)
                                    Log.RecordException(0, ex, null, LogCategory, true);
                            }
                        }

                        try
                        {
                            // The database is closed so the file is no longer held open by this
                            // instance while it is copied.
                            CloseDatabase();

                            string databasePath = GetDatabaseFileNamePath();
                            string backupPath = GetBackupFileNamePath();

                            // Overwrites any earlier backup, so only one backup (the .bak file)
                            // exists at a time.
                            File.Copy(databasePath, backupPath, true);

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Database Backed Up",
                                    "The database for the repository index at '{0}' was backed up into file '{1}'", m_DatabasePath, backupPath);
                        }
                        catch (Exception ex)
                        {
                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory,
                                    "Failed to Backup Database",
                                    "Unable to backup the database for the repository index at '{0}' due to an exception ({1}): {2}",
                                    m_DatabasePath, ex.GetType().FullName, ex.Message);
                            throw;
                        }
                        finally
                        {
                            // Runs even when the copy failed, so the instance is reopened before
                            // the locks are released.
                            Open();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Restores the database from the last backup
        /// </summary>
        /// <remarks>This places the index into a quasi-upgrade mode where no other operations
        /// (other than Compact, which automatically called from this one) can be performed
        /// on the index.</remarks>
        public void RestoreDatabase()
        {
            using (OperationMetric metric = CreateOperationMetric("RestoreDatabase",
                "Starting Database Restore\r\nA database restore was requested for the repository index at '{0}'",
                "Completed Database Restore\r\nRestore completed for the repository index at '{0}'",
                m_DatabasePath))
            {
                using (RepositoryLock lockHandle = GetMaintenanceLock("Unable to restore database", "We were unable to get the maintenance lock on the database so we couldn't restore it"))
                {
                    using (RepositoryLock queryLockHandle = Database.GetLock())
                    {
                        string restoreFilePath = GetBackupFileNamePath();

                        if (m_LoggingEnabled)
                            Log.Write(LogMessageSeverity.Verbose, LogCategory, "Verifying the presence of a database backup",
                                "Looking for a backup file at '{0}'", restoreFilePath);

                        // A missing backup throws before the database is closed, so the open
                        // database is left as it was.
                        if (File.Exists(restoreFilePath) == false)
                        {
                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Information, LogCategory,
                                    "No database backup found.", null);

                            throw new GarvatecDatabaseException("No database backup available");
                        }

                        try
                        {
                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Closing the existing database", null);

                            CloseDatabase();

                            string currentPath = GetDatabaseFileNamePath();

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Replacing Active Index Database", "Original file: '{0}'\r\nReplacement file: '{1}'", currentPath, restoreFilePath);

                            // With no backup name, the .bak file is moved over the current file.
                            // After a successful restore the backup file no longer exists.
                            File.Replace(restoreFilePath, currentPath, null, true);

                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Database Restored",
                                    "The database for the repository index at '{0}' was restored from file '{1}'", m_DatabasePath, restoreFilePath);
                        }
                        catch (Exception ex)
                        {
                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory,
                                    "Failed to Restore Database",
                                    "Unable to restore the database for the repository index at '{0}' due to an exception ({1}): {2}",
                                    m_DatabasePath, ex.GetType().FullName, ex.Message);
                            throw;
                        }
                        finally
                        {
                            // The database is reopened whether or not the replace succeeded. When
                            // this runs from Open's recovery, m_InRecoveryMode stops the reopen
                            // from starting another restore.
                            Open();
                            CompactDatabase();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the last database backup, if any (will silently not fail if no backup is present)
        /// </summary>
        public void CleanupDatabaseBackup()
        {
            using (OperationMetric metric = CreateOperationMetric("CleanupDatabaseBackup",
                "Cleaning up Database Backup\r\nRemoving any database backup for repostiory index at '{0}'",
                "Completed Cleaning up Database Backup\r\nCompleted removing any database backup for repostiory index at '{0}'",
                m_DatabasePath))
            {
                // File.Delete does nothing when the file is missing, which gives the silent
                // behaviour described above.
                File.Delete(GetBackupFileNamePath());
            }
        }

        /// <summary>
        /// True if we're currently in upgrade mode.
        /// </summary>
        /// <remarks><para>When an index is in upgrade mode queries are not guaranteed to be accurate,
        /// so only upgrades are allowed. We put the index into this mode whenever we begin an upgrade
        /// and we remove it from that mode upon completion. If we detect upgrade mode when we try
        /// to reconnect to an index we do an automatic recovery.</para></remarks>
        public bool GetUpgradeMode()
        {
            bool inUpgradeMode = false;

            try
            {
                using (RepositoryLock lockHandle = GetQueryLock())
                {
                    // An attribute that exists with a null or empty value counts as not in upgrade
                    // mode. SetUpgradeMode(false) clears the flag this way instead of removing the
                    // attribute.
                    if (Database.RepositoryAttributeExists(DatabaseUpgradeAttributeName))
                    {
                        string attributeCaption;
                        string attributeDescription;
                        string attributeValue;
                        int? attributeValueInt32;
                        DateTime? attributeValueDateTime;
                        Database.RepositoryAttributeGet(DatabaseUpgradeAttributeName, out attributeCaption,
                            out attributeDescription, out attributeValue, out attributeValueInt32, out attributeValueDateTime);

                        inUpgradeMode = (string.IsNullOrEmpty(attributeValue) == false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike GetVersion, failures here are logged and rethrown, so a caller cannot
                // mistake an unreadable flag for "not upgrading".
                if (m_LoggingEnabled)
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory,
                        "Unable to get upgrade mode",
                        "While attempting to verify the upgrade mode in the database an exception was thrown:\r\n{0}",
                        ex.Message);
                throw;
            }

            return inUpgradeMode;
        }

        /// <summary>
        /// Sets or removes the database from upgrade mode
        /// </summary>
        /// <param name="inUpgradeMode"></param>
        public void SetUpgradeMode(bool inUpgradeMode)
        {
            using (RepositoryLock lockHandle = GetQueryLock())
            {
                // Null clears the flag. Any non-empty text sets it, and only emptiness is checked
                // when reading it back.
                string attributeValue = (inUpgradeMode) ? "Upgrade in progress" : null;

                // The attribute is added the first time and updated after that.
                if (Database.RepositoryAttributeExists(DatabaseUpgradeAttributeName) == false)
                    Database.RepositoryAttributeAdd(DatabaseUpgradeAttributeName, DatabaseUpgradeAttributeCaption,
                        DatabaseUpgradeAttributeDescription, attributeValue, null, null);
                else
                    Database.RepositoryAttributeUpdate(DatabaseUpgradeAttributeName, DatabaseUpgradeAttributeCaption,
                        DatabaseUpgradeAttributeDescription, attributeValue, null, null);
            }
        }

        /// <summary>
        /// The path the index is currently in use at
        /// </summary>
        /// <remarks>The physical file name for the index will be managed below this path, but will be more
        /// easily controlled by the engine than the code.</remarks>
        public string DatabasePath
        {
            get { return m_DatabasePath; }
        }

        /// <summary>
        /// True if we print out diagnostic procedures predicated on checking this value
        /// </summary>
        public bool IsLoggingEnabled
        {
            get { return m_LoggingEnabled; }
            set { m_LoggingEnabled = value; }
        }

        /// <summary>
        /// True if the database exists at the path.
        /// </summary>
        /// <remarks>If not true, you may Open() the repository to create it (but that's not always appropriate).
        /// Use Open() to actually connect to the repository to operate on it.</remarks>
        public bool IsOpen
        {
            get { return (m_Database != null); }
        }

        /// <summary>
        /// True if the repository is the current schema version.
        /// </summary>
        public bool IsCurrentVersion
        {
            get
            {
                // Opening comes first because the upgrade manager compares versions read from the
                // database. That can create or convert the file as a side effect.
                this.EnsureInitialized();

                DatabaseUpgradeManagerBase upgradeManager = GetDatabaseUpgradeManager();
                return upgradeManager.LatestVersion == upgradeManager.CurrentVersion;
            }
        }

        /// <summary>
        /// True if the repository is a newer version than this engine knows how to support - updates required.
        /// </summary>
        public bool IsNewerVersion
        {
            get
            {
                this.EnsureInitialized();

                DatabaseUpgradeManagerBase upgradeManager = GetDatabaseUpgradeManager();
                // Example: LatestVersion 2.0 and CurrentVersion 2.1 gives true; 2.1 and 2.0 gives
                // false.
                return upgradeManager.LatestVersion < upgradeManager.CurrentVersion;
            }
        }

        /// <summary>
        /// True if the repository is an older database version in need of upgrading to the latest schema version.
        /// </summary>
        public bool IsOlderVersion
        {
            get
            {
                this.EnsureInitialized();

                DatabaseUpgradeManagerBase upgradeManager = GetDatabaseUpgradeManager();
                return upgradeManager.LatestVersion > upgradeManager.CurrentVersion;
            }
        }

        /// <summary>
        /// The latest version for the repository which we know how to support
        /// </summary>
        public Version LatestVersion
        {
            get
            {
                this.EnsureInitialized();

                DatabaseUpgradeManagerBase upgradeManager = GetDatabaseUpgradeManager();
                return upgradeManager.LatestVersion;
            }
        }

        /// <summary>
        /// Connect to the database, creating or updating as necessary.
        /// </summary>
        /// <remarks>You may call Open multiple times; subsequent calls are simply ignored. If Open
        /// fails for any reason it will throw an exception.</remarks>
        public void Open()
        {
            // Returns early without taking the lock when a database object is already held.
            if (IsOpen)
                return; // already open

            //we lock to make sure two threads don't try to connect at once.
            lock (m_Lock)
            {
                if (IsOpen)
                    return; // opened by another thread while we waited
                // An unusable path throws InvalidOperationException from the else branch below. No
                // file is touched in that case.
                if (PathManager.PathIsUsable(m_DatabasePath))
                {
                    string databaseFileNamePath = Path.Combine(m_DatabasePath, DatabaseFileName);

                    //when there is no current database file, see whether a legacy database can be converted before creating a new one.
                    if (File.Exists(databaseFileNamePath) == false)
                    {
                        // Order of preference: an existing current file, then conversion of a
                        // legacy file, then a new empty database.
                        bool createIndex = true;
                        if (string.IsNullOrEmpty(LegacyDatabaseFileName) == false)
                        {
                            //see if the legacy database file exists
                            string legacyFileNamePath = Path.Combine(m_DatabasePath, LegacyDatabaseFileName);
                            if (File.Exists(legacyFileNamePath))
                            {
                                // Called inside m_Lock. ConvertLegacyDatabase does not touch
                                // Database, so it cannot re-enter Open here.
                                ConvertLegacyDatabase();                                
                                createIndex = false;
                            }
                        }

                        if (createIndex)
                            CreateDatabase(databaseFileNamePath);
                    }

                    m_Database = OnOpenDatabase(databaseFileNamePath);
                    
                    // The upgrade flag is checked on every open. A database left flagged by an
                    // interrupted upgrade is restored from the .bak file.
                    if ((m_InRecoveryMode == false) && GetUpgradeMode())
                    {
                        //the database was left in upgrade mode by a previous session - recover
                        m_InRecoveryMode = true;
                        try
                        {
                            //found in upgrade mode - attempt to recover automatically
                            RestoreDatabase();
                        }
                        catch (Exception ex)
                        {
                            // A failed restore is logged and swallowed. Open still returns, and
                            // the database is left as RestoreDatabase's finally block reopened it.
                            if (m_LoggingEnabled)
                                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory,
                                    "Database was abandoned in the middle of an upgrade and can't be restored",
                                    "We detected that the database was left in the middle of an upgrade and attempted to restore it, but failed.\r\nDatabase: {0}\r\nFailure: {1}",
                                    databaseFileNamePath, ex.Message);
                        }
                        finally
                        {
                            m_InRecoveryMode = false;
                        }
                    }
                } else
                    throw new InvalidOperationException(string.Format("Unable to use the path {0} for the database.", m_DatabasePath));
            } // lock
        }

        /// <summary>
        /// Copy the current database as a stream.
        /// </summary>
        /// <returns>A memory stream of the database in this instance (do not optimize response).  Caller owns this instance.</returns>
        public Stream Copy()
        {
            // Same lock order as the other maintenance operations. The stream returned belongs to
            // the caller.
            using (RepositoryLock maintenanceLock = GetMaintenanceLock("Unable to copy database", "We were unable to get the maintenance lock on the database so we couldn't copy it"))
            {
                using (RepositoryLock queryLock = Database.GetLock())
                {
                    return Database.Copy();
                }
            }
        }

        /// <summary>
        /// Gets an adapter for running SQL queries against this database.
        /// </summary>
        /// <param name="sqlQuery">The SQL query to run.</param>
        /// <returns>A data adapter.</returns>
        public DataAdapter GetDataAdapter(string sqlQuery)
        {
            return Database.GetDataAdapter(sqlQuery);
        }

        /// <summary>
        /// Fill a data table using an adapter created with <see cref="GetDataAdapter"/>.
        /// </summary>
        /// <param name="adapter">The DB adapter.</param>
        /// <param name="dataSet">The dataset to work with.</param>
        public void FillDataTable(DataAdapter adapter, DataTable dataSet)
        {
            Database.FillDataTable(adapter, dataSet);
        }

        /// <summary>
        /// Retrieves the version of the index format stored in the index
        /// </summary>
        /// <returns></returns>
        public Version GetVersion()
        {
            Version version = null;

            try
            {
                using (RepositoryLock lockHandle = Database.GetLock())
                {
                    if (Database.RepositoryAttributeExists(VersionAttributeName))
                    {
                        string attributeCaption;
                        string attributeDescription;
                        string attributeValue;
                        int? attributeValueInt32;
                        DateTime? attributeValueDateTime;
                        Database.RepositoryAttributeGet(VersionAttributeName, out attributeCaption, 
                            out attributeDescription, out attributeValue, out attributeValueInt32, out attributeValueDateTime);

                        // A missing attribute or an empty value leaves version null, and it
                        // becomes 0.0 below.
                        if (string.IsNullOrEmpty(attributeValue) == false)
                            version = new Version(attributeValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged but not rethrown, so an unparsable value such as "abc" also
                // reads as 0.0.
                if (m_LoggingEnabled)
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, LogCategory,
                        "Unable to Determine Repository Version",
                        "There was an exception ({0}) while attempting to determine the version of the repository: {1}",
                        ex.GetType().FullName, ex.Message);
            }

            // Never returns null. Version 0.0 stands for "unknown or missing".
            if (version == null)
                version = new Version(0, 0);

            return version;
        }

        /// <summary>
        /// Stores the version of the index format into the index
        /// </summary>
        /// <param name="newVersion"></param>
        public void SetVersion(Version newVersion)
        {
            // The version is stored as Version.ToString(), for example new Version(2, 1) becomes
            // "2.1", which GetVersion parses back. No lock is taken here, unlike GetVersion.
            if (Database.RepositoryAttributeExists(VersionAttributeName))
                Database.RepositoryAttributeUpdate(VersionAttributeName, VersionAttributeCaption,
                    VersionAttributeDescription, newVersion.ToString(), null, null);
            else
                Database.RepositoryAttributeAdd(VersionAttributeName, VersionAttributeCaption,
                    VersionAttributeDescription, newVersion.ToString(), null, null);
        }

        protected virtual void Dispose(bool releaseManaged)
        {
            // The disposed flag is set before closing so that EnsureInitialized refuses to reopen
            // the database afterwards.
            m_Disposed = true;
            if (releaseManaged)
                CloseDatabase();
        }

        #endregion

        #region Protected Interface

        protected VistaDBDatabase Database
        {
            get
            {
                //we lock to make sure that we open the database if not already open so that
                //database requests never get a null reference (but may get a disposed object...).
                lock(m_Lock)
                {
                    // Opens on demand. The returned object can still be closed and disposed later
                    // by CloseDatabase on another thread.
                    EnsureInitialized();
                    return m_Database;
                }
            }
        }

        protected void EnsureInitialized()
        {
            //we lock so that we don't try to get the database while we're opening it - we may get a half-open db.
            lock(m_Lock)
            {
                // Checked first, so a disposed instance never reopens its database.
                if (m_Disposed) throw new ObjectDisposedException("IndexManagerBase", "The index manager has been disposed and can't be accessed any more.");
                if (IsOpen == false)
                {
                    this.Open();
                    // Open normally throws on failure itself. This check is a second guard that
                    // ensures callers never continue with a null database.
                    if (IsOpen == false)
                        throw new ApplicationException("The index manager has not been opened yet and can't be accessed.");
                }
            }
        }

        protected void CreateDatabaseFromStream(string databaseFileNamePath, Stream stream, bool isCompressed)
        {
            // A zero-length stream is rejected here. Reading Length requires a seekable stream.
            if (stream.Length == 0)
            {
                throw new ArgumentException("The provide stream is empty or not seekable", "stream");
            }

            // This method takes ownership of the stream and disposes it on every path.
            using (stream)
            {
                if (isCompressed)
                {
                    // leaveOpen is true, so the outer using block closes the source stream rather
                    // than the GZip stream.
                    using (Stream innerStream = new Ionic.Zlib.GZipStream(stream, Ionic.Zlib.CompressionMode.Decompress, true))
                    {
                        // FileMode.Create truncates any existing file at the path.
                        using (FileStream outerStream = new FileStream(databaseFileNamePath, FileMode.Create, FileAccess.Write, FileShare.None, 1024))
                        {
                            // read the file by sections.
                            byte[] buffer = new byte[8192]; // 8k buffers
                            int bytesRead;

                            // Read returns 0 only at the end of the stream, so a short read is
                            // written out and the loop keeps going.
                            while ((bytesRead = innerStream.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                outerStream.Write(buffer, 0, bytesRead);
                            }

                            innerStream.Flush();
                            outerStream.Flush();
                        }
                    }
                }
                else
                {
                    using (FileStream outerStream = new FileStream(databaseFileNamePath, FileMode.Create, FileAccess.Write, FileShare.None, 1024))
                    {
                        // read the file by sections.
                        byte[] buffer = new byte[8192]; // 8k buffers
                        int bytesRead;

                        while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            outerStream.Write(buffer, 0, bytesRead);
                        }

                        outerStream.Flush();
                    }
                }
            }
        }

        protected virtual void OnCollectionChanged(CollectionChangeAction action)
        {
            // The snapshot means an unsubscribe between the null check and the call cannot cause a
            // NullReferenceException. Handlers run on the caller's thread.
            CollectionChangeEventHandler temp = CollectionChangedEvent;
            if (temp != null)
            {
                temp(this, new CollectionChangeEventArgs(action, null));
            }
        }

        protected virtual string LegacyDatabaseFileName
        {
            // Null means this database has no legacy format. Open skips conversion and
            // ConvertLegacyDatabase throws.
            get { return null; }
        }

        #endregion

        #region Private Instance Properties and Methods

        private OperationMetric CreateOperationMetric(string operationName, string startMessage, string endMessage, params object[] args)
        {
            // Callers must tolerate a null metric. A using block and the null checks in finally
            // blocks both do.
            if (m_LoggingEnabled == false)
                return null;

            return new OperationMetric(operationName, startMessage, endMessage, args);
        }

        private void CloseDatabase()
        {
            lock (m_Lock)
            {
                if (m_Database != null)
                {
                    // The reference is cleared after disposal so that IsOpen becomes false and the
                    // next access reopens the database.
                    m_Database.Close();
                    m_Database.Dispose();
                    m_Database = null;
                }

                //wake everybody up - the database we were using is now closed.
                System.Threading.Monitor.PulseAll(m_Lock);
            }
        }

        private void CreateDatabase(string databaseFileNamePath)
        {
            // Refuses to overwrite, so OnCreateDatabase always starts from a missing file.
            if (File.Exists(databaseFileNamePath))
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "There is already a database file at {0}", databaseFileNamePath), "databaseFileNamePath");

            OnCreateDatabase(databaseFileNamePath);
        }

        private string GetDatabaseFileNamePath()
        {
            return Path.Combine(m_DatabasePath, DatabaseFileName);
        }

        private string GetBackupFileNamePath()
        {
            // Example: "index.db" becomes "index.db.bak". There is a single fixed name, so each
            // backup replaces the previous one.
            return GetDatabaseFileNamePath() + ".bak";
        }

        #endregion
    }
}
