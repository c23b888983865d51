/*
 * Manages one repository's index database file. It finds the index folder, creates the file from
 * an embedded reference copy on first use, and passes folder, session, fragment, analysis,
 * pruning, user-profile and version calls through to IndexDatabase. Nearly every data call goes
 * through the Database property, which takes m_Lock and calls EnsureInitialized, so the first
 * access opens the index lazily and any access after Dispose throws. Backup, restore and rebuild
 * close the database, move or copy files next to the index file, and reopen it in a finally block;
 * restore and rebuild then compact it. AddSession and a successful SessionRemove raise
 * CollectionChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Garvatec.Data.Internal;
using Garvatec.Monitor;

namespace Garvatec.Data
{
    /// <summary>
    /// Provides methods for working with our internal index and associated components that comprise a repository.
    /// </summary>
    internal class IndexManager : IDisposable
    {
        #region Public properties

        /// <summary>
        /// The file name of the index database.
        /// </summary>
        public static string IndexFileName = "index.vdb3";

        #endregion

        #region Private consts

        /// <summary>
        /// Key of the repository attribute row that GetVersion reads and SetVersion writes; the
        /// caption and description below are only stored with it when SetVersion writes the row.
        /// </summary>
        private const string VersionAttributeName = "Version";
        private const string VersionAttributeCaption = "Index Version";
        private const string VersionAttributeDescription = "The version number of the index database schema";

        #endregion

        #region Public Events

        /// <summary>
        /// Raised after the index collection changes (session or folder is added or removed)
        /// </summary>
        public event CollectionChangeEventHandler CollectionChanged;

        #endregion

        #region Public consts

        /// <summary>
        /// Report messages by application
        /// </summary>
        public const string ReportMessagesByApplication = "MessagesByApplication";

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards changes to m_IndexDatabase: Open, CloseIndex, EnsureInitialized and the Database
        /// getter all lock on it. C# locks are reentrant, so EnsureInitialized can call Open while
        /// it already holds the lock.
        /// </summary>
        private readonly Object m_Lock = new Object();

        /// <summary>
        /// Null whenever the index is closed; IsOpen is simply a null check on this field, and
        /// CloseIndex sets it back to null.
        /// </summary>
        private IndexDatabase m_IndexDatabase;
        /// <summary>
        /// Created on the first Open that finds a usable path and then kept, so closing and
        /// reopening the index for backup, restore or rebuild reuses the same upgrade manager.
        /// </summary>
        private IndexDatabaseUpgradeManager m_UpgradeManager;

        /// <summary>
        /// The folder holding the index file, not the file itself; the file and backup names are
        /// combined onto it by GetIndexFileNamePath and GetBackupFileNamePath.
        /// </summary>
        private readonly PathType m_IndexType;
        private readonly string m_IndexPath;
        /// <summary>
        /// Set by Dispose and checked only in EnsureInitialized, which throws
        /// ObjectDisposedException once it is true.
        /// </summary>
        private bool m_Disposed;

        /// <summary>
        /// Guid.Empty until EnsureUserExists loads or creates the profile for the current Windows
        /// user; after that it is cached for the life of this instance.
        /// </summary>
        private Guid m_UserId;

        #endregion

        #region Construction and Disposal

        /// <summary>
        /// Create a new instance, using the active collection path
        /// </summary>
        public IndexManager()
            : this(PathType.Collection)
        {
        }

        /// <summary>
        /// Create a new instance, using the specified path of any type
        /// </summary>
        /// <param name="repositoryPath">The path of any type IndexManager can find</param>
        public IndexManager(string repositoryPath)
            : this(PathType.Collection, repositoryPath)
        {
        }

        /// <summary>
        /// Create a new instance, using the provided path type to locate the path.
        /// </summary>
        /// <param name="indexType">The type of index path</param>
        public IndexManager(PathType indexType)
        {
            // The folder comes from PathManager for the given type. It is not checked here; Open
            // checks later that the path is usable before touching any file.
            m_IndexType = indexType;
            m_IndexPath = PathManager.FindBestPath(indexType);
        }

        /// <summary>
        /// Create a new instance, using the specified path of the specified type
        /// </summary>
        /// <param name="indexType">The index path type</param>
        /// <param name="path">The path for this index</param>
        public IndexManager(PathType indexType, string path)
        {
            // The path is stored exactly as given, and Open checks it later.
            m_IndexType = indexType;
            m_IndexPath = path;
        }
       
        /// <summary>
        /// Disposes of resources.
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed because Dispose(true) has already closed the database,
            // and no finalizer work is needed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes of the IndexManager resources.
        /// </summary>
        /// <param name="releaseManaged">True to release managed resources, False to just release unmanaged resources.</param>
        /// <remarks>See MSDN for additional details.</remarks>
        protected virtual void Dispose(bool releaseManaged)
        {
            // The flag is set before the close, so it stays set even if closing throws, and later
            // Database access still fails fast.
            m_Disposed = true;

            // Only the managed close is done; with releaseManaged false this method just marks the
            // instance disposed.
            if (releaseManaged)
                CloseIndex(); //we only want to release the managed resources - no finalizers needed here.
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Method for compacting the index database. Try a few times with no delays, then again with a delay up to
        /// a certain time limit.
        /// </summary>
        public bool CompactDatabase()
        {
            // The metric object spans the whole retry loop and is disposed when the method
            // returns, whether or not compaction worked.
            using (new OperationMetric("CompactDatabase", "Compacting Index Database\r\nCompacting database at '{0}'", "Completed Index Database Process\r\nFinished attempting to compact database at '{0}' (see previous message for success/failure)", m_IndexPath))
            {
                // The retry window is 2000 ms from the start. With a Compact that fails at once
                // and the 150 ms sleep, attempts start near 0, 150, …, 1950 ms, so there are at
                // most 14 attempts. A slow failing Compact makes that fewer.
                DateTimeOffset startTime = DateTimeOffset.Now;
                const int delayMS = 2000;
                DateTimeOffset endTime = startTime.AddMilliseconds(delayMS);
                bool success = false;
                
                // The loop stops on the first success or once the window has passed. Running out
                // of time gives false rather than an exception, so callers must check the result.
                while ((!success) && (endTime > DateTimeOffset.Now))
                {
                    try
                    {
                        // Going through Database can also open the index. Any exception from
                        // opening or compacting, including ObjectDisposedException after Dispose,
                        // is caught and retried until time runs out.
                        Database.Compact();
                        success = true;
                    }
                    catch (Exception exception)
                    {
                        // In this case we don't really care about the exception but we don't want static analysis to
                        // mark it as never used so we "use" it here.
                        GC.KeepAlive(exception);

                        // A short pause before the next try, since attempts are only limited by
                        // the 2000 ms window.
                        Thread.Sleep(150);  // sleep long enough for the DB to settle.
                    }
                }

                return success;
            }
        }

        /// <summary>
        /// Upgrade the database, if necessary.
        /// </summary>
        /// <param name="progressMonitors">The progress monitor to use while performing the upgrade</param>
        /// <returns></returns>
        public DatabaseUpgradeEventArgs UpgradeDatabase(ProgressMonitorStack progressMonitors)
        {
            using (new OperationMetric("UpgradeDatabase", "Verifying Database Upgrade Status\r\nStarting to verify the version of the repository index at '{0}'", "Completed Verifying Database Upgrade\r\nStarting to verify the version of the repository index at '{0}'", m_IndexPath))
            {
                // Holds the repository's "Maintenance" lock for the whole upgrade, waiting
                // patiently for it; a null lock means it wasn't obtained.
                using (RepositoryLock repositoryLock = RepositoryLockManager.Lock(this, m_IndexPath, "Maintenance", WaitOption.WaitPatiently))
                {
                    //even after waiting patiently, if we couldn't get the lock (bug?) we mustn't mess with it.
                    if (repositoryLock == null)
                    {
                        // Without the lock, no upgrade is tried. The caller gets a Canceled result
                        // with the versions the upgrade manager reports and the reason text.
                        return new DatabaseUpgradeEventArgs(m_UpgradeManager.CurrentVersion, m_UpgradeManager.LatestVersion, AsyncTaskResult.Canceled, "Unable to lock the repository", null);
                    }

                    // All version checks and upgrade steps are left to the upgrade manager, which
                    // is released together with the repository lock when this returns.
                    return m_UpgradeManager.Upgrade(progressMonitors);
                }
            }
        }

        /// <summary>
        /// Backup the database prior to replacing it, including closing it temporarily.
        /// </summary>
        /// <remarks>
        /// If the backup fails for any reason then the database MAY be left closed.  It is the responsibility of the
        /// caller to check for this and re-open the database regardless of exceptions.
        /// </remarks>
        public void BackupDatabase()
        {
            using (new OperationMetric("BackupDatabase", "Starting Database Backup\r\nA backup was requested for the repository index at '{0}'", "Completed Database Backup\r\nBackup completed for the repository index at '{0}'", m_IndexPath))
            {
                try
                {
                    //close the database temporarily regardless of how the rest of this goes
                    Log.Trace("Closing the existing database");
                    // The database is closed first, so the file is copied while nothing in this
                    // instance holds it open.
                    CloseIndex();

                    string databaseFileNamePath = GetIndexFileNamePath();
                    string backupFileNamePath = GetBackupFileNamePath();

                    // Overwrite is allowed, so each backup replaces the previous one. For example,
                    // index path C:\Repo copies C:\Repo\index.vdb3 to C:\Repo\index.vdb3.bak.
                    File.Copy(databaseFileNamePath, backupFileNamePath, true);

                    Log.Write(LogMessageSeverity.Verbose, "Database Backed Up", "The database for the repository index at '{0}' was backed up into file '{1}'", m_IndexPath, backupFileNamePath);
                }
                catch (Exception ex)
                {
                    // The failure is logged with the exception type and message and then rethrown
                    // unchanged; the finally block below still reopens the database.
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Failed to Backup Database", "Unable to backup the database for the repository index at '{0}' due to an exception ({1}): {2}", m_IndexPath, ex.GetType().FullName, ex.Message);

                    throw;
                }
                finally
                {
                    //re-open it
                    Open();
                }
            }
        }

        /// <summary>
        /// Restore the database from a previously backed-up copy, temporarily closing the database to swap it out.
        /// </summary>
        /// <exception cref="GarvatecIndexException">
        /// Thrown if no backup is available to restore.
        /// </exception>
        public void RestoreDatabase()
        {
            using (new OperationMetric("RestoreDatabase", "Starting Database Restore\r\nA database restore was requested for the repository index at '{0}'", "Completed Database Restore\r\nRestore completed for the repository index at '{0}'", m_IndexPath))
            {
                // This is the same .bak file that BackupDatabase and RebuildDatabase write.
                string backupFileNamePath = GetBackupFileNamePath();

                Log.Write(LogMessageSeverity.Verbose, "Verifying the presence of a database backup", "Looking for a backup file at '{0}'", backupFileNamePath);

                // The check comes before CloseIndex, so a missing backup throws while the database
                // is still open and untouched.
                if (!File.Exists(backupFileNamePath))
                {
                    Log.Write(LogMessageSeverity.Information, "No database backup found.");
                    throw new GarvatecIndexException("No database backup available");
                }

                try
                {
                    //close the database temporarily regardless of how the rest of this goes
                    Log.Write(LogMessageSeverity.Verbose, "Closing the existing database");
                    // The database must be closed before its file can be swapped out underneath
                    // it.
                    CloseIndex();

                    string databaseFileNamePath = GetIndexFileNamePath();

                    Log.Write(LogMessageSeverity.Verbose, "Replacing Active Index Database", "Original file: '{0}'\r\nReplacement file: '{1}'\r\nBackup file: '{2}'");
                    // File.Replace moves the .bak contents into index.vdb3 with no further backup,
                    // so the .bak file is used up. A second restore without a new backup throws
                    // GarvatecIndexException.
                    File.Replace(backupFileNamePath, databaseFileNamePath, null, true);

                    Log.Write(LogMessageSeverity.Verbose, "Database Restored", "The database for the repository index at '{0}' was restored from file '{1}'", m_IndexPath, backupFileNamePath);
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; the finally block still reopens and compacts whatever
                    // index file is now in place.
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Failed to Restore Database", "Unable to restore the database for the repository index at '{0}' due to an exception ({1}): {2}", m_IndexPath, ex.GetType().FullName, ex.Message);

                    throw;
                }
                finally
                {
                    //re-open it
                    Open();

                    //and compact it
                    CompactDatabase();
                }
            }
        }

        /// <summary>
        /// Delete the database backup.
        /// </summary>
        public void CleanupDatabaseBackup()
        {
            using (new OperationMetric("CleanupDatabaseBackup", "Cleaning up Database Backup\r\nRemoving any database backup for repostiory index at '{0}'", "Completed Cleaning up Database Backup\r\nCompleted removing any database backup for repostiory index at '{0}'", m_IndexPath))
            {
                // File.Delete does nothing when the .bak file is missing, so this can be called
                // whether or not a backup was ever made.
                File.Delete(GetBackupFileNamePath());
            }
        }

        /// <summary>
        /// Rebuilds the database by creating a new one based on the metadata and then swapping it in.
        /// </summary>
        public void RebuildDatabase()
        {
            using (new OperationMetric("RebuildDatabase", "Starting Database Rebuild\r\nStarting to rebuild the repository index at '{0}'", "Completed Database Rebuild\r\nCompleted rebuilding the repository index at '{0}'", m_IndexPath))
            {
                try
                {
                    //close the database temporarily regardless of how the rest of this goes
                    Log.Trace("Closing the existing database");
                    // The active database must be closed so its file can be replaced at the end of
                    // the rebuild.
                    CloseIndex();

                    //create the new database
                    string tempIndexFileNamePath = Path.Combine(m_IndexPath, "NewIndexFile.vdb3");

                    // A leftover working file from an earlier, interrupted rebuild is removed,
                    // because CreateIndex throws when its target already exists.
                    if (File.Exists(tempIndexFileNamePath))
                    {
                        Log.Trace("Deleting existing temporary working database at '{0}'", tempIndexFileNamePath);
                        File.Delete(tempIndexFileNamePath);
                    }

                    // The new file is a fresh copy of the embedded reference database, so the
                    // rebuilt index starts empty of sessions and folders.
                    CreateIndex(tempIndexFileNamePath);

                    new IndexDatabase(tempIndexFileNamePath);

                    //take the existing one out of action...
                    string indexFileNamePath = GetIndexFileNamePath();
                    // The active file is swapped out only if it exists; otherwise the new file is
                    // just moved into place.
                    if (File.Exists(indexFileNamePath))
                    {
                        //and make a backup
                        string backupFileNamePath = GetBackupFileNamePath();

                        // An older backup is removed first, so after the swap the .bak slot holds
                        // exactly the pre-rebuild index.
                        if (File.Exists(backupFileNamePath))
                        {
                            File.Delete(backupFileNamePath);
                        }

                        Log.Write(LogMessageSeverity.Verbose, "Replacing Active Index Database", "Original file: '{0}'\r\nReplacement file: '{1}'\r\nBackup file: '{2}'", indexFileNamePath, tempIndexFileNamePath, backupFileNamePath);
                        // After this call the new file is index.vdb3 and the old index is
                        // index.vdb3.bak, so RestoreDatabase can roll the rebuild back.
                        File.Replace(tempIndexFileNamePath, indexFileNamePath, backupFileNamePath, true);
                    }
                    else
                    {
                        Log.Write(LogMessageSeverity.Verbose, "Replacing Active Index Database", "Original file: '{0}'\r\nReplacement file: '{1}'\r\nNo backup will be made because there is no active file.", indexFileNamePath, tempIndexFileNamePath);
                        // There is nothing to back up, so no .bak is written and RestoreDatabase
                        // will have nothing to restore from this rebuild.
                        File.Move(tempIndexFileNamePath, indexFileNamePath);
                    }

                    Log.Write(LogMessageSeverity.Information, "Index Database Rebuild Completed", "Completed rebuilding the index at '{0}'", m_IndexPath);
                }
                catch (Exception ex)
                {
                    // Logged and rethrown; the finally block reopens the index, creating a fresh
                    // one from the embedded reference if no index file is left.
                    Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Failed to Rebuild Database", "While attempting to rebuild the index database at '{0}' an exception ({1}) was thrown: {2}", m_IndexPath, ex.GetType().FullName, ex.Message);

                    throw;
                }
                finally
                {
                    //re-open it
                    Open();

                    //and compact it
                    CompactDatabase();
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// True if the index is open
        /// </summary>
        public bool IsOpen
        {
            // This only reflects whether a database object is held. It does not open anything; use
            // EnsureInitialized or Database for that.
            get { return (m_IndexDatabase != null); }
        }

        /// <summary>
        /// Opens the index if needed, then compares the two versions the upgrade manager reports.
        /// It is false both when an upgrade is due and when the database is newer than supported.
        /// </summary>
        public bool IsCurrentVersion
        {
            get
            {
                EnsureInitialized();
                return (m_UpgradeManager.LatestVersion == m_UpgradeManager.CurrentVersion);
            }
        }

        /// <summary>
        /// True if the database is a newer version than this Garvatec version supports (which means we can't use it).
        /// </summary>
        public bool IsNewerVersion
        { 
            get
            {
                EnsureInitialized();
                // True only when the stored version is greater than the supported one. For
                // example, latest 2.1 and current 3.0 gives true, while 3.0 against 3.0 or 2.0
                // gives false.
                return (m_UpgradeManager.LatestVersion < m_UpgradeManager.CurrentVersion);
            }
        }

        /// <summary>
        /// The latest version of the database
        /// </summary>
        public Version LatestVersion
        {
            get
            {
                EnsureInitialized();
                return m_UpgradeManager.LatestVersion;
            }
        }

        /// <summary>
        /// The type of index this manager represents.
        /// </summary>
        public PathType IndexType
        {
            // Fixed at construction.
            get { return m_IndexType; }
        }

        /// <summary>
        /// The path the index is oriented to.
        /// </summary>
        /// <remarks>Generally this is the path provided during construction, but in a few cases it might be
        /// the path the index database was found in.</remarks>
        public string IndexPath
        {
            // Fixed at construction; this is the folder that the index and backup file names are
            // combined onto.
            get { return m_IndexPath; }
        }

        #endregion

        #region Public (well, internal) Methods

        /// <summary>
        /// Open the index if it is not already open and prepare it for use.
        /// </summary>
        /// <remarks>Calling this method on an already-open index has no effect.</remarks>
        public void Open()
        {
            // A quick exit without taking the lock when a database object already exists.
            if (IsOpen)
            {
                return;
            }

            lock (m_Lock)
            {
                // If the path isn't usable, Open returns quietly and the index stays closed.
                // EnsureInitialized then reports this by throwing ApplicationException.
                if (PathManager.PathIsUsable(m_IndexPath))
                {
                    string indexFileNamePath = Path.Combine(m_IndexPath, IndexFileName);

                    // On first use in a folder, the index file is created by copying the embedded
                    // reference database.
                    if (!File.Exists(indexFileNamePath))
                    {
                        //make a new one!
                        CreateIndex(indexFileNamePath);
                    }

                    // Opening an existing file or a newly created one goes through the same
                    // constructor.
                    m_IndexDatabase = new IndexDatabase(indexFileNamePath);

                    // The upgrade manager is created after m_IndexDatabase is set, since it is
                    // given this manager and reads versions through it.
                    if(m_UpgradeManager == null)
                        m_UpgradeManager = new IndexDatabaseUpgradeManager(this);
                }
            }
        }

        #region Folders

        /// <summary>
        /// Returns all the folders in a collection given an optional parent folder
        /// </summary>
        /// <param name="parentFolderId">The optional parent folder</param>
        public DataSet GetFolders(Guid? parentFolderId)
        {
            // Like the other pass-through methods here, this goes through Database, so the first
            // call opens the index and a call after Dispose throws ObjectDisposedException.
            return Database.FoldersGet(parentFolderId);
        }

        public DataSet GetFolderPath(Guid folderId)
        {
            return Database.FolderGetPath(folderId);
        }

        /// <summary>
        /// Remove a folder from the index database
        /// </summary>
        public bool FolderRemove(Guid folderId)
        {
            return Database.FolderRemove(folderId);
        }

        #endregion

        #region Sessions

        /// <summary>
        /// Returns all sessions in any folder in the index.
        /// </summary>
        public DataSet GetSessions()
        {
            return Database.SessionsGet();
        }

        public DataSet GetSessionsDetails()
        {
            return Database.SessionsDetailsGet();
        }

        /// <summary>
        /// Returns all sessions that are part of the specified folder.
        /// </summary>
        /// <param name="folderId">The ID of the folder to select sessions that are in that folder.</param>
        /// <param name="recursive">True if we should also get sessions in every folder below this folder.</param>
        public DataSet GetSessionsByFolder(Guid folderId, bool recursive)
        {
            // Recursive and direct listings use two separate database calls rather than filtering
            // one result.
            if (recursive)
                return Database.SessionsGetByFolderRecursive(folderId);

            return Database.SessionsGetByFolder(folderId);
        }

        public DataSet GetSessionsLogMessagesByCategory()
        {
            return Database.GetSessionsLogMessagesByCategory();
        }

        public DataSet GetSessionsLogMessagesByClass()
        {
            return Database.GetSessionsLogMessagesByClass();
        }

        public DataSet GetSessionFragments(Guid sessionId)
        {
            return Database.SessionFragmentsGet(sessionId);
        }

        public DataSet GetSessionProperties(Guid sessionId)
        {
            return Database.SessionPropertiesGet(sessionId);
        }

        public DataSet GetSessionStatuses()
        {
            return Database.SessionStatusesGet();
        }

        public bool SessionExists(Guid sessionId)
        {
            return Database.SessionExists(sessionId);
        }

        /// <summary>
        /// Remove an existing session.
        /// </summary>
        /// <param name="sessionId">The ID of a session to remove.</param>
        public bool SessionRemove(Guid sessionId)
        {
            // The event is raised only when the database reports a row was actually removed, so
            // removing an unknown ID raises nothing.
            bool removed = Database.SessionRemove(sessionId);
            if(removed)
                OnCollectionChanged(CollectionChangeAction.Remove);

            return removed;
        }

        public bool SessionFileExists(Guid fileId)
        {
            return Database.SessionFileExists(fileId);
        }

        public bool SessionFragmentExists(Guid fragmentId)
        {
            return Database.SessionFragmentExists(fragmentId);
        }

        /// <summary>
        /// Returns a read-only stream that can be used to read the contents of the database. This stream can be used
        /// to copy the database contents elsewhere.
        /// </summary>
        public Stream Copy()
        {
            // The stream comes straight from IndexDatabase; this method adds no locking or closing
            // of its own.
            return Database.Copy();
        }

        #endregion //Sessions

        public void AddFolder(Guid id, RepositoryFolder parentFolder, string name, RepositoryFolderType folderType, string selectCriteria)
        {
            using (new OperationMetric("AddFolder"))
            {
                // A null parent is stored as a null parent ID, and the folder type is stored as
                // the enum's name text.
                Database.FolderAdd(id, name, parentFolder != null ? new Guid?(parentFolder.ID) : null, folderType.ToString(), selectCriteria);
            }
        }

        public void SaveFolder(Guid id, string name, RepositoryFolder parentFolder, string selectCriteria)
        {
            using (new OperationMetric("SaveFolder"))
            {
                // As in AddFolder, a null parent folder becomes a null parent ID.
                Database.FolderUpdate(id, name, parentFolder != null ? new Guid?(parentFolder.ID) : null, selectCriteria);
            }
        }

        public void AddSession(Session newSession)
        {
            using (new OperationMetric("AddSession"))
            {
                SessionSummary newSummary = newSession.Summary;
                // Duration is stored as whole seconds, with the fractional part cut off by the
                // cast to Int32; for example, a session from 10:00:00 to 10:01:30.7 is stored as
                // 90. The two flags are always written as true then false here.
                Database.SessionAdd(newSummary.ID, newSummary.Product, newSummary.Application, newSummary.ApplicationType.ToString(), newSummary.ApplicationDescription, newSummary.ApplicationVersion.ToString(), newSummary.Caption, newSummary.Status.ToString(), newSummary.TimeZoneCaption, newSummary.StartDateTime, newSummary.EndDateTime, (Int32)(newSummary.EndDateTime - newSummary.StartDateTime).TotalSeconds, newSummary.AgentVersion.ToString(), newSummary.UserName, newSummary.UserDomainName, newSummary.HostName, newSummary.DnsDomainName, true, false, newSummary.MessageCount, newSummary.CriticalCount, newSummary.ErrorCount, newSummary.WarningCount, newSummary.FullyQualifiedUserName);

                //and session details
                Database.SessionDetailsAdd(newSummary.ID, newSummary.OSPlatformCode, newSummary.OSVersion, newSummary.OSServicePack, newSummary.OSCultureName, newSummary.OSArchitecture, newSummary.OSBootMode, newSummary.OSSuiteMask, newSummary.OSProductType, newSummary.RuntimeVersion, newSummary.RuntimeArchitecture, newSummary.CurrentCultureName, newSummary.CurrentUICultureName, newSummary.MemoryMB, newSummary.Processors, newSummary.ProcessorCores, newSummary.UserInteractive, newSummary.TerminalServer, newSummary.ScreenWidth, newSummary.ScreenHeight, newSummary.ColorDepth, newSummary.CommandLine);

                //and properties
                foreach (KeyValuePair<string, string> property in newSession.Properties)
                {
                    // Each property row gets a newly generated ID and is keyed to the session by
                    // newSession.ID.
                    Database.SessionPropertyAdd(Guid.NewGuid(), newSession.ID, property.Key, property.Value);
                }

                //then notify our collection
                OnCollectionChanged(CollectionChangeAction.Add);
            }
        }

        public void AddRecentSession(Guid sessionId)
        {
            using (new OperationMetric("AddRecentSession"))
            {
                // The profile must be resolved first, because m_UserId stays Guid.Empty until
                // EnsureUserExists sets it.
                EnsureUserExists();
                Database.UserProfileRecentSessionAddSafe(Guid.NewGuid(), m_UserId, sessionId, DateTimeOffset.Now);
            }
        }

        public void SetSessionFile(Session session, string fileNamePath, long length)
        {
            using (new OperationMetric("SetSessionFile"))
            {
                Database.SessionFileRemove(session.ID); //remove before add to prevent ID collisions
                // The length is cast to int to match the stored column.
                Database.SessionFileAdd(session.ID, fileNamePath, (int)length);
            }
        }

        public void SessionDetailsGet(Guid Id, out int OsPlatformCode, out Version OsVersion, out string OsServicePack, out string OsCultureName, out ProcessorArchitecture OsArchitecture, out BootMode OsBootMode, out int OsSuiteMaskCode, out int OsProductTypeCode, out Version runtimeVersion, out ProcessorArchitecture runtimeArchitecture, out string currentCultureName, out string currentUICultureName, out int memoryMb, out int processors, out int processorCores, out bool userInteractive, out bool terminalServer, out int screenWidth, out int screenHeight, out int colorDepth, out string commandLine)
        {
            using (new OperationMetric("SessionDetailsGet"))
            {
                // Every value comes back through out parameters straight from the database call;
                // this wrapper only adds the metric.
                Database.SessionDetailsGet(Id, out OsPlatformCode, out OsVersion, out OsServicePack, out OsCultureName, out OsArchitecture, out OsBootMode, out OsSuiteMaskCode, out OsProductTypeCode, out runtimeVersion, out runtimeArchitecture, out currentCultureName, out currentUICultureName, out memoryMb, out processors, out processorCores, out userInteractive, out terminalServer, out screenWidth, out screenHeight, out colorDepth, out commandLine);
            }
        }

        public void GetSessionFile(Guid sessionId, out string fileNamePath, out int fileSize)
        {
            using (new OperationMetric("GetSessionFile"))
            {
                Database.SessionFileGet(sessionId, out fileNamePath, out fileSize);
            }
        }

        public DataSet GetRecentSessions()
        {
            using (new OperationMetric("GetRecentSessions"))
            {
                // Runs the same profile lookup or creation as AddRecentSession, so reading the
                // recent list can create a user profile row.
                EnsureUserExists();
                return Database.UserProfileRecentSessionsGetAll(m_UserId);
            }
        }

        public void RepositoryStats(out int sessions, out int problemSessions, out int files, out int fileBytes)
        {
            using (new OperationMetric("RepositoryStats"))
            {
                // All four counts come back through out parameters; this wrapper only adds the
                // metric.
                Database.RepositoryStatsGet(out sessions, out problemSessions, out files, out fileBytes);
            }
        }

        public void FolderStatsGet(Guid id, out int sessions, out int problemSessions, out int files, out int fileBytes)
        {
            using (new OperationMetric("FolderStatsGet"))
            {
                Database.FolderStatsGet(id, out sessions, out problemSessions, out files, out fileBytes);
            }
        }

        public void AddFolderSession(Guid id, Guid folderId, Guid sessionId)
        {
            using (new OperationMetric("AddFolderSession"))
            {
                Database.FolderSessionAdd(id, folderId, sessionId);
            }
        }

        public bool RemoveFolderSession(Guid folderId, Guid sessionId)
        {
            using (new OperationMetric("RemoveFolderSession"))
            {
                // Returns the database's result as is; unlike SessionRemove, this raises no
                // CollectionChanged.
                return Database.FolderSessionRemove(folderId, sessionId);
            }
        }

        public bool FolderExists(Guid folderId)
        {
            using (new OperationMetric("FolderExists"))
            {
                return Database.FolderExists(folderId);
            }
        }

        public bool FolderSessionExists(Guid folderId, Guid sessionId)
        {
            using (new OperationMetric("FolderSessionExists"))
            {
                return Database.FolderSessionExistsBySession(folderId, sessionId);
            }
        }

        public void EnsureUserExists()
        {
            // Only the first call per instance touches the database; later calls see the cached ID
            // and do nothing.
            if (m_UserId == Guid.Empty)
            {
                string userKeyName = Environment.UserDomainName + "\\" + Environment.UserName;

                if (Database.UserProfileExistsByUserName(userKeyName))
                {
                    //get it
                    string userDisplayName;
                    DateTimeOffset lastRunDateTime;
                    // Only the profile ID is kept; the display name and last-run time are read and
                    // then discarded.
                    Database.UserProfileGetByUserName(userKeyName, out m_UserId, out userDisplayName, out lastRunDateTime);
                }
                else
                {
                    //add it
                    m_UserId = Guid.NewGuid();
                    string userDisplayName = Environment.UserName;
                    DateTimeOffset lastRunDateTime = DateTimeOffset.Now;
                    Database.UserProfileAdd(m_UserId, userKeyName, userDisplayName, lastRunDateTime);
                }
            }
        }

        public void AddSessionAnalysis(Guid sessionId, Version analysisVersion, OSVersionInfo versionInfo)
        {
            // The old analysis row is removed before the new one is added, so analysing a session
            // again replaces its result instead of adding a second row.
            Database.SessionAnalysisRemove(sessionId);
            Database.SessionAnalysisAdd(sessionId, analysisVersion.ToString(3), versionInfo.FamilyName, versionInfo.EditionName, versionInfo.ServicePack);
        }

        public Guid AddClassLogMessage(Guid sessionId, string className, LogMessageSeverity severity, string caption, int messageCount)
        {
            // The ID is generated here and returned, so the caller can refer to the new row
            // without reading it back; severity is stored as the enum name.
            Guid id = Guid.NewGuid();
            Database.LogMessageClassAdd(id, sessionId, className, severity.ToString(), caption, messageCount);
            return id;
        }

        public Guid AddCategoryLogMessage(Guid sessionId, string category, LogMessageSeverity severity, string caption, int messageCount)
        {
            // Same pattern as AddClassLogMessage, for the category table.
            Guid id = Guid.NewGuid();
            Database.LogMessageCategoryAdd(id, sessionId, category, severity.ToString(), caption, messageCount);
            return id;
        }

        public void RemoveSessionAnalysisQueue(Guid sessionId)
        {
            Database.SessionAnalysisQueueRemove(sessionId);
        }

        public void QueueSessionsForAnalysis()
        {
            // These analysis-queue methods pass straight through to the database with no metric or
            // added checks.
            Database.PerformSessionAnalysisQueue();
        }

        public void DequeueSessionForAnalysis(int processId, out int waitingSessions, out Guid? sessionId, out bool? userBlocked, out DateTime? sessionWaitingSince)
        {
            // Every result, including the count of waiting sessions and the nullable session
            // details, comes back through out parameters from the database call.
            Database.SessionAnalysisDequeue(processId, out waitingSessions, out sessionId, out userBlocked, out sessionWaitingSince);
        }

        public DataAdapter GetDataAdapter(string sqlQuery)
        {
            // The query text is handed to the database unchanged.
            return Database.GetDataAdapter(sqlQuery);
        }

        public void FillDataTable(DataAdapter adapter, DataTable dataSet)
        {
            Database.FillDataTable(adapter, dataSet);
        }

        public DataSet GetSessionAnalysisQueue()
        {
            return Database.SessionAnalysisQueueGet();
        }

        public Version GetVersion()
        {
            // Null until a stored version is successfully parsed; the fallback below turns it into
            // 0.0.
            Version version = null;

            if (Database.RepositoryAttributeExists(VersionAttributeName))
            {
                string attributeValue, attributeCaption, attributeDescription;
                int? valueInteger;
                DateTime? valueDateTime;

                // Only the text value is used; the caption, description, integer and date values
                // are read and ignored.
                Database.RepositoryAttributeGet(VersionAttributeName, out attributeCaption, out attributeDescription, out attributeValue, out valueInteger, out valueDateTime);

                if (!string.IsNullOrEmpty(attributeValue))
                {
                    try
                    {
                        // Version parsing accepts two to four numeric parts. For example, "2.1.0"
                        // parses, while "abc" or "2" throws, is logged below, and leaves version
                        // null.
                        version = new Version(attributeValue);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Unable to Determine Repository Version", "There was an exception ({0}) while attempting to determine the version of the repository: {1}", ex.GetType().FullName, ex.Message);
                    }
                }
            }

            // A missing, empty or unparsable attribute is reported as 0.0 rather than as an error,
            // so callers always get a non-null Version.
            if(version == null)
                version = new Version(0, 0);

            return version;
        }

        public void SetVersion(Version newVersion)
        {
            // Works as an upsert: the attribute row is updated if it exists and added otherwise.
            // The version is stored as text, and the integer and date slots are left null.
            if (Database.RepositoryAttributeExists(VersionAttributeName))
            {
                Database.RepositoryAttributeUpdate(VersionAttributeName, VersionAttributeCaption, VersionAttributeDescription, newVersion.ToString(), null, null);
            }
            else
            {
                Database.RepositoryAttributeAdd(VersionAttributeName, VersionAttributeCaption, VersionAttributeDescription, newVersion.ToString(), null, null);
            }
        }

        /// <summary>
        /// Creates or updates the session row, then its details, properties and fragment, from one
        /// index update; unlike AddSession, this never raises CollectionChanged.
        /// </summary>
        public void AddSaveSession(IndexUpdate sessionUpdate)
        {
            if (sessionUpdate == null)
                throw new ArgumentNullException("sessionUpdate");

            SessionHeader header = sessionUpdate.SessionHeader;

            string sessionStatus = header.SessionStatusName;

            // Status rule: an open session is always stored as Running; a closed session whose
            // header still says Running is stored as Normal; otherwise the header's status is
            // kept. For example, closed with header Crashed stays Crashed.
            if (sessionUpdate.SessionClosed == false)
                sessionStatus = SessionStatus.Running.ToString();
            else
            {
                if (sessionStatus == SessionStatus.Running.ToString()) //might be inconsistent
                    sessionStatus = SessionStatus.Normal.ToString();
            }

            bool newSession = false;
            // The session's existence decides between updating and adding; both write the same
            // columns, with duration cut to whole seconds.
            if (Database.SessionExists(header.SessionID))
                Database.SessionUpdate(header.SessionID, header.ProductName, header.ApplicationName, header.ApplicationTypeName, header.ApplicationDescription, header.ApplicationVersion.ToString(), header.Caption, sessionStatus, header.TimeZoneCaption, header.SessionStartDateTime, header.SessionEndDateTime, (Int32)(header.SessionEndDateTime - header.SessionStartDateTime).TotalSeconds, header.AgentVersion.ToString(), header.UserName, header.UserDomainName, header.HostName, header.DnsDomainName, true, false, header.MessageCount, header.CriticalCount, header.ErrorCount, header.WarningCount, header.FullyQualifiedUserName);
            else
            {
                newSession = true;
                Database.SessionAdd(header.SessionID, header.ProductName, header.ApplicationName, header.ApplicationTypeName, header.ApplicationDescription, header.ApplicationVersion.ToString(), header.Caption, sessionStatus, header.TimeZoneCaption, header.SessionStartDateTime, header.SessionEndDateTime, (Int32)(header.SessionEndDateTime - header.SessionStartDateTime).TotalSeconds, header.AgentVersion.ToString(), header.UserName, header.UserDomainName, header.HostName, header.DnsDomainName, true, false, header.MessageCount, header.CriticalCount, header.ErrorCount, header.WarningCount, header.FullyQualifiedUserName);
            }

            // Details are written only when missing, for a new session or an existing one without
            // a details row; existing details are never overwritten here.
            if (newSession || (!Database.SessionDetailsExists(header.SessionID)))
                Database.SessionDetailsAdd(header.SessionID, header.OSPlatformCode, header.OSVersion, header.OSServicePack, header.OSCultureName, header.OSArchitecture, header.OSBootMode, header.OSSuiteMaskCode, header.OSProductTypeCode, header.RuntimeVersion, header.RuntimeArchitecture, header.CurrentCultureName, header.CurrentUICultureName, header.MemoryMB, header.Processors, header.ProcessorCores, header.UserInteractive, header.TerminalServer, header.ScreenWidth, header.ScreenHeight, header.ColorDepth, header.CommandLine);
            
            // Properties are added only when the session row was just created, so later updates
            // never duplicate property rows.
            if (newSession)
            {
                foreach (KeyValuePair<String, String> property in header.Properties)
                {
                    try
                    {
                        // Any failure on a single property is swallowed, so the remaining
                        // properties are still written.
                        Database.SessionPropertyAdd(Guid.NewGuid(), header.SessionID, property.Key, property.Value);
                    }
// ReSharper disable once EmptyGeneralCatchClause
                    catch
                    {
                    }
                }
            }

            // The fragment is keyed by the header's FileID: it is added if unknown and otherwise
            // updated with the current size, path and times.
            if (!SessionFragmentExists(header.FileID))
                AddSessionFragment(sessionUpdate);
            else
                SaveSessionFragment(sessionUpdate);
        }

        public void AddSessionFragment(IndexUpdate sessionUpdate)
        {
            if (sessionUpdate == null)
                throw new ArgumentNullException("sessionUpdate");

            SessionHeader header = sessionUpdate.SessionHeader;

            // Writes a new fragment row for the header's FileID with the flag set to true and the
            // update's file size and path.
            Database.SessionFragmentAdd(header.FileID, header.SessionID, header.FileSequence, header.FileStartDateTime, header.FileEndDateTime, true, sessionUpdate.FragmentFileSize, sessionUpdate.FragmentFileNamePath);
        }

        public void PerformEmptySessionRemove()
        {
            Database.PerformEmptySessionRemove();
        }

        public DataSet PerformRepositoryAgePruning(string productName, string applicationName, int maxAgeDays, int maxMegabytes, out bool sizePruningRequired)
        {
            return Database.PerformRepositoryAgePruning(productName, applicationName, maxAgeDays, maxMegabytes, out sizePruningRequired);
        }

        public DataSet PerformRepositorySizePruning(string productName, string applicationName)
        {
            return Database.PerformRepositorySizePruning(productName, applicationName);
        }

        public DataSet PerformRunningSessionCleanup()
        {
            return Database.PerformRunningSessionCleanup();
        }

        /// <summary>
        /// Keeps the fragment row but drops its file: the sequence and times are read back and
        /// rewritten, while the flag becomes false, the size 0 and the path empty.
        /// </summary>
        public void RemoveSessionFragmentFile(Guid fragmentId)
        {
            Guid sessionId;
            Int32 fragmentSequence;
            DateTimeOffset fileStartDateTime;
            DateTimeOffset fileEndDateTime;
            bool deletedData;
            Int32 fragmentFileSize;
            string fragmentFileNamePath;

            // Only the sequence and the two times read here are reused in the update below.
            Database.SessionFragmentGet(fragmentId, out sessionId, out fragmentSequence, out fileStartDateTime, out fileEndDateTime, out deletedData, out fragmentFileSize, out fragmentFileNamePath);

            Database.SessionFragmentUpdate(fragmentId, fragmentSequence, fileStartDateTime, fileEndDateTime, false, 0, string.Empty);
        }

        /// <summary>
        /// Unlike AddSaveSession, this assumes the session row already exists. It only updates that
        /// row and never touches details or properties.
        /// </summary>
        public void SaveSession(IndexUpdate sessionUpdate)
        {
            if (sessionUpdate == null)
                throw new ArgumentNullException("sessionUpdate");

            SessionHeader header = sessionUpdate.SessionHeader;

            string sessionStatus = header.SessionStatusName;

            // Uses the same status rule as AddSaveSession: open means Running, and
            // closed-but-Running becomes Normal.
            if (sessionUpdate.SessionClosed == false)
                sessionStatus = SessionStatus.Running.ToString();
            else
            {
                if (sessionStatus == SessionStatus.Running.ToString()) //might be inconsistent
                    sessionStatus = SessionStatus.Normal.ToString();
            }

            Database.SessionUpdate(header.SessionID, header.ProductName, header.ApplicationName, header.ApplicationTypeName, header.ApplicationDescription, header.ApplicationVersion.ToString(), header.Caption, sessionStatus, header.TimeZoneCaption, header.SessionStartDateTime, header.SessionEndDateTime, (Int32)(header.SessionEndDateTime - header.SessionStartDateTime).TotalSeconds, header.AgentVersion.ToString(), header.UserName, header.UserDomainName, header.HostName, header.DnsDomainName, true, false, header.MessageCount, header.CriticalCount, header.ErrorCount, header.WarningCount, header.FullyQualifiedUserName);

            // Same fragment upsert as AddSaveSession, written with the test the other way round.
            if (SessionFragmentExists(header.FileID))
                SaveSessionFragment(sessionUpdate);
            else
                AddSessionFragment(sessionUpdate);
        }

        public void SaveSessionFragment(IndexUpdate sessionUpdate)
        {
            if (sessionUpdate == null)
                throw new ArgumentNullException("sessionUpdate");

            SessionHeader header = sessionUpdate.SessionHeader;

            // Updates the fragment for the header's FileID, setting the flag back to true and
            // storing the current size and path.
            Database.SessionFragmentUpdate(header.FileID, header.FileSequence, header.FileStartDateTime, header.FileEndDateTime, true, sessionUpdate.FragmentFileSize, sessionUpdate.FragmentFileNamePath);
        }

        public void SaveSessionStatus(Guid sessionId, SessionStatus status)
        {
            string sessionProduct;
            string sessionApplication;
            string sessionApplicationType;
            string sessionApplicationDescription;
            string sessionApplicationVersion;
            string sessionCaption;
            string sessionStatus;
            string sessionTimeZoneCaption;
            DateTimeOffset sessionStart;
            DateTimeOffset sessionEnd;
            int sessionDuration;
            string agentVersion;
            string userName;
            string userDomainName;
            string hostName;
            string dnsDomainName;
            bool normalSession;
            bool newSession;
            int messageCount;
            int criticalCount;
            int errorCount;
            int warningCount;
            DateTimeOffset addedDateTime;
            DateTimeOffset updatedDateTime;
            string fullyQualifiedUserName;

            // A read-modify-write: the whole session row is read so that the update below can
            // write every column back unchanged apart from the status.
            Database.SessionGet(sessionId, out sessionProduct, out sessionApplication, out sessionApplicationType, out sessionApplicationDescription, out sessionApplicationVersion, out sessionCaption, out sessionStatus, out sessionTimeZoneCaption, out sessionStart, out sessionEnd, out sessionDuration, out agentVersion, out userName, out userDomainName, out hostName, out dnsDomainName, out normalSession, out newSession, out messageCount, out criticalCount, out errorCount, out warningCount, out addedDateTime, out updatedDateTime, out fullyQualifiedUserName);

            // The status is stored as the enum's name, the same text form AddSession and
            // AddSaveSession use.
            sessionStatus = status.ToString();
            Database.SessionUpdate(sessionId, sessionProduct, sessionApplication, sessionApplicationType, sessionApplicationDescription, sessionApplicationVersion, sessionCaption, sessionStatus, sessionTimeZoneCaption, sessionStart, sessionEnd, sessionDuration, agentVersion, userName, userDomainName, hostName, dnsDomainName, normalSession, newSession, messageCount, criticalCount, errorCount, warningCount, fullyQualifiedUserName);
        }

        public bool SetSessionNew(Guid sessionId, bool isNew)
        {
            string sessionProduct;
            string sessionApplication;
            string sessionApplicationType;
            string sessionApplicationDescription;
            string sessionApplicationVersion;
            string sessionCaption;
            string sessionStatus;
            string sessionTimeZoneCaption;
            DateTimeOffset sessionStart;
            DateTimeOffset sessionEnd;
            int sessionDuration;
            string agentVersion;
            string userName;
            string userDomainName;
            string hostName;
            string dnsDomainName;
            bool normalSession;
            bool newSession;
            int messageCount;
            int criticalCount;
            int errorCount;
            int warningCount;
            DateTimeOffset addedDateTime;
            DateTimeOffset updatedDateTime;
            string fullyQualifiedUserName;

            // The row is read in full so the update below can rewrite it with only one flag
            // changed.
            Database.SessionGet(sessionId, out sessionProduct, out sessionApplication, out sessionApplicationType, out sessionApplicationDescription, out sessionApplicationVersion, out sessionCaption, out sessionStatus, out sessionTimeZoneCaption, out sessionStart, out sessionEnd, out sessionDuration, out agentVersion, out userName, out userDomainName, out hostName, out dnsDomainName, out newSession, out normalSession, out messageCount, out criticalCount, out errorCount, out warningCount, out addedDateTime, out updatedDateTime, out fullyQualifiedUserName);

            // When the stored flag already equals isNew, nothing is written and false is returned;
            // true means the row was actually changed.
            if (newSession == isNew)
                return false;

            // isNew takes the place of the flag compared above; every other column is written back
            // as it was read.
            Database.SessionUpdate(sessionId, sessionProduct, sessionApplication, sessionApplicationType, sessionApplicationDescription, sessionApplicationVersion, sessionCaption, sessionStatus, sessionTimeZoneCaption, sessionStart, sessionEnd, sessionDuration, agentVersion, userName, userDomainName, hostName, dnsDomainName, isNew, normalSession, messageCount, criticalCount, errorCount, warningCount, fullyQualifiedUserName);

            return true;
        }

        #region Internal properties

        /// <summary>
        /// Entry point for nearly all data access: it takes m_Lock, opens the index on first use
        /// and returns the live object. The lock is released before the caller uses the returned
        /// database.
        /// </summary>
        protected internal IndexDatabase Database
        {
            get
            {
                lock(m_Lock)
                {
                    EnsureInitialized();
                    return m_IndexDatabase;
                }
            }
        }
        
        #endregion Internal properties

        #endregion // Internal methods

        #region Protected methods

        /// <summary>
        /// Checks run in a fixed order: disposal first, so a disposed manager never reopens through
        /// this path; then a lazy open; then a final check that throws if the index still could not
        /// be opened.
        /// </summary>
        protected void EnsureInitialized()
        {
            lock (m_Lock)
            {
                if (m_Disposed)
                {
                    throw new ObjectDisposedException("IndexManagerBase", "The index manager has been disposed and can't be accessed any more.");
                }

                if (IsOpen == false)
                    Open();

                // Reached when Open returned without opening, which happens when PathManager
                // reports the index path as not usable.
                if (IsOpen == false)
                    throw new ApplicationException("The index manager has not been opened yet and can't be accessed.");
            }
        }

        /// <summary>
        /// Raises the CollectionChanged event.
        /// </summary>
        /// <param name="action">The kind of change to the collection</param>
        protected virtual void OnCollectionChanged(CollectionChangeAction action)
        {
            // The handler is copied to a local first, so another thread unsubscribing between the
            // null check and the call can't turn it null. The event args carry no element, only
            // the action.
            CollectionChangeEventHandler tempEvent = CollectionChanged;
            if (tempEvent != null)
                tempEvent(this, new CollectionChangeEventArgs(action, null));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Calling this again is harmless: when nothing is open it does nothing. After a close, the
        /// next Database access reopens the index.
        /// </summary>
        private void CloseIndex()
        {
            lock (m_Lock)
            {
                if (m_IndexDatabase != null)
                {
                    // Close, then Dispose, then null, so IsOpen turns false only after the
                    // database object has been released.
                    m_IndexDatabase.Close();
                    m_IndexDatabase.Dispose();
                    m_IndexDatabase = null;
                }
            }
        }

        /// <summary>
        /// Creates a new index database file from the embedded reference database.
        /// </summary>
        /// <param name="indexFileNamePath">The full file name and path of the index file to create.</param>
        private static void CreateIndex(string indexFileNamePath)
        {
            // Refuses to overwrite an existing file; callers such as RebuildDatabase delete a
            // leftover file before calling.
            if (File.Exists(indexFileNamePath))
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "There is already an index file at {0}", indexFileNamePath), "indexFileNamePath");

            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // The reference database is an embedded resource of this assembly; each new index
            // starts as a byte-for-byte copy of it.
            using (BinaryReader reader = new BinaryReader(executingAssembly.GetManifestResourceStream("Garvatec.Resources.Garvatec_Index_Ref.vdb3")))
            {
                // An empty resource writes no file at all, leaving nothing at indexFileNamePath.
                if (reader.BaseStream.Length > 0)
                {
                    // FileMode.CreateNew throws if the file appeared after the existence check
                    // above, instead of overwriting it.
                    FileStream indexFileStream = new FileStream(indexFileNamePath, FileMode.CreateNew);
                    using (BinaryWriter writer = new BinaryWriter(indexFileStream))
                    {
                        // The whole resource is read into memory in one call, with its length cast
                        // to int, and written out in one go.
                        writer.Write(reader.ReadBytes((int)reader.BaseStream.Length));
                    }
                }
            }
        }

        private string GetIndexFileNamePath()
        {
            // For example, index path D:\Repo gives D:\Repo\index.vdb3, using the public
            // IndexFileName.
            return Path.Combine(m_IndexPath, IndexFileName);
        }

        private string GetBackupFileNamePath()
        {
            // The backup sits next to the index file with ".bak" appended, for example
            // D:\Repo\index.vdb3.bak.
            return GetIndexFileNamePath() + ".bak";
        }

        #endregion

    }
}
