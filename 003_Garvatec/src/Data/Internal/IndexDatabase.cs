using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

using Garvatec.Monitor;
using VistaDB.DDA;
using VistaDB.Diagnostic;
using VistaDB.Provider;

namespace Garvatec.Data.Internal
{
    /// <summary>
    /// Provides access to the VistaDB index database that powers the persistent data management for the library.
    /// </summary>
    /// <remarks>Ideally the data interface returns DataViews, but DataViews require an open connection and we don't use 
    /// them so they're not returned from public calls.</remarks>
    internal class IndexDatabase : IDisposable
    {
        //The name of the lock used for the index database (the base name, not the full name)
        public const string MutiprocessLockName = "Index";

        //The base connection string for VistaDB access to the index.
        private const string BaseConnectionString = "Data Source='{0}';Open Mode=ExclusiveReadWrite;Pooling=false;";

        private readonly string m_IndexPath;     //The path that the index has been declared for
        private readonly string m_FileNamePath;  //The full path and name to the index file
        private readonly string m_ConnectionString; //The connection string we use for our DB Connection

        /// <summary>
        /// Create a new <see cref="IndexDatabase"/> for the specified file.
        /// </summary>
        /// <param name="indexFileNamePath"></param>
        /// <remarks>The index file must exist when this constructor is being called.</remarks>
        public IndexDatabase(string indexFileNamePath)
        {
            m_FileNamePath = indexFileNamePath;
            // The directory, not the file, is what GetLock passes as the lock's location. Anything
            // else that locks this directory under the name Index shares this lock.
            m_IndexPath = Path.GetDirectoryName(m_FileNamePath);

            // A null path yields a null directory and fails this check, so both a null and a
            // nonexistent path end in FileNotFoundException.
            if (File.Exists(m_FileNamePath) == false)
            {
                throw new FileNotFoundException("No index file could be found with the provided file name and path.", m_FileNamePath);
            }

            // The path is placed between single quotes in the connection string. Invariant culture
            // keeps the formatting independent of the user's locale.
            m_ConnectionString = string.Format(CultureInfo.InvariantCulture, BaseConnectionString, m_FileNamePath);

            // The constructor opens a connection and runs a trivial query. This way a file the
            // engine can't open fails at construction and not at the first real call.
            using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
            {
                //Run a query to open the connection
                using (VistaDBCommand command = new VistaDBCommand("Select @@VERSION", connection))
                {
                    using (VistaDBDataReader reader = command.ExecuteReader())
                    {
                        if (reader.HasRows)
                        {
                            // The value is read and discarded; only the round trip matters.
                            reader.GetString(0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flush and close all connections
        /// </summary>
        /// <remarks>Generally this is a bad idea since we're a singleton.</remarks>
        public void Close()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    // Clearing the pool under the lock drops any connection the engine still holds
                    // for this connection string, so no handle from this class keeps the file open
                    // after Close returns.
                    VistaDBConnection.ClearPool(connection);
                }
            }
        }

        /// <summary>
        /// Instruct the database to reclaim empty space within the database
        /// </summary>
        public void Compact()
        {
            //You can't compact while people are connected, so lets close ourselves first.
            Close();

            // Close takes and releases the lock on its own, so the lock is acquired again here for
            // the pack.
            using (GetLock())
            {
                // The pack goes through the engine's direct data access rather than a SQL
                // connection, which is why no connection string or open connection is involved.
                using (IVistaDBDDA dda = VistaDBEngine.Connections.OpenDDA())
                {
                    dda.PackDatabase(m_FileNamePath, null, false, null); //Offline

                }
            }
        }

        /// <summary>
        /// Create an in-memory copy of the index.
        /// </summary>
        /// <remarks>Used to clone a copy of the index for use in generating massive reports or computing statistics in memory</remarks>
        public Stream Copy()
        {
            //We don't explicitly dispose of the outgoing stream.  That's for the caller to do.
            MemoryStream result;

            Close(); //Close any connections, which empties the pool.

            // Close has already emptied the pool, and holding the lock keeps this class's other
            // calls from opening the file during the read.
            using (GetLock())
            {
                // FileShare.None makes the open fail with IOException if any other handle on the
                // file is still open.
                using (FileStream fs = new FileStream(m_FileNamePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    byte[] bytes = new byte[fs.Length];
                    fs.Read(bytes, 0, (int)fs.Length);

                    // The stream wraps the array without copying it. It starts at position 0 and
                    // cannot grow beyond the file's length.
                    result = new MemoryStream(bytes);
                }
            }

            // Ownership of the stream passes to the caller, who must dispose of it.
            return result;
        }

        /// <summary>
        /// Performs any cleanup necessary before releasing references to the object.
        /// </summary>
        public void Dispose()
        {
            //We actually don't ever dispose of the singleton explicitly - only at application finalize.
            Close();

            //It's safe to suppress finalize if we subclass.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Create a new folder record
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="parentFolderId"></param>
        /// <param name="typeName"></param>
        /// <param name="selectCriteria"></param>
        public void FolderAdd(Guid id, string name, Guid? parentFolderId, string typeName, string selectCriteria)
        {
            // The order here is the pattern every method below follows: lock first, connection
            // second, command third. Nested using blocks dispose in reverse, so the command goes
            // first, then the connection, and the lock is released last. The file is therefore
            // never open in this process while the lock is released.
            using (GetLock())
            {
                // Pooling is off in the connection string, so each call opens and closes its own
                // connection, and no connection outlives the lock that guarded it.
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_strName", DbType.String, ParameterDirection.Input, name);
                        // An absent parent folder is sent to the procedure as a null value, not an
                        // empty Guid. The same HasValue pattern maps every nullable argument in
                        // this class.
                        CreateParameter(command, "i_uidParentFolderId", DbType.Guid, ParameterDirection.Input, parentFolderId.HasValue ? (Object)parentFolderId.Value : null);
                        CreateParameter(command, "i_strTypeName", DbType.String, ParameterDirection.Input, typeName);
                        CreateParameter(command, "i_strSelectCriteriaXML", DbType.String, ParameterDirection.Input, selectCriteria);

                        // Added after the inputs, as in every method here. The helpers look these
                        // outputs up by name, so a procedure that does not declare them fails on
                        // the o_bError lookup.
                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a folder with the provided ID already exists.
        /// </summary>
        /// <param name="id"></param>
        public bool FolderExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        // The procedure must assign o_bExists on every path. ExecuteScalar unboxes
                        // it with a plain cast, so a DBNull here throws InvalidCastException
                        // instead of reading as false.
                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Returns a list of the folders in the folder hierarchy of the specified folder.  The list begins
        /// with the root and ends with the folder.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataSet FolderGetPath(Guid id)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderGetPath", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidFolderId", DbType.Guid, ParameterDirection.Input, id);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get the available folders and their hierarchy within the index.
        /// </summary>
        public DataSet FoldersGet(Guid? parentFolderId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FoldersGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // A null parentFolderId goes to the procedure as null, leaving the
                        // procedure to decide what a missing parent selects.
                        CreateParameter(command, "i_uidParentFolderId", DbType.Guid, ParameterDirection.Input, parentFolderId.HasValue ? (Object)parentFolderId.Value : null);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a session to a folder
        /// </summary>
        public void FolderSessionAdd(Guid id, Guid folderId, Guid sessionId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderSessionAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_uidFolderId", DbType.Guid, ParameterDirection.Input, folderId);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the provided session is already in the provided folder.
        /// </summary>
        public bool FolderSessionExistsBySession(Guid folderId, Guid sessionId)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderSessionExistsBySession", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidFolderId", DbType.Guid, ParameterDirection.Input, folderId);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Remove the specified session from the specified folder
        /// </summary>
        public bool FolderSessionRemove(Guid folderId, Guid sessionId)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderSessionRemoveBySession", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidFolderId", DbType.Guid, ParameterDirection.Input, folderId);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        // The result is whatever the procedure writes to o_bExists. It is returned
                        // only after the error check, so a procedure failure throws instead of
                        // returning false.
                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Removes the specified folder from the index, including all sessions in that folder.
        /// </summary>
        /// <param name="id"></param>
        public bool FolderRemove(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        // Same rule as the other removals: a failure throws, and the returned flag
                        // is the procedure's o_bExists output.
                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Get statistics about the specified folder.
        /// </summary>
        public void FolderStatsGet(Guid id, out int sessions, out int problemSessions, out int files, out int fileBytes)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderStatsGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_intSessions", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intProblemSessions", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intFiles", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intFileSizeBytes", DbType.Int32, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        try
                        {
                            // This method runs the command itself instead of calling
                            // ExecuteNonQuery because it reads four outputs. The error check still
                            // has to come before the counts: on failure they may be unassigned,
                            // and their casts would throw first and hide the procedure's message.
                            if (command.Connection.State != ConnectionState.Open)
                                command.Connection.Open();
                            command.ExecuteNonQuery();

                            bool hasError = ((bool)command.Parameters["o_bError"].Value);
                            if (hasError)
                            {
                                string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                                int errCode = (int)command.Parameters["o_intErrCode"].Value;
                                // No inner exception is attached, because the procedure reported
                                // the failure through its outputs and the engine threw nothing.
                                throw new GarvatecIndexException(errCode, errorMsg, null);
                            }

                            // Each count is unboxed as Int32, so the procedure must return all
                            // four as non-null integers. fileBytes is also an Int32 and holds
                            // totals up to 2,147,483,647 bytes, about 2 GiB.
                            sessions = (int)command.Parameters["o_intSessions"].Value;
                            problemSessions = (int)command.Parameters["o_intProblemSessions"].Value;
                            files = (int)command.Parameters["o_intFiles"].Value;
                            fileBytes = (int)command.Parameters["o_intFileSizeBytes"].Value;
                        }
                        catch (VistaDBSQLException exception)
                        {
                            // Only engine exceptions are caught here. The index exception thrown
                            // above for o_bError passes through this catch unchanged. For engine
                            // failures the ErrorId becomes the error code and the original is kept
                            // as the inner exception.
                            throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Updates an existing folder within the index.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="parentFolderId"></param>
        /// <param name="selectCriteria"></param>
        public void FolderUpdate(Guid id, string name, Guid? parentFolderId, string selectCriteria)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_FolderUpdate", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_strName", DbType.String, ParameterDirection.Input, name);
                        CreateParameter(command, "i_uidParentFolderId", DbType.Guid, ParameterDirection.Input, parentFolderId.HasValue ? (Object)parentFolderId.Value : null);
                        CreateParameter(command, "i_strSelectCriteriaXML", DbType.String, ParameterDirection.Input, selectCriteria);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Create a new log message category record
        /// </summary>
        /// <param name="id"></param>
        /// <param name="sessionId"></param>
        /// <param name="category"></param>
        /// <param name="severityName"></param>
        /// <param name="caption"></param>
        /// <param name="messageCount"></param>
        public void LogMessageCategoryAdd(Guid id, Guid sessionId, string category, string severityName, string caption, int messageCount)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_LogMessageCategoryAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidLogMessageCategoryId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "i_strSeverityName", DbType.String, ParameterDirection.Input, severityName);
                        CreateParameter(command, "i_strCategory", DbType.String, ParameterDirection.Input, category);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption);
                        CreateParameter(command, "i_intMessageCount", DbType.Int32, ParameterDirection.Input, messageCount);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Create a new log message class record
        /// </summary>
        /// <param name="id"></param>
        /// <param name="sessionId"></param>
        /// <param name="className"></param>
        /// <param name="severityName"></param>
        /// <param name="caption"></param>
        /// <param name="messageCount"></param>
        public void LogMessageClassAdd(Guid id, Guid sessionId, string className, string severityName, string caption, int messageCount)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_LogMessageClassAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidLogMessageClassId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "i_strSeverityName", DbType.String, ParameterDirection.Input, severityName);
                        CreateParameter(command, "i_strClass", DbType.String, ParameterDirection.Input, className);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption);
                        CreateParameter(command, "i_intMessageCount", DbType.Int32, ParameterDirection.Input, messageCount);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Removes empty sessions from the index.
        /// </summary>
        public void PerformEmptySessionRemove()
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_PerformEmptySessionRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        AddErrorOutputParameters(command);
                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Perform any session analysis or other processing we want to queue up.
        /// </summary>
        /// <remarks>We used to do this inside Add Session but since there's one more Add call and it can take a bit to analyze 
        /// the session in certain cases, we added this to break that operation into a second call.  This shortens the index lock
        /// and frees up the supervisor to respond to publish requests faster.</remarks>
        public void PerformSessionAnalysisQueue()
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_PerformSessionAnalysisQueue", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        AddErrorOutputParameters(command);
                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Run repository pruning based on repository age.
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="applicationName"></param>
        /// <param name="maxAgeDays"></param>
        /// <param name="maxMegabytes"></param>
        /// <returns>A DataSet listing the sessions that were pruned</returns>
        public DataSet PerformRepositoryAgePruning(string productName, string applicationName, int maxAgeDays, int maxMegabytes, out bool sizePruningRequired)
        {
            // An empty product name is rejected the same way as null. applicationName is not
            // checked and may be null or empty.
            if (string.IsNullOrEmpty(productName))
            	throw new ArgumentNullException("productName");

            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_PerformRepositoryAgePruning", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_strProductName", DbType.String, ParameterDirection.Input, productName);
                        CreateParameter(command, "i_strApplicationName", DbType.String, ParameterDirection.Input, applicationName);
                        CreateParameter(command, "i_intMaxMegabytes", DbType.Int32, ParameterDirection.Input, maxMegabytes);
                        CreateParameter(command, "i_intMaxAgeDays", DbType.Int32, ParameterDirection.Input, maxAgeDays);
                        CreateParameter(command, "o_bSizePruningRequired", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        // An adapter is used instead of ExecuteNonQuery so the rows of pruned
                        // sessions come back. The outputs below are read only after Fill returns,
                        // once the procedure's results have been consumed.
                        VistaDBDataAdapter adapter = new VistaDBDataAdapter(command);
                        // No table name is passed to Fill, so result tables are named Table,
                        // Table1 and so on, not after the procedure as in ExecuteQuery.
                        DataSet dataSet = new DataSet(command.CommandText);
                        try
                        {
                            if (command.Connection.State != ConnectionState.Open)
                                command.Connection.Open();
                            adapter.Fill(dataSet);

                            bool hasError = ((bool)command.Parameters["o_bError"].Value);
                            if (hasError)
                            {
                                string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                                int errCode = (int)command.Parameters["o_intErrCode"].Value;
                                throw new GarvatecIndexException(errCode, errorMsg, null);
                            }

                            // Assigned only on success. Every failure path throws, so a caller
                            // never observes it unset.
                            sizePruningRequired = (bool)command.Parameters["o_bSizePruningRequired"].Value;
                        }
                        catch (VistaDBSQLException exception)
                        {
                            throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
                        }

                        // Returned after the try, so the DataSet is handed back only when no
                        // exception escaped.
                        return dataSet;
                    }
                }
            }
        }

        /// <summary>
        /// Runs a repository size pruning to ensure that application, product and index tables are reduced down to the appropriate size.
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="applicationName"></param>
        /// <returns>A DataSet listing the sessions that were pruned</returns>
        public DataSet PerformRepositorySizePruning(string productName, string applicationName)
        {
            // Same rule as age pruning: null and empty product names are both rejected, and
            // applicationName may be either.
            if (string.IsNullOrEmpty(productName))
                throw new ArgumentNullException("productName");

            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_PerformRepositorySizePruning", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_strProductName", DbType.String, ParameterDirection.Input, productName);
                        CreateParameter(command, "i_strApplicationName", DbType.String, ParameterDirection.Input, applicationName);

                        AddErrorOutputParameters(command);

                        // The pruned-session rows come back in a table named
                        // msp_PerformRepositorySizePruning.
                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new custom repository attribute.
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="caption"></param>
        /// <param name="description"></param>
        /// <param name="stringValue"></param>
        /// <param name="numericValue"></param>
        /// <param name="dateTimeValue"></param>
        public void RepositoryAttributeAdd(string attributeName, string caption, string description, string stringValue, int? numericValue, DateTime? dateTimeValue)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, attributeName);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption);
                        CreateParameter(command, "i_strDescription", DbType.String, ParameterDirection.Input, description);
                        CreateParameter(command, "i_strStringValue", DbType.String, ParameterDirection.Input, stringValue);
                        CreateParameter(command, "i_intNumericValue", DbType.Int32, ParameterDirection.Input, numericValue.HasValue ? (Object)numericValue.Value : null);
                        CreateParameter(command, "i_dtDateTimeValue", DbType.DateTime, ParameterDirection.Input, dateTimeValue.HasValue ? (Object)dateTimeValue.Value : null);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Updates an existing repository attribute.
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="caption"></param>
        /// <param name="description"></param>
        /// <param name="stringValue"></param>
        /// <param name="numericValue"></param>
        /// <param name="dateTimeValue"></param>
        public void RepositoryAttributeUpdate(string attributeName, string caption, string description, string stringValue, int? numericValue, DateTime? dateTimeValue)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeUpdate", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, attributeName);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption);
                        CreateParameter(command, "i_strDescription", DbType.String, ParameterDirection.Input, description);
                        CreateParameter(command, "i_strStringValue", DbType.String, ParameterDirection.Input, stringValue);
                        CreateParameter(command, "i_intNumericValue", DbType.Int32, ParameterDirection.Input, numericValue.HasValue ? (Object)numericValue.Value : null);
                        CreateParameter(command, "i_dtDateTimeValue", DbType.DateTime, ParameterDirection.Input, dateTimeValue.HasValue ? (Object)dateTimeValue.Value : null);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if an attribute with the given name already exists.
        /// </summary>
        /// <param name="name"></param>
        public bool RepositoryAttributeExists(string name)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, name);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Get statistics about the repository.
        /// </summary>
        public void RepositoryStatsGet(out int sessions, out int problemSessions, out int files, out int fileBytes)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryStatsGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "o_intSessions", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intProblemSessions", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intFiles", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intFileSizeBytes", DbType.Int32, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        try
                        {
                            if (command.Connection.State != ConnectionState.Open)
                                command.Connection.Open();
                            command.ExecuteNonQuery();

                            bool hasError = ((bool)command.Parameters["o_bError"].Value);
                            if (hasError)
                            {
                                string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                                int errCode = (int)command.Parameters["o_intErrCode"].Value;
                                throw new GarvatecIndexException(errCode, errorMsg, null);
                            }

                            sessions = (int)command.Parameters["o_intSessions"].Value;
                            problemSessions = (int)command.Parameters["o_intProblemSessions"].Value;
                            files = (int)command.Parameters["o_intFiles"].Value;
                            fileBytes = (int)command.Parameters["o_intFileSizeBytes"].Value;
                        }
                        catch (VistaDBSQLException exception)
                        {
                            throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs a cleanup/pruning of the sessions marked IsRunning that haven't been updated in a certain period, based on the 
        /// expected pulse interval from the cache config and the sessions pulse interval.
        /// </summary>
        /// <returns>A DataSet listing the running sessions that were pruned based on timeout</returns>
        public DataSet PerformRunningSessionCleanup()
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_PerformRunningSessionCleanup", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        // The timed-out running sessions come back in a table named
                        // msp_PerformRunningSessionCleanup.
                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get the recent sessions recorded for the specified user
        /// </summary>
        public DataSet UserProfileRecentSessionsGetAll(Guid userId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_UserProfileRecentSessionsGetAll", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidUserId", DbType.Guid, ParameterDirection.Input, userId);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Create a new session record
        /// </summary>
        public void SessionAdd(Guid id, string productName, string applicationName, string applicationTypeName, string applicationDescription, string applicationVersion, string caption, string statusName, string timeZoneCaption, DateTimeOffset startDateTime, DateTimeOffset endDateTime, int durationSec, string agentVersion, string userName, string userDomainName, string hostName, string DnsDomainName, bool isNew, bool isComplete, int messageCount, int criticalMessageCount, int errorMessageCount, int warningMessageCount, string updateUser)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_strProductName", DbType.String, ParameterDirection.Input, productName ?? string.Empty); //VistaDB was assuming these two could be null ... not cool!
                        CreateParameter(command, "i_strApplicationName", DbType.String, ParameterDirection.Input, applicationName ?? string.Empty);
                        // Unlike the neighbouring strings, this value is passed as given, so a
                        // null reaches the procedure as null.
                        CreateParameter(command, "i_strApplicationTypeName", DbType.String, ParameterDirection.Input, applicationTypeName);
                        CreateParameter(command, "i_strApplicationDescription", DbType.String, ParameterDirection.Input, applicationDescription ?? string.Empty);
                        CreateParameter(command, "i_strApplicationVersion", DbType.String, ParameterDirection.Input, applicationVersion ?? string.Empty);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption ?? string.Empty);
                        // statusName is not coalesced either, so a null status reaches the
                        // procedure as null.
                        CreateParameter(command, "i_strStatusName", DbType.String, ParameterDirection.Input, statusName);
                        CreateParameter(command, "i_strTimeZoneCaption", DbType.String, ParameterDirection.Input, timeZoneCaption ?? string.Empty);
                        // A DateTimeOffset is stored as two values: the local clock reading and
                        // its offset in minutes. For 14:30 at +05:30 the procedure gets 14:30 and
                        // 330. For 09:00 at -08:00 it gets 09:00 and -480. The UTC instant is the
                        // clock reading minus the offset, so 14:30 minus 330 minutes is 09:00 UTC.
                        CreateParameter(command, "i_dtStartDt", DbType.DateTime, ParameterDirection.Input, startDateTime.DateTime);
                        CreateParameter(command, "i_intStartDtOffset", DbType.Int32, ParameterDirection.Input, (int)startDateTime.Offset.TotalMinutes);
                        CreateParameter(command, "i_dtEndDt", DbType.DateTime, ParameterDirection.Input, endDateTime.DateTime);
                        CreateParameter(command, "i_intEndDtOffset", DbType.Int32, ParameterDirection.Input, endDateTime.Offset.TotalMinutes);
                        CreateParameter(command, "i_intDurationSec", DbType.Int32, ParameterDirection.Input, durationSec);
                        CreateParameter(command, "i_strAgentVersion", DbType.String, ParameterDirection.Input, agentVersion ?? string.Empty);
                        CreateParameter(command, "i_strUserName", DbType.String, ParameterDirection.Input, userName ?? string.Empty);
                        CreateParameter(command, "i_strUserDomainName", DbType.String, ParameterDirection.Input, userDomainName ?? string.Empty);
                        CreateParameter(command, "i_strHostName", DbType.String, ParameterDirection.Input, hostName ?? string.Empty);
                        CreateParameter(command, "i_strDNSDomainName", DbType.String, ParameterDirection.Input, DnsDomainName ?? string.Empty);
                        CreateParameter(command, "i_bIsNew", DbType.Boolean, ParameterDirection.Input, isNew);
                        CreateParameter(command, "i_bIsComplete", DbType.Boolean, ParameterDirection.Input, isComplete);
                        CreateParameter(command, "i_intMessageCount", DbType.Int32, ParameterDirection.Input, messageCount);
                        CreateParameter(command, "i_intCriticalMessageCount", DbType.Int32, ParameterDirection.Input, criticalMessageCount);
                        CreateParameter(command, "i_intErrorMessageCount", DbType.Int32, ParameterDirection.Input, errorMessageCount);
                        CreateParameter(command, "i_intWarningMessageCount", DbType.Int32, ParameterDirection.Input, warningMessageCount);
                        CreateParameter(command, "i_strUpdatedUser", DbType.String, ParameterDirection.Input, updateUser ?? string.Empty);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Create a new session analysis record
        /// </summary>
        public void SessionAnalysisAdd(Guid id, string analysisVersion, string OsFamilyName, string OsEditionName, string OsServicePack)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_strAnalysisVersion", DbType.String, ParameterDirection.Input, analysisVersion);
                        CreateParameter(command, "i_strOSFamilyName", DbType.String, ParameterDirection.Input, OsFamilyName);
                        CreateParameter(command, "i_strOSEditionName", DbType.String, ParameterDirection.Input, OsEditionName);
                        CreateParameter(command, "i_strOSServicePack", DbType.String, ParameterDirection.Input, OsServicePack);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }

        }

        /// <summary>
        /// Returns true if a session analysis record with the provided ID already exists.
        /// </summary>
        /// <param name="id"></param>
        public bool SessionAnalysisExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Delete a session analysis record
        /// </summary>
        public bool SessionAnalysisRemove(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }


        /// <summary>
        /// Analyzes the next unprocessed session in the queue.  If there is no session to analyze, this
        /// call does nothing.  The net result is the top entry in the queue is selected and returned,
        /// and if the process ID doesn't match the passed one, the whole queue's owning process ID is updated.
        /// </summary>
        /// <param name="processId"></param>
        /// <param name="queueDepth"></param>
        /// <param name="sessionId"></param>
        /// <param name="userBlocked"></param>
        public void SessionAnalysisDequeue(int processId, out int queueDepth, out Guid? sessionId, out bool? userBlocked, out DateTime? queueEntryDateTime)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisDequeue", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        // Per the method summary, a process ID that differs from the queue's
                        // recorded owner reassigns ownership of the whole queue, not just the
                        // returned entry.
                        CreateParameter(command, "i_intProcessId", DbType.Int32, ParameterDirection.Input, processId);
                        CreateParameter(command, "o_intQueueDepth", DbType.Int32, ParameterDirection.Output, 0);
                        CreateParameter(command, "o_uidSessionId", DbType.Guid, ParameterDirection.Output, null);
                        CreateParameter(command, "o_bUserBlocked", DbType.Boolean, ParameterDirection.Output, null);
                        CreateParameter(command, "o_dtQueueEntryDt", DbType.DateTime, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        try
                        {
                            if (command.Connection.State != ConnectionState.Open)
                                command.Connection.Open();
                            command.ExecuteNonQuery();

                            bool hasError = ((bool)command.Parameters["o_bError"].Value);
                            if (hasError)
                            {
                                string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                                int errCode = (int)command.Parameters["o_intErrCode"].Value;
                                throw new GarvatecIndexException(errCode, errorMsg, null);
                            }

                            // queueDepth is unboxed directly, so the procedure must return it even
                            // when the queue is empty. The other three outputs may come back
                            // DBNull and are turned into null. A null sessionId means no entry was
                            // dequeued.
                            queueDepth = (int)command.Parameters["o_intQueueDepth"].Value;
                            // Each DBNull is replaced with null before the cast. A boxed Guid
                            // unboxes straight to Guid?, so a real value comes through unchanged,
                            // and the same holds for the bool and DateTime outputs below.
                            sessionId = (Guid?)(command.Parameters["o_uidSessionId"].Value == DBNull.Value ? null : command.Parameters["o_uidSessionId"].Value);
                            userBlocked = (bool?)(command.Parameters["o_bUserBlocked"].Value == DBNull.Value ? null : command.Parameters["o_bUserBlocked"].Value);
                            queueEntryDateTime = (DateTime?)(command.Parameters["o_dtQueueEntryDt"].Value == DBNull.Value ? null : command.Parameters["o_dtQueueEntryDt"].Value);
                        }
                        catch (VistaDBSQLException exception)
                        {
                            throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queue a session for future analysis
        /// </summary>
        /// <param name="sessionId"></param>
        public void SessionAnalysisQueue(Guid sessionId, bool userBlocked)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisQueue", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        // The blocked flag is stored with the queue entry and comes back as the
                        // userBlocked output of SessionAnalysisDequeue.
                        CreateParameter(command, "i_bUserBlocked", DbType.Boolean, ParameterDirection.Input, userBlocked);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the provided sessionId exists in the queue.
        /// </summary>
        /// <param name="id"></param>
        public bool SessionAnalysisQueueExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisQueueExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Removes an existing entry from the Session Analysis Queue
        /// </summary>
        /// <param name="sessionId"></param>
        public bool SessionAnalysisQueueRemove(Guid sessionId)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisQueueRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }


        }

        /// <summary>
        /// Get the current Session Analysis Queue
        /// </summary>
        public DataSet SessionAnalysisQueueGet()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionAnalysisQueueGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }

        }

        /// <summary>
        /// Create a new session details record
        /// </summary>
        public void SessionDetailsAdd(Guid id, int OsPlatformCode, Version OsVersion, string OsServicePack, string OsCultureName,
                                    ProcessorArchitecture OsArchitecture, BootMode OsBootMode, int OsSuiteMaskCode, int OsProductTypeCode,
                                    Version runtimeVersion, ProcessorArchitecture runtimeArchitecture, string currentCultureName, string currentUICultureName,
                                    int memoryMb, int processors, int processorCores, bool userInteractive, bool terminalServer, int screenWidth, int screenHeight, int colorDepth, string commandLine)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionDetailsAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_intOSPlatformCode", DbType.Int32, ParameterDirection.Input, OsPlatformCode);
                        // OsVersion and runtimeVersion must not be null, because ToString is
                        // called on them directly and a null throws NullReferenceException before
                        // the procedure runs. Version.ToString writes only the parts that are
                        // defined, e.g. 6.1.7601 for a three-part version.
                        CreateParameter(command, "i_strOSVersion", DbType.String, ParameterDirection.Input, OsVersion.ToString());
                        CreateParameter(command, "i_strOSServicePack", DbType.String, ParameterDirection.Input, OsServicePack ?? string.Empty);
                        CreateParameter(command, "i_strOSCultureName", DbType.String, ParameterDirection.Input, OsCultureName ?? string.Empty);
                        // Enum arguments are stored by member name, so ProcessorArchitecture.Amd64
                        // is written as Amd64. Renaming an enum member changes what gets written
                        // for new rows.
                        CreateParameter(command, "i_strOSArchitectureName", DbType.String, ParameterDirection.Input, OsArchitecture.ToString());
                        CreateParameter(command, "i_strOSBootModeName", DbType.String, ParameterDirection.Input, OsBootMode.ToString());
                        CreateParameter(command, "i_intOSSuiteMaskCode", DbType.Int32, ParameterDirection.Input, OsSuiteMaskCode);
                        CreateParameter(command, "i_intOSProductTypeCode", DbType.Int32, ParameterDirection.Input, OsProductTypeCode);
                        CreateParameter(command, "i_strRuntimeVersion", DbType.String, ParameterDirection.Input, runtimeVersion.ToString());
                        CreateParameter(command, "i_strRuntimeArchitectureName", DbType.String, ParameterDirection.Input, runtimeArchitecture.ToString());
                        CreateParameter(command, "i_strCurrentCultureName", DbType.String, ParameterDirection.Input, currentCultureName ?? string.Empty);
                        CreateParameter(command, "i_strCurrentUICultureName", DbType.String, ParameterDirection.Input, currentUICultureName ?? string.Empty);
                        CreateParameter(command, "i_intMemoryMB", DbType.Int32, ParameterDirection.Input, memoryMb);
                        CreateParameter(command, "i_intProcessors", DbType.Int32, ParameterDirection.Input, processors);
                        CreateParameter(command, "i_intProcessorCores", DbType.Int32, ParameterDirection.Input, processorCores);
                        CreateParameter(command, "i_bUserInteractive", DbType.Boolean, ParameterDirection.Input, userInteractive);
                        CreateParameter(command, "i_bTerminalServer", DbType.Boolean, ParameterDirection.Input, terminalServer);
                        CreateParameter(command, "i_intScreenWidth", DbType.Int32, ParameterDirection.Input, screenWidth);
                        CreateParameter(command, "i_intScreenHeight", DbType.Int32, ParameterDirection.Input, screenHeight);
                        CreateParameter(command, "i_intColorDepth", DbType.Int32, ParameterDirection.Input, colorDepth);
                        CreateParameter(command, "i_strCommandLine", DbType.String, ParameterDirection.Input, commandLine ?? string.Empty);
                        
                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a session with the provided ID already exists.
        /// </summary>
        /// <param name="id"></param>
        public bool SessionExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if session details for the provided session ID already exist.
        /// </summary>
        /// <param name="id"></param>
        public bool SessionDetailsExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionDetailsExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Add a path to the session file for the specified session
        /// </summary>
        public void SessionFileAdd(Guid sessionId, string fileNamePath, int fileSize)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFileAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "i_strFileNamePath", DbType.String, ParameterDirection.Input, fileNamePath);
                        // The size is an Int32, so a single file up to 2,147,483,647 bytes can be
                        // recorded.
                        CreateParameter(command, "i_intFileSize", DbType.Int32, ParameterDirection.Input, fileSize);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a session file with the provided ID already exists.
        /// </summary>
        /// <param name="id"></param>
        public bool SessionFileExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFileExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Removes the specified session file.
        /// </summary>
        /// <param name="sessionId"></param>
        public bool SessionFileRemove(Guid sessionId)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFileRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Add a new fragment record for the specified session
        /// </summary>
        public void SessionFragmentAdd(Guid id, Guid sessionId, int sequence, DateTimeOffset startDateTime, DateTimeOffset endDateTime, bool fileExists, int fileSize, string fileNamePath)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFragmentAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "i_intSequence", DbType.Int32, ParameterDirection.Input, sequence);
                        // Same two-part split as in SessionAdd. Start and end each carry their own
                        // offset, so a fragment that spans an offset change keeps both readings
                        // correct.
                        CreateParameter(command, "i_dtStartDt", DbType.DateTime, ParameterDirection.Input, startDateTime.DateTime);
                        CreateParameter(command, "i_intStartDtOffset", DbType.Int32, ParameterDirection.Input, (int)startDateTime.Offset.TotalMinutes);
                        CreateParameter(command, "i_dtEndDt", DbType.DateTime, ParameterDirection.Input, endDateTime.DateTime);
                        CreateParameter(command, "i_intEndDtOffset", DbType.Int32, ParameterDirection.Input, (int)endDateTime.Offset.TotalMinutes);
                        CreateParameter(command, "i_bFileExists", DbType.Boolean, ParameterDirection.Input, fileExists);
                        // Same Int32 range as SessionFileAdd: up to 2,147,483,647 bytes per
                        // fragment.
                        CreateParameter(command, "i_intFileSize", DbType.Int32, ParameterDirection.Input, fileSize);
                        CreateParameter(command, "i_strFileNamePath", DbType.String, ParameterDirection.Input, fileNamePath);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a session fragment with the provided ID already exists.
        /// </summary>
        /// <param name="id"></param>
        public bool SessionFragmentExists(Guid id)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFragmentExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Update the details for the specified session fragment
        /// </summary>
        public void SessionFragmentUpdate(Guid id, int sequence, DateTimeOffset startDateTime, DateTimeOffset endDateTime, bool fileExists, int fileSize, string fileNamePath)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFragmentUpdate", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_intSequence", DbType.Int32, ParameterDirection.Input, sequence);
                        CreateParameter(command, "i_dtStartDt", DbType.DateTime, ParameterDirection.Input, startDateTime.DateTime);
                        CreateParameter(command, "i_intStartDtOffset", DbType.Int32, ParameterDirection.Input, (int)startDateTime.Offset.TotalMinutes);
                        CreateParameter(command, "i_dtEndDt", DbType.DateTime, ParameterDirection.Input, endDateTime.DateTime);
                        CreateParameter(command, "i_intEndDtOffset", DbType.Int32, ParameterDirection.Input, (int)endDateTime.Offset.TotalMinutes);
                        CreateParameter(command, "i_bFileExists", DbType.Boolean, ParameterDirection.Input, fileExists);
                        CreateParameter(command, "i_intFileSize", DbType.Int32, ParameterDirection.Input, fileSize);
                        CreateParameter(command, "i_strFileNamePath", DbType.String, ParameterDirection.Input, fileNamePath);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Removes all session fragments from the given session.
        /// </summary>
        /// <param name="sessionId"></param>
        public bool SessionFragmentsRemove(Guid sessionId)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFragmentsRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        // One call covers every fragment of the session. The returned flag is the
                        // procedure's o_bExists output.
                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Adds a new session property to the database
        /// </summary>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public void SessionPropertyAdd(Guid id, Guid SessionId, string name, string value)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionPropertyAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, SessionId);
                        CreateParameter(command, "i_strName", DbType.String, ParameterDirection.Input, name);
                        CreateParameter(command, "i_strValue", DbType.String, ParameterDirection.Input, value);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Delete a session 
        /// </summary>
        public bool SessionRemove(Guid id)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionRemove", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        // Like the other removal calls, this returns the procedure's o_bExists
                        // output only after the error check passes.
                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Updates an existing session record
        /// </summary>
        public void SessionUpdate(Guid id, string productName, string applicationName, string applicationTypeName, string applicationDescription, string applicationVersion, string caption, string statusName, string timeZoneCaption, DateTimeOffset startDateTime, DateTimeOffset? endDateTime, int durationSec, string agentVersion, string userName, string userDomainName, string hostName, string DnsDomainName, bool isNew, bool isComplete, int messageCount, int criticalMessageCount, int errorMessageCount, int warningMessageCount, string updateUser)
        {

            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionUpdate", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidId", DbType.Guid, ParameterDirection.Input, id);
                        CreateParameter(command, "i_strProductName", DbType.String, ParameterDirection.Input, productName ?? string.Empty);
                        CreateParameter(command, "i_strApplicationName", DbType.String, ParameterDirection.Input, applicationName ?? string.Empty);
                        CreateParameter(command, "i_strApplicationTypeName", DbType.String, ParameterDirection.Input, applicationTypeName ?? string.Empty);
                        CreateParameter(command, "i_strApplicationDescription", DbType.String, ParameterDirection.Input, applicationDescription ?? string.Empty);
                        CreateParameter(command, "i_strApplicationVersion", DbType.String, ParameterDirection.Input, applicationVersion ?? string.Empty);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption ?? string.Empty);
                        // statusName is the one string here passed without coalescing, so a null
                        // status reaches the procedure as null.
                        CreateParameter(command, "i_strStatusName", DbType.String, ParameterDirection.Input, statusName);
                        CreateParameter(command, "i_strTimeZoneCaption", DbType.String, ParameterDirection.Input, timeZoneCaption ?? string.Empty);
                        CreateParameter(command, "i_dtStartDt", DbType.DateTime, ParameterDirection.Input, startDateTime.DateTime);
                        CreateParameter(command, "i_intStartDtOffset", DbType.Int32, ParameterDirection.Input, (int)startDateTime.Offset.TotalMinutes);
                        // A null end time sends both the end time and its offset as null; a value
                        // sends both. The two must stay in step so a stored time is never paired
                        // with an offset that belongs to another value.
                        CreateParameter(command, "i_dtEndDt", DbType.DateTime, ParameterDirection.Input, endDateTime != null ? (Object)endDateTime.Value.DateTime : null);
                        CreateParameter(command, "i_intEndDtOffset", DbType.Int32, ParameterDirection.Input, endDateTime != null ? (Object)endDateTime.Value.Offset.TotalMinutes : null);
                        CreateParameter(command, "i_intDurationSec", DbType.Int32, ParameterDirection.Input, durationSec);
                        CreateParameter(command, "i_strAgentVersion", DbType.String, ParameterDirection.Input, agentVersion ?? string.Empty);
                        CreateParameter(command, "i_strUserName", DbType.String, ParameterDirection.Input, userName ?? string.Empty);
                        CreateParameter(command, "i_strUserDomainName", DbType.String, ParameterDirection.Input, userDomainName ?? string.Empty);
                        CreateParameter(command, "i_strHostName", DbType.String, ParameterDirection.Input, hostName ?? string.Empty);
                        CreateParameter(command, "i_strDNSDomainName", DbType.String, ParameterDirection.Input, DnsDomainName ?? string.Empty);
                        CreateParameter(command, "i_bIsNew", DbType.Boolean, ParameterDirection.Input, isNew);
                        CreateParameter(command, "i_bIsComplete", DbType.Boolean, ParameterDirection.Input, isComplete);
                        CreateParameter(command, "i_intMessageCount", DbType.Int32, ParameterDirection.Input, messageCount);
                        CreateParameter(command, "i_intCriticalMessageCount", DbType.Int32, ParameterDirection.Input, criticalMessageCount);
                        CreateParameter(command, "i_intErrorMessageCount", DbType.Int32, ParameterDirection.Input, errorMessageCount);
                        CreateParameter(command, "i_intWarningMessageCount", DbType.Int32, ParameterDirection.Input, warningMessageCount);
                        CreateParameter(command, "i_strUpdatedUser", DbType.String, ParameterDirection.Input, updateUser ?? string.Empty);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get a list of all sessions within the entire index.
        /// </summary>
        public DataSet SessionsGet()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionsGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get a list of all sessions details within the entire index.
        /// </summary>
        public DataSet SessionsDetailsGet()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionDetailsesGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get the a list of sessions in the specified folder
        /// </summary>
        public DataSet SessionsGetByFolder(Guid folderId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionsGetByFolder", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidFolderId", DbType.Guid, ParameterDirection.Input, folderId);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get the a list of sessions in the specified folder and its subfolders
        /// </summary>
        public DataSet SessionsGetByFolderRecursive(Guid folderId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionsGetByFolderRecursive", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidFolderId", DbType.Guid, ParameterDirection.Input, folderId);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get a list of all log message categories (distinct.)
        /// </summary>
        /// <returns></returns>
        public DataSet GetSessionsLogMessagesByCategory()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionsLogMessageCategoriesGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get a list of all log message classes (distinct.)
        /// </summary>
        /// <returns></returns>
        public DataSet GetSessionsLogMessagesByClass()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionsLogMessageClassesGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get a list of all session statuses stored in the index
        /// </summary>
        public DataSet SessionStatusesGet()
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionStatusesGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get all fragments associated with a session
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public DataSet SessionFragmentsGet(Guid sessionId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionFragmentsGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Get all session propertys associated with a session
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public DataSet SessionPropertiesGet(Guid sessionId)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_SessionPropertysGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);

                        AddErrorOutputParameters(command);

                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Records basic user profile information
        /// </summary>
        public void UserProfileAdd(Guid userId, string userName, string userCaption, DateTimeOffset lastAccessDateTime)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_UserProfileAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidUserId", DbType.Guid, ParameterDirection.Input, userId);
                        CreateParameter(command, "i_strUserName", DbType.String, ParameterDirection.Input, userName);
                        CreateParameter(command, "i_strUserCaption", DbType.String, ParameterDirection.Input, userCaption);
                        // Same clock-reading and offset split as the session times, e.g. 18:00 at
                        // +01:00 is sent as 18:00 and 60.
                        CreateParameter(command, "i_dtLastAccessDt", DbType.DateTime, ParameterDirection.Input, lastAccessDateTime.DateTime);
                        CreateParameter(command, "i_intLastAccessDtOffset", DbType.Int32, ParameterDirection.Input, (int)lastAccessDateTime.Offset.TotalMinutes);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a user profile with the given user name already exists.
        /// </summary>
        /// <param name="userName"></param>
        public bool UserProfileExistsByUserName(string userName)
        {
            //Any objects we include in our scope we need to include in a using block.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_UserProfileExistsByUserName", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_strUserName", DbType.String, ParameterDirection.Input, userName);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);

                        AddErrorOutputParameters(command);

                        return ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }
        }

        /// <summary>
        /// Records the most recent sessions a user accssed.
        /// </summary>
        /// <param name="sessionId"></param>
        public void UserProfileRecentSessionAddSafe(Guid userRecentSessionId, Guid userId, Guid sessionId, DateTimeOffset lastAccessDateTime)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_UserProfileRecentSessionAddSafe", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;

                        CreateParameter(command, "i_uidUserRecentSessionId", DbType.Guid, ParameterDirection.Input, userRecentSessionId);
                        CreateParameter(command, "i_uidUserId", DbType.Guid, ParameterDirection.Input, userId);
                        CreateParameter(command, "i_uidSessionId", DbType.Guid, ParameterDirection.Input, sessionId);
                        // Same clock-reading and offset split as in UserProfileAdd.
                        CreateParameter(command, "i_dtLastAccessDt", DbType.DateTime, ParameterDirection.Input, lastAccessDateTime.DateTime);
                        CreateParameter(command, "i_intLastAccessDtOffset", DbType.Int32, ParameterDirection.Input, (int)lastAccessDateTime.Offset.TotalMinutes);

                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Used to allow a query to return a DataAdapter that can then be filled with the provided query.  See the matching
        /// FillDataTable method for more information.
        /// </summary>
        /// <param name="query">The passed query should take any parameters the caller needs to pass as ? tokens.  The parameters should
        /// be added using <see cref="CreateParameter"/> in the proper order.  The caller is responsible for disposing of the
        /// returned object.
        /// <example>SELECT * FROM Category WHERE Name = ?</example></param>
        /// <returns>A DataAdapter that can then be passed to <see cref="FillDataTable"/> to populate a DataTable.</returns>
        /// <remarks>There are some tradeoffs with this approach -- please ask someone about it before snooping around trying to
        /// use this interface.</remarks>
        public DataAdapter GetDataAdapter(string query)
        {
            //We don't need to put a lock around this because it doesn't really do anything
            return new VistaDBDataAdapter(query, null);
        }

        /// <summary>
        /// Used to fill a DataTable from a query returned by <see cref="GetDataAdapter"/>.  See the matching method for more information.
        /// </summary>
        /// <param name="adapter">A data adapter, as returned by <see cref="GetDataAdapter"/>.  The adapter contains the parameters
        /// to fill it.</param>
        /// <param name="dataSet">The data set to fill.</param>
        public void FillDataTable(DataAdapter adapter, DataTable dataSet)
        {
            // The cast requires an adapter created by GetDataAdapter. Any other DataAdapter throws
            // InvalidCastException before the lock is taken.
            VistaDBDataAdapter vistaAdapter = (VistaDBDataAdapter)adapter;

            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    if (connection.State != ConnectionState.Open)
                        connection.Open();
                    // The adapter was built without a connection, so a fresh one is attached for
                    // each fill. That connection is disposed when this block ends, so an adapter
                    // should be filled through this method only and not on its own.
                    vistaAdapter.SelectCommand.Connection = connection;
                    vistaAdapter.Fill(dataSet);
                }
            }
        }

        /// <summary>
        /// Create a parameter that can be used to fill queries defined with <see cref="GetDataAdapter"/> and <see cref="FillDataTable"/>.
        /// </summary>
        /// <param name="adapter">The adapter we're creating the parameter for.</param>
        /// <param name="name">The name of the parameter.  This is for debugging, and MUST be unique within the query.</param>
        /// <param name="dbType">The database that this parameter represents.</param>
        /// <param name="direction">An input or output parameter.</param>
        /// <param name="value">The value to give this parameter.</param>
        /// <returns>The DbParameter that has been added for you.</returns>
        public static DbParameter CreateParameter(DataAdapter adapter, string name, DbType dbType, ParameterDirection direction, object value)
        {
            VistaDBDataAdapter vistaAdapter = (VistaDBDataAdapter)adapter;
            // Parameters go onto the adapter's select command in the order these calls are made.
            // With positional ? tokens, that order must match the order of the tokens in the query
            // text.
            return CreateParameter(vistaAdapter.SelectCommand, name, dbType, direction, value);
        }

        /// <summary>
        /// Used to execute a script against the index without checking the return results.
        /// </summary>
        /// <param name="sqlScript"></param>
        internal void ExecuteSQL(string sqlScript)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand(sqlScript, connection))
                    {
                        if (command.Connection.State != ConnectionState.Open)
                            command.Connection.Open();

                        // Checked again after Open, so a connection that did not open fails here
                        // with a plain message instead of inside the engine call.
                        if (command.Connection.State != ConnectionState.Open)
                            throw new ApplicationException("Connection is unexpectedly not open.");

                        // A raw script declares no error outputs and its result is not examined.
                        // Engine exceptions from it are neither logged nor wrapped, so they reach
                        // the caller as VistaDBSQLException.
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Add the cannonical output parameters for our store procedures, i.e. bError, strErrorMessage and intErrCode
        /// </summary>
        /// <param name="command"></param>
        private static void AddErrorOutputParameters(VistaDBCommand command)
        {
            // These three outputs are the contract every procedure run through ExecuteNonQuery,
            // ExecuteScalar or ExecuteQuery must keep. o_bError must be assigned on every path,
            // because casting null or DBNull to bool throws before any error text can be read.
            // o_strErrorMessage and o_intErrCode are read only when o_bError is true.
            CreateParameter(command, "o_bError", DbType.Boolean, ParameterDirection.Output, null);
            CreateParameter(command, "o_strErrorMessage", DbType.String, ParameterDirection.Output, null);
            CreateParameter(command, "o_intErrCode", DbType.Int32, ParameterDirection.Output, null);
        }

        /// <summary>
        /// A generic interface to create database parameters
        /// </summary>
        /// <param name="command"></param>
        /// <param name="name"></param>
        /// <param name="dbType"></param>
        /// <param name="direction"></param>
        /// <param name="value">Any type, including null</param>
        private static VistaDBParameter CreateParameter(VistaDBCommand command, string name, DbType dbType, ParameterDirection direction, object value)
        {
            VistaDBParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Value = value;

            command.Parameters.Add(parameter);

            return parameter;
        }

        /// <summary>
        /// Execute the provided command, which should be a SQL Store Procedure.
        /// </summary>
        /// <param name="command"></param>
        private DataSet ExecuteQuery(VistaDBCommand command)
        {
            VistaDBDataAdapter adapter = new VistaDBDataAdapter(command);
            DataSet dataSet = new DataSet(command.CommandText);
            try
            {
                if (command.Connection.State != ConnectionState.Open)
                    command.Connection.Open();
                // The first result table is named after the procedure, for example
                // msp_SessionsGet. Any further result sets become msp_SessionsGet1,
                // msp_SessionsGet2 and so on. Callers that look tables up by name depend on this.
                adapter.Fill(dataSet, command.CommandText);

                // Read only after Fill returns, because a procedure's output parameters are filled
                // in once its result sets have been read and the reader closed. An error reported
                // this way raises an index exception that the catch below does not intercept, so
                // it reaches the caller without a log entry.
                bool hasError = ((bool)command.Parameters["o_bError"].Value);
                if (hasError)
                {
                    string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                    int errCode = (int)command.Parameters["o_intErrCode"].Value;
                    throw new GarvatecIndexException(errCode, errorMsg, null);
                }
            }
            catch (VistaDBSQLException exception)
            {
                // Engine failures are logged with the full command before being wrapped. The log
                // keeps the parameter values, which the wrapped exception doesn't carry.
                LogDatabaseException(command, exception);
                throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
            }

            return dataSet;
        }

        /// <summary>
        /// Execute the provided command, which should be a SQL Store Procedure.  There is no checking for my standard error
        /// processing mechanism.  Normally this is used if this is a 'getter' method where there could be errors from the underlying
        /// data provide, in which case we do see errors but check them another way.  For example, at present the nested native error 
        /// handling precludes invoking a procedure from another procedure, which in SQL Express would give you a clue to the problem.  
        /// We also check the results from the stored procedure call, so we can check that we didn't have a problem.
        /// </summary>
        /// <param name="command"></param>
        private DataSet ExecuteQueryNoErrorHandling(VistaDBCommand command)
        {
            VistaDBDataAdapter adapter = new VistaDBDataAdapter(command);
            DataSet dataSet = new DataSet(command.CommandText);
            try
            {
                if (command.Connection.State != ConnectionState.Open)
                    command.Connection.Open();
                // No table name is passed and o_bError is not read. Commands run through here need
                // not declare the error outputs, and their tables come back as Table, Table1 and
                // so on.
                adapter.Fill(dataSet);
            }
            catch (VistaDBSQLException exception)
            {
                LogDatabaseException(command, exception);
                throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
            }

            return dataSet;
        }

        /// <summary>
        /// Execute the provided command, which should be a SQL Store Procedure.
        /// </summary>
        /// <param name="command"></param>
        private void ExecuteNonQuery(VistaDBCommand command)
        {
            try
            {
                if (command.Connection.State != ConnectionState.Open)
                    command.Connection.Open();
                // Same post-Open check as in ExecuteSQL, done before the procedure is invoked.
                if (command.Connection.State != ConnectionState.Open)
                    throw new ApplicationException("Connection is unexpectedly not open.");
                command.ExecuteNonQuery();

                // ExecuteNonQuery returns only once the procedure has finished, so the outputs are
                // populated by this point.
                bool hasError = ((bool)command.Parameters["o_bError"].Value);

                if (hasError)
                {
                    string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                    int errCode = (int)command.Parameters["o_intErrCode"].Value;
                    throw new GarvatecIndexException(errCode, errorMsg, null);
                }
            }
            catch (VistaDBSQLException exception)
            {
                LogDatabaseException(command, exception);
                throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
            }
        }

        /// <summary>
        /// Capture debugging information from the command if it's available and send it with the exception.  This minimizes the time an
        /// exception is held and makes it easier to retrofit diagnostics when we run into problems.
        /// </summary>
        /// <param name="command">A reference to the command that was in use when the exception was thrown.  Can be null.</param>
        /// <param name="exception">A reference to the exception that was thrown, or null if we weren't called in a context where one was thrown.</param>
        private static void LogDatabaseException(VistaDBCommand command, VistaDBSQLException exception)
        {
            // Covers a null command or a null exception. A fixed message is logged with whatever
            // exception exists, possibly null, and the method returns before anything dereferences
            // the command.
            if (command == null || exception == null)
            {
                //This shouldn't happen - but just in case, dump what we have.
                Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, "Unknown Database Error", "A database error occurred but no extended information is available.");
                return;
            }

            //If anything goes wrong in this routine, we just won't log anything because it's not critical - and we don't want the side effects.
            try
            {
                // 1024 is only the starting capacity; the builder grows if the command text and
                // parameters need more.
                StringBuilder builder = new StringBuilder(1024);

                builder.AppendFormat("Command:{0}\r\n" + "Command Type: {1}\r\n", command.CommandText, command.CommandType);

                if (command.Parameters.Count == 0)
                {
                    builder.AppendLine("Parameters:  none.");
                }
                else
                {
                    builder.AppendLine("Parameters:");

                    int paramIndex = 0;
                    foreach (VistaDBParameter parameter in command.Parameters)
                    {
                        if ((parameter.Value == null) || (parameter.Value == DBNull.Value))
                        {
                            // {0:00} pads the index to at least two digits: the fourth parameter
                            // prints as 03, the hundredth as 100. Null and DBNull both print as
                            // (null), so an unset output and a null input look the same in the
                            // log.
                            builder.AppendFormat("  {0:00}:{1} type: {2} direction: {3} value: (null)",
                                                 paramIndex++, parameter.ParameterName, parameter.DbType, parameter.Direction);
                        }
                        else
                        {
                            builder.AppendFormat("  {0:00}:{1} type: {2} direction: {3} value: \"{4}\"",
                                                 paramIndex++, parameter.ParameterName, parameter.DbType, parameter.Direction, parameter.Value);
                        }
                    }
                }

                if (command.Connection == null)
                {
                    builder.AppendLine("Connection:  (null)  <-- You may want to start with this problem.");
                }
                else
                {
                    // The database, open mode and state show whether the failure happened against
                    // the expected file and in the expected mode.
                    builder.AppendFormat("Connection:\r\n" + "Database: {0}\r\n" + "Open Mode: {1}\r\n" + "Current State: {2}\r\n" + "In Isolated Storage: {3}\r\n", command.Connection.Database, command.Connection.OpenMode, command.Connection.State, command.Connection.IsolatedStorage);
                    builder.AppendFormat("Engine Version: {0}\r\n", command.Connection.ServerVersion);
                }

                string title;
                // For stored procedures the title names the procedure. For raw SQL the title is
                // fixed and the text appears only in the body.
                if (command.CommandType == CommandType.StoredProcedure)
                {
                    title = string.Format("Error Calling Database Stored Procedure {0}", command.CommandText);
                }
                else
                {
                    title = "Error Calling Database Dynamic SQL";
                }

                Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, title, builder.ToString()); //log it but we don't need to bother the customer with it, that's what the GarvatecIndexException does.
            }
            catch (Exception loggingException)
            {
                // Any failure while building the description is caught, so logging never replaces
                // the engine exception the caller is about to receive. Both messages are logged
                // instead.
                Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, "Unknown Database Error",
                    "A database error occurred, and a further exception was thrown while attempting to document the problem.\r\n" + "Original Exception: {0}\r\n" + "Documentation Exception: {1}\r\n", exception.Message, loggingException.Message, exception);
            }
        }

        /// <summary>
        /// Execute the provided command, which should be a SQL Store Procedure, and return the value of the named output parameter.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="paramName"></param>
        private T ExecuteScalar<T>(VistaDBCommand command, string paramName)
        {
            try
            {
                if (command.Connection.State != ConnectionState.Open)
                    command.Connection.Open();
                command.ExecuteNonQuery();

                bool hasError = ((bool)command.Parameters["o_bError"].Value);
                if (hasError)
                {
                    string errorMsg = (string)command.Parameters["o_strErrorMessage"].Value;
                    int errCode = (int)command.Parameters["o_intErrCode"].Value;
                    throw new GarvatecIndexException(errCode, errorMsg, null);
                }

                // T must match the boxed type of the output exactly. Unboxing is not a conversion,
                // so reading an Int32 output as long, for example, throws InvalidCastException.
                return (T)command.Parameters[paramName].Value;
            }
            catch (VistaDBSQLException exception)
            {
                // As in the other helpers, an index exception thrown for o_bError is not caught
                // here. Only engine exceptions are logged and wrapped.
                LogDatabaseException(command, exception);
                throw new GarvatecIndexException(exception.ErrorId, exception.Message, exception);
            }
        }

        /// <summary>
        /// Get the lock on the index that we should use for DB operations.
        /// </summary>
        /// <remarks>Always follow language recommendations for use of locks.</remarks>
        private RepositoryLock GetLock()
        {
            RepositoryLock lockObject = null;
            // The lock is keyed by the index directory and the fixed name Index, not by the file
            // name, and waits at most 5 seconds. Every public call that touches the file takes it
            // before opening a connection. The connection string opens the file
            // ExclusiveReadWrite, so callers in this and other processes queue on the lock instead
            // of contending for the file itself.
            lockObject = RepositoryLockManager.Lock(this, m_IndexPath, MutiprocessLockName, 5); //5 sec timeout because that's how long the C++ code waits.

            // A null lock means it was not obtained within the timeout. The call then throws an
            // index exception before any connection is created, so a caller that times out leaves
            // the file untouched.
            if (lockObject == null)
            {
                throw new GarvatecIndexException("Unable to lock index file.");
            }

            return lockObject;
        }
    }
}
