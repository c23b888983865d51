using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using Garvatec.Monitor;
using VistaDB.DDA;
using VistaDB.Diagnostic;
using VistaDB.Provider;

namespace Garvatec.Data
{

    /// <summary>
    /// Provides the standard Garvatec data file API, using the VistaDB data engine as the underlying file
    /// provider.
    /// </summary>
    internal class VistaDBDatabase : IDisposable
    {
        /// <summary>
        /// Passed unchanged to RepositoryLockManager.Lock and reported in RepositoryLockException
        /// when the lock is not obtained.
        /// </summary>
        private const int LockTimeout = 90; //How long to spend trying to lock the database.

        private const string LogCategory = "Garvatec.Data";
        /// <summary>
        /// Every connection opens the file in ExclusiveReadWrite mode with pooling off, so each
        /// operation opens its own connection under GetLock and disposes it before the lock is
        /// released.
        /// </summary>
        private const string BaseConnectionString = "Data Source='{0}';Open Mode=ExclusiveReadWrite;Pooling=false;";

        private readonly string m_MultiprocessLockName;
        private readonly string m_DatabasePath;
        private readonly string m_FileNamePath;
        private readonly string m_ConnectionString;


        /// <summary>
        /// Throws FileNotFoundException before any connection when the file is missing, and lets
        /// errors from the validation queries propagate, so a constructed instance has opened the
        /// file at least once.
        /// </summary>
        public VistaDBDatabase(string databaseFileNamePath, string multiProcessLockName)
        {
            //Save the name of the multiprocess lock (which is specification for all databases), and
            //  Generate a lock ID for in-process locks (unique per database).
            m_MultiprocessLockName = multiProcessLockName;

            //Ensure the database name was actually set
            m_FileNamePath = databaseFileNamePath;
            // Log messages and the lock use the containing directory, not the file name.
            m_DatabasePath = Path.GetDirectoryName(m_FileNamePath);

            //Simple sanity check: Make sure the file exists.
            if (File.Exists(m_FileNamePath) == false)
            {
                throw new FileNotFoundException("No database file could be found with the provided file name and path.",
                                                m_FileNamePath);
            }

            // Formatted with the invariant culture so the connection string does not depend on the
            // thread culture.
            m_ConnectionString = String.Format(CultureInfo.InvariantCulture, BaseConnectionString, m_FileNamePath);

            //At this point we want to just execute a very simple instruction that validates the connection and stores
            //  some key information.
            using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
            {
                using (VistaDBCommand command = new VistaDBCommand("Select @@VERSION", connection))
                {
                    if (connection.State != ConnectionState.Open)
                        connection.Open();

                    using (VistaDBDataReader versionRow = command.ExecuteReader())
                    {
                        if (versionRow.Read())
                        {
                            //Get the database version, which we'll log below since we can't after we close the connection.
                            string databaseVersion = versionRow.GetString(0);
                            if (Log.SilentMode == false)
                            {
                                Log.Write(LogMessageSeverity.Verbose, LogCategory, "Openning VistaDB database",
                                          "Database: '{0}'\r\nDatabase provider information: {1}", m_FileNamePath,
                                          databaseVersion);
                            }

                            //And just for good measure, let's try a select which will throw an exception if
                            //  this is a VistaDB bootstrap and won't truly hit the database until the first 
                            //  time it is used, and we want to be sure we'll hear about that problem here.
                            ExecuteSql("select * from [database schema] where typeid = 1;");
                        }
                    }
                }
            }
        }

        //Closes all active connections
        public void Close()
        {
            if (Log.SilentMode == false)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Closing all database connections",
                    "Database: '{0}'", m_DatabasePath);
            }
            // ClearPool needs only a connection with the same connection string, so this one is
            // never opened.
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    VistaDBConnection.ClearPool(connection);
                }
            }
        }

        //Compact the database
        public void Compact()
        {
            if (Log.SilentMode == false)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Compacting database",
                    "Database: '{0}'", m_DatabasePath);
            }

            //In order to compact, we need to close all active connections
            Close();

            using (GetLock())
            {
                using (IVistaDBDDA database = VistaDBEngine.Connections.OpenDDA())
                {
                    database.PackDatabase(m_FileNamePath, null, false, null);
                } 
            }
        }

        //Sets the page size of the database, if it is different from the current page size
        public void SetPageSize(int newSize)
        {
            using (GetLock())
            {
                using (IVistaDBDDA database = VistaDBEngine.Connections.OpenDDA()) 
                {
                    // Nothing is packed or logged when the size already matches.
                    if (newSize != database.PageSize) //If the sizes are different
                    {
                        if (Log.SilentMode == false)
                        {
                            Log.Write(LogMessageSeverity.Information, LogCategory, "Changing database page size",
                                      "Database: '{0}'\r\nCurrent Page Size: {1}\r\nNew Page Size: {2}",
                                      m_DatabasePath, database.PageSize, newSize);
                        }

                        //Make sure that we close all connections to the database,
                        //so that the page size can be changed
                        Close();

                        // Close above ran while this method already held the lock and the DDA
                        // object was open.
                        database.PackDatabase(m_FileNamePath, null, null, newSize, 0, false, false, null);
                    }
                }
            }
        }

        public Stream Copy()
        {
            if (Log.SilentMode == false)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Copying database file to a stream", "Database: '{0}'",
                          m_DatabasePath);
            }

            //In order to make a successful copy, we want to close all connections (even if we're about to compact)
            Close();

            using (GetLock())
            {
                //Read the full file into memory
                byte[] buffer;
                // FileShare.None makes this open fail while another handle still has the file,
                // which is why connections are cleared first.
                using (FileStream fileStream = new FileStream(m_FileNamePath, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, (int)fileStream.Length);
                }

                // The caller owns the returned stream; it holds a full copy, so later writes to
                // the file do not reach it. The lock is released as this return leaves the using
                // block.
                return new MemoryStream(buffer);
            }
        }

        //Performs any cleanup work - closes all connections
        public void Dispose()
        {
            if (Log.SilentMode == false)
            {
                Log.Write(LogMessageSeverity.Information, LogCategory, "Disposing database", "Database: {0}",
                    m_DatabasePath);
            }

            Close();

            GC.SuppressFinalize(this);
        }

        //Gets a data adapter that will execute against this database using the given query
        public DataAdapter GetDataAdapter(string query)
        {
            //Just return a new data adapter pointed at this database
            return new VistaDBDataAdapter(query, (string) null);
        }

        //Fills the given data table using the provided query
        public void FillDataTable(DataAdapter adapter, DataTable dataSet)
        {
            // The adapter must come from GetDataAdapter; any other DataAdapter type fails this
            // cast.
            VistaDBDataAdapter dataAdapter = (VistaDBDataAdapter)adapter;

            //We have to lock due to the sharing of the select command object
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    if (connection.State != ConnectionState.Open)
                        connection.Open();

                    // After the fill, SelectCommand still refers to the disposed connection until
                    // the next call replaces it.
                    dataAdapter.SelectCommand.Connection = connection;

                    dataAdapter.Fill(dataSet);
                }
            }
        }


        /// <summary>
        /// Creates a parameter to be used by a command executed by the given data adapter.
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="name"></param>
        /// <param name="dbType"></param>
        /// <param name="direction"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DbParameter CreateParameter(DataAdapter adapter, string name, DbType dbType, ParameterDirection direction, object value)
        {
            VistaDBDataAdapter dataAdapter = (VistaDBDataAdapter)adapter;

            // Parameters go on SelectCommand because that is the command FillDataTable runs.
            return CreateParameter(dataAdapter.SelectCommand, name, dbType, direction, value);
        }


        /// <summary>
        /// Executes an arbitrary SQL statement that doesn't have strong-typed calls defined on it.  This is
        /// mostly useful for schema operations like create table.  In these cases the statement can be defined
        /// in SQL as usual.
        /// </summary>
        /// <param name="sqlScript">The SQL statement to be executed.</param>
        public void ExecuteSql(string sqlScript)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = new VistaDBConnection(m_ConnectionString))
                {
                    using (VistaDBCommand command = new VistaDBCommand(sqlScript, connection))
                    {
                        if (command.Connection.State != ConnectionState.Open)
                            command.Connection.Open();

                        if (command.Connection.State != ConnectionState.Open)
                            throw new ApplicationException("Connection is unexpectedly not open.");

                        command.ExecuteNonQuery();
                    }
                }
            }
        }


        /// <summary>
        /// Attempts to add a repository attribute
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="caption"></param>
        /// <param name="description"></param>
        /// <param name="stringValue"></param>
        /// <param name="numericValue"></param>
        /// <param name="dateTimeValue"></param>
        /// <exception cref="GarvatecDatabaseException">The database attribute already exists or
        /// there was a database error performing the add.</exception>
        public void RepositoryAttributeAdd(string attributeName, string caption, string description, string stringValue, int? numericValue, DateTime? dateTimeValue)
        {
            using (GetLock())
            {
                using(VistaDBConnection connection = GetConnection())
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeAdd", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, attributeName);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption);
                        CreateParameter(command, "i_strDescription", DbType.String, ParameterDirection.Input, description);
                        CreateParameter(command, "i_strStringValue", DbType.String, ParameterDirection.Input, stringValue);
                        // A nullable with no value boxes to null, so the parameter value is null,
                        // not DBNull.Value.
                        CreateParameter(command, "i_intNumericValue", DbType.Int32, ParameterDirection.Input, (numericValue.HasValue) ? numericValue : null);
                        CreateParameter(command, "i_dtDateTimeValue", DbType.DateTime, ParameterDirection.Input, (dateTimeValue.HasValue) ? dateTimeValue : null);
                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to udpate a repository attribute
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="caption"></param>
        /// <param name="description"></param>
        /// <param name="stringValue"></param>
        /// <param name="numericValue"></param>
        /// <param name="dateTimeValue"></param>
        /// <exception cref="GarvatecDatabaseException">The database attribute doesn't exist or there was
        /// a database error performing the update.</exception>
        public void RepositoryAttributeUpdate(string attributeName, string caption, string description, string stringValue, int? numericValue, DateTime? dateTimeValue)
        {
            using (GetLock())
            {
                using(VistaDBConnection connection = GetConnection())
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeUpdate", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, attributeName);
                        CreateParameter(command, "i_strCaption", DbType.String, ParameterDirection.Input, caption);
                        CreateParameter(command, "i_strDescription", DbType.String, ParameterDirection.Input, description);
                        CreateParameter(command, "i_strStringValue", DbType.String, ParameterDirection.Input, stringValue);
                        CreateParameter(command, "i_intNumericValue", DbType.Int32, ParameterDirection.Input, (numericValue.HasValue) ? numericValue : null);
                        CreateParameter(command, "i_dtDateTimeValue", DbType.DateTime, ParameterDirection.Input, (dateTimeValue.HasValue) ? dateTimeValue : null);
                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the specified attribute already exists
        /// </summary>
        public bool RepositoryAttributeExists(string name)
        {
            bool result;

            using (GetLock())
            {
                using(VistaDBConnection connection = GetConnection())
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeExists", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, name);
                        CreateParameter(command, "o_bExists", DbType.Boolean, ParameterDirection.Output, null);
                        AddErrorOutputParameters(command);

                        // The name must match the output parameter added above; the result is read
                        // only when the procedure reports no error.
                        result = ExecuteScalar<bool>(command, "o_bExists");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Attempts to retrieve the value of a repository attribute
        /// </summary>
        /// <param name="attributeName"></param>
        /// <param name="caption"></param>
        /// <param name="description"></param>
        /// <param name="stringValue"></param>
        /// <param name="numericValue"></param>
        /// <param name="dateTimeValue"></param>
        /// <exception cref="GarvatecDatabaseException">The attribute can't be found, or there was a database error
        /// performing the get.</exception>
        public void RepositoryAttributeGet(string attributeName, out string caption, out string description, out string stringValue, out int? numericValue, out DateTime? dateTimeValue)
        {
            using (GetLock())
            {
                using (VistaDBConnection connection = GetConnection())
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributeGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        CreateParameter(command, "i_strAttributeName", DbType.String, ParameterDirection.Input, attributeName);
                        CreateParameter(command, "o_strCaption", DbType.String, ParameterDirection.Output, null);
                        CreateParameter(command, "o_strDescription", DbType.String, ParameterDirection.Output, null);
                        CreateParameter(command, "o_strStringValue", DbType.String, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intNumericValue", DbType.Int32, ParameterDirection.Output, null);
                        CreateParameter(command, "o_dtDateTimeValue", DbType.DateTime, ParameterDirection.Output, null);
                        AddErrorOutputParameters(command);

                        ExecuteNonQuery(command);

                        // Caption and description are cast without a DBNull check, so the
                        // procedure must always set them; the other three outputs map DBNull to
                        // null.
                        caption = (string)command.Parameters["o_strCaption"].Value;
                        description = (string)command.Parameters["o_strDescription"].Value;
                        stringValue = (command.Parameters["o_strStringValue"].Value == DBNull.Value) ? null : (string)command.Parameters["o_strStringValue"].Value;
                        numericValue = (command.Parameters["o_intNumericValue"].Value == DBNull.Value) ? null : (int?)command.Parameters["o_intNumericValue"].Value;
                        dateTimeValue = (command.Parameters["o_dtDateTimeValue"].Value == DBNull.Value) ? null : (DateTime?)command.Parameters["o_dtDateTimeValue"].Value;
                    }
                }
            }
        }

        public DataSet RepositoryAttributesGet()
        {
            using (GetLock())
            {
                using(VistaDBConnection connection = GetConnection())
                {
                    using (VistaDBCommand command = new VistaDBCommand("msp_RepositoryAttributesGet", connection))
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        // This procedure takes only the error outputs, added here one by one
                        // instead of through AddErrorOutputParameters.
                        CreateParameter(command, "o_bError", DbType.Boolean, ParameterDirection.Output, null);
                        CreateParameter(command, "o_strErrorMessage", DbType.String, ParameterDirection.Output, null);
                        CreateParameter(command, "o_intErrCode", DbType.Int32, ParameterDirection.Output, null);

                        // The DataSet is disconnected, so it stays usable after the connection and
                        // lock are released on return.
                        return ExecuteQuery(command);
                    }
                }
            }
        }

        /// <summary>
        /// Attempts to lock the database
        /// </summary>
        /// <returns>A lock on the database</returns>
        /// <exception cref="RepositoryLockException">The lock can't be obtained within the lock timeout</exception>
        public RepositoryLock GetLock()
        {
            RepositoryLock repositoryLock = null;

            // A null result means the lock was not obtained within LockTimeout; the caller
            // disposes the returned lock to release it.
            repositoryLock = RepositoryLockManager.Lock(this, m_DatabasePath, m_MultiprocessLockName, LockTimeout);

            if (repositoryLock == null)
                throw new RepositoryLockException(m_DatabasePath, m_MultiprocessLockName, LockTimeout, "Unable to lock database file.");

            return repositoryLock;
        }

        /// <summary>
        /// Returns a new VistaDB connection for our data
        /// </summary>
        /// <returns></returns>
        protected VistaDBConnection GetConnection()
        {
            // Returned unopened; ResetCommand or the caller opens it.
            return new VistaDBConnection(m_ConnectionString);
        }

        protected static void AddErrorOutputParameters(VistaDBCommand command)
        {
            CreateParameter(command, "o_bError", DbType.Boolean, ParameterDirection.Output, null);
            CreateParameter(command, "o_strErrorMessage", DbType.String, ParameterDirection.Output, null);
            CreateParameter(command, "o_intErrCode", DbType.Int32, ParameterDirection.Output, null);
        }

        protected static VistaDBParameter CreateParameter(VistaDBCommand command, string name, DbType dbType, ParameterDirection direction, object value)
        {
            VistaDBParameter parameter;
            parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Value = value;
            command.Parameters.Add(parameter);

            return parameter;
        }

        protected DataSet ExecuteQuery(VistaDBCommand command)
        {
            VistaDBDataAdapter adapter = new VistaDBDataAdapter(command);
            DataSet result = new DataSet(command.CommandText);

            ExecuteQueryCore(command, adapter, result, false);

            return result;
        }

        /// <summary>
        /// Executes a query that doesn't have any mechanism for error handling.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        /// <remarks>This is only intended for use with the Database Schema Table, since that is
        /// our signal that the database hasn't bootstrapped yet.  Calling anything with our
        /// standard error handling will detect the missing stored procedure for the reads and
        /// treat it as if the entire table was invalid and rebuild it, destroying our signal.</remarks>
        protected DataSet ExecuteQueryNoErrorHandling(VistaDBCommand command)
        {
            VistaDBDataAdapter adapter = new VistaDBDataAdapter(command);
            DataSet result = new DataSet(command.CommandText);

            // Only InvalidOperationException gets a second attempt, and that attempt is unguarded,
            // so its failure propagates as it is. A VistaDBException is logged and wrapped but
            // never leads to compaction.
            try
            {
                ExecuteQueryNoErrorHandlingCore(command, adapter, result); //intentionally no standard error handling
            }
            catch (InvalidOperationException ex)
            {
                LogRetryDatabaseException(command, ex);
                ExecuteQueryNoErrorHandlingCore(command, adapter, result); //intentionally no standard error handling
            }
            catch (VistaDBException dbEx)
            {
                LogDatabaseException(command, dbEx);
                throw new GarvatecDatabaseException(dbEx.ErrorId, dbEx.Message, dbEx);
            }

            return result;
        }

        protected void ExecuteNonQuery(VistaDBCommand command)
        {
            ExecuteNonQueryCore(command, false);
        }

        /// <summary>
        /// Executes a nonquery command but doesn't wrap it in our standard error handling.
        /// </summary>
        /// <param name="command"></param>
        /// <remarks>This is only intended for use with the Database Schema Table, since that is
        /// our signal that the database hasn't bootstrapped yet.  Calling anything with our
        /// standard error handling will detect the missing stored procedure for the reads and
        /// treat it as if the entire table was invalid and rebuild it, destroying our signal.</remarks>
        protected void ExecuteNonQueryNoErrorHandling(VistaDBCommand command)
        {
            // inRetry starts as true here, so nothing is retried: the first NullReferenceException
            // or InvalidOperationException propagates, and a VistaDBException is wrapped without
            // compaction or the detailed log.
            ExecuteNonQueryNoErrorHandlingCore(command, true);
        }

        //Logs the original exception that caused the failure to which this command applies
        protected static void LogDatabaseException(VistaDBCommand command, VistaDBException exception)
        {
            // With either argument null only a generic message is written, and exception may
            // itself be null here.
            if ((command == null) || (exception == null))
            {
                if (Log.SilentMode == false)
                {
                    Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, "Unknown Database Error", "A database error occurred but no extended information is available.");
                }
                return;
            }

            try
            {
                string commandDescription = GenerateCommandDescription(command);

                string message;

                if (command.CommandType == CommandType.StoredProcedure)
                {
                    message = String.Format("Error Calling Database Stored Procedure {0}", command.CommandText);
                }
                else
                {
                    message = "Error Calling Database Dynamic SQL";
                }

                if (Log.SilentMode == false)
                {
                    Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, message, commandDescription.ToString());
                }
            }
            catch (Exception ex)
            {
                // A failure while describing the command is caught and logged, so the caller's own
                // throw is never replaced by a logging error.
                if (Log.SilentMode == false)
                {
                    Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, "Unknown Database Error",
                        "A database error occurred, and a further exception was thrown while attempting to document the problem.\r\nOriginal Exception: {0}\r\nDocumentation Exception: {1}\r\n", exception.Message, ex.Message, exception);
                }
            }
        }

        //Generates a string dump of command & related settings.
        private static string GenerateCommandDescription(VistaDBCommand command)
        {
            // Only the initial capacity; the builder grows past 1024 characters for long commands.
            const int charMax = 1024;

            if (command == null)
                return "Command:  (null)  <-- You may want to start with this problem.";

            //Build up a description of the command and add the complete exception
            StringBuilder builder = new StringBuilder(charMax);

            builder.AppendFormat("Command:{0}\r\nCommand Type: {1}\r\n", command.CommandText, command.CommandType);

            if (command.Parameters.Count == 0)
                builder.AppendLine("Parameters:  none.");
            else
            {
                builder.AppendLine("Parameters:");

                int index = 0;
                foreach (VistaDBParameter parameter in command.Parameters)
                {
                    // Null and DBNull.Value both print as (null), for example "
                    // 03:i_strStringValue type: String direction: Input value: (null)"; other
                    // values appear quoted in their ToString form.
                    if ((parameter.Value == null) || (parameter.Value == DBNull.Value))
                        builder.AppendFormat("  {0:00}:{1} type: {2} direction: {3} value: (null)\r\n", index++, parameter.ParameterName, parameter.DbType, parameter.Direction);
                    else
                        builder.AppendFormat("  {0:00}:{1} type: {2} direction: {3} value: \"{4}\"\r\n", index++, parameter.ParameterName, parameter.DbType, parameter.Direction, parameter.Value);
                }
            }

            if (command.Connection == null)
                builder.AppendLine("Connection:  (null)  <-- You may want to start with this problem.");
            else
            {
                builder.AppendFormat("Connection:\r\nDatabase: {0}\r\nOpen Mode: {1}\r\nCurrent State: {2}\r\nIn Isolated Storage: {3}\r\n",
                                     command.Connection.Database, command.Connection.OpenMode, command.Connection.State,
                                     command.Connection.IsolatedStorage);
                builder.AppendFormat("Engine Version: {0}\r\n", command.Connection.ServerVersion);
            }

            return builder.ToString();
        }

        protected T ExecuteScalar<T>(VistaDBCommand command, string paramName)
        {
            T value = ExecuteScalarCore<T>(command, paramName, false);

            return value;
        }

        /// <summary>
        /// Trims the provided string to the limit if needed, otherwise returns the original string.
        /// </summary>
        /// <param name="value">The value string that should be used.</param>
        /// <param name="maxLength">The maximum allowable length of the string.</param>
        /// <returns></returns>
        protected string SafeString(string value, int maxLength)
        {
            // Null and empty both become string.Empty, never null. For example "abcdef" with
            // maxLength 4 gives "abcd"; a negative maxLength with a non-empty value makes
            // Substring throw.
            if (string.IsNullOrEmpty(value)) //if it's null or empty then always safe
                return string.Empty;

            if (value.Length <= maxLength) //if it's shorter than the max then it's already good
                return value;

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Each Core method makes at most two attempts: the first call passes inRetry false and the
        /// recursive one true. On the second attempt NullReferenceException and
        /// InvalidOperationException propagate as they are, and a VistaDBException is wrapped in
        /// GarvatecDatabaseException without the detailed log.
        /// </summary>
        private void ExecuteQueryCore(VistaDBCommand command, VistaDBDataAdapter adapter, DataSet dataset, bool inRetry)
        {
            try
            {
                ResetCommand(command);

                // The table is named after CommandText, so RepositoryAttributesGet yields a table
                // named msp_RepositoryAttributesGet inside a DataSet of the same name.
                adapter.Fill(dataset, command.CommandText);

                bool error = (bool)command.Parameters["o_bError"].Value;
                if (error)
                {
                    string errorMessage = (string)command.Parameters["o_strErrorMessage"].Value;
                    int errorCode = (int)command.Parameters["o_intErrCode"].Value;

                    throw new GarvatecDatabaseException(errorCode, errorMessage, null);
                }
            }
            //NullReferenceException sometimes comes about when the stored procedure defined on the command doesn't exist.
            //In that case we need to try again.  Only do this once, for obvious reasons.
            catch (NullReferenceException nre)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, nre);

                // The retry fills the same DataSet the failed attempt was filling.
                ExecuteQueryCore(command, adapter, dataset, true);
            }
            catch (InvalidOperationException ex)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, ex);

                ExecuteQueryCore(command, adapter, dataset, true);
            }
            catch (VistaDBException dbex)
            {
                if (inRetry)
                    throw new GarvatecDatabaseException(dbex.ErrorId, dbex.Message, dbex);

                // Returns only after the concurrency case has been handled; any other error leaves
                // through the throw inside this call.
                RethrowTerminalVistaDBExceptions(command, dbex);

                ExecuteQueryCore(command, adapter, dataset, true);
            }
        }

        private DataSet ExecuteQueryNoErrorHandlingCore(VistaDBCommand command, VistaDBDataAdapter adapter, DataSet dataset)
        {
            if (command.Connection.State != ConnectionState.Open)
                command.Connection.Open();

            adapter.Fill(dataset);

            return dataset;
        }

        /// <summary>
        /// Same retry rules as ExecuteQueryCore; the error outputs are read only after
        /// ExecuteNonQuery returns.
        /// </summary>
        private void ExecuteNonQueryCore(VistaDBCommand command, bool inRetry)
        {
            try
            {
                ResetCommand(command);

                command.ExecuteNonQuery();

                bool error = (bool)command.Parameters["o_bError"].Value;
                if (error)
                {
                    string errorMessage = (string)command.Parameters["o_strErrorMessage"].Value;
                    int errorCode = (int)command.Parameters["o_intErrCode"].Value;

                    throw new GarvatecDatabaseException(errorCode, errorMessage, null);
                }
            }
            //NullReferenceException sometimes comes about when the stored procedure defined on the command doesn't exist.
            //In that case we need to try again.  Only do this once, for obvious reasons.
            catch (NullReferenceException nre)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, nre);

                ExecuteNonQueryCore(command, true);
            }
            catch (InvalidOperationException ex)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, ex);

                ExecuteNonQueryCore(command, true);
            }
            catch (VistaDBException dbex)
            {
                if (inRetry)
                    throw new GarvatecDatabaseException(dbex.ErrorId, dbex.Message, dbex);

                RethrowTerminalVistaDBExceptions(command, dbex);

                ExecuteNonQueryCore(command, true);
            }
        }

        private void ResetCommand(VistaDBCommand command)
        {
            // Runs at the start of every attempt, including the retry, so a connection closed by
            // the compaction path is reopened here. Every command passed in must carry o_bError,
            // o_strErrorMessage and o_intErrCode, and resetting them keeps a retry from reading
            // flags left by the failed attempt.
            if (command.Connection.State != ConnectionState.Open)
                command.Connection.Open();

            // Checked again after Open so a connection that did not open is reported here rather
            // than as a failure inside the command.
            if (command.Connection.State != ConnectionState.Open)
                throw new ApplicationException("Connection is unexpectedly not open.");

            //Reset error detection
            command.Parameters["o_bError"].Value = false;
            command.Parameters["o_strErrorMessage"].Value = null;
            command.Parameters["o_intErrCode"].Value = 0;
        }

        /// <summary>
        /// There are no error outputs to reset, so the connection is opened here instead of through
        /// ResetCommand.
        /// </summary>
        private void ExecuteNonQueryNoErrorHandlingCore(VistaDBCommand command, bool inRetry)
        {
            try
            {
                if (command.Connection.State != ConnectionState.Open)
                    command.Connection.Open();

                if (command.Connection.State != ConnectionState.Open)
                    throw new ApplicationException("Connection is unexpectedly not open.");

                command.ExecuteNonQuery();
            }
            catch (NullReferenceException nre)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, nre);

                ExecuteNonQueryNoErrorHandlingCore(command, true);
            }
            catch (InvalidOperationException ex)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, ex);

                ExecuteNonQueryNoErrorHandlingCore(command, true);
            }
            catch (VistaDBException dbex)
            {
                if (inRetry)
                    throw new GarvatecDatabaseException(dbex.ErrorId, dbex.Message, dbex);

                RethrowTerminalVistaDBExceptions(command, dbex);

                ExecuteNonQueryNoErrorHandlingCore(command, true);
            }
        }

        /// <summary>
        /// Same retry rules as ExecuteQueryCore; the named output is read only when o_bError is
        /// false.
        /// </summary>
        private T ExecuteScalarCore<T>(VistaDBCommand command, string paramName, bool inRetry)
        {
            try
            {
                ResetCommand(command);

                command.ExecuteNonQuery();

                bool error = (bool)command.Parameters["o_bError"].Value;
                if (error)
                {
                    string errorMessage = (string)command.Parameters["o_strErrorMessage"].Value;
                    int errorCode = (int)command.Parameters["o_intErrCode"].Value;

                    throw new GarvatecDatabaseException(errorCode, errorMessage, null);
                }
                // Unboxing needs the exact stored type: T of bool requires the parameter to hold a
                // bool, and DBNull.Value makes the cast throw.
                return (T)command.Parameters[paramName].Value;
            }
            //NullReferenceException sometimes comes about when the stored procedure defined on the command doesn't exist.
            //In that case we need to try again.  Only do this once, for obvious reasons.
            catch (NullReferenceException nre)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, nre);

                return ExecuteScalarCore<T>(command, paramName, true);
            }
            catch (InvalidOperationException ex)
            {
                if (inRetry)
                    throw;

                LogRetryDatabaseException(command, ex);

                return ExecuteScalarCore<T>(command, paramName, true);
            }
            catch (VistaDBException dbex)
            {
                if (inRetry)
                    throw new GarvatecDatabaseException(dbex.ErrorId, dbex.Message, dbex);

                RethrowTerminalVistaDBExceptions(command, dbex);

                return ExecuteScalarCore<T>(command, paramName, true);
            }
        }

        //Logs the initial exception that will prompt us to retry the current operation.
        private static void LogRetryDatabaseException(VistaDBCommand command, Exception exception)
        {
            if ((command == null) || (exception == null))
            {
                if (Log.SilentMode == false)
                {
                    Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, "Unknown Retryable Database Error", "A database error occurred but no extended information is available.");
                }
                return;
            }

            try
            {
                string commandDescription = GenerateCommandDescription(command);

                string message;

                if (command.CommandType == CommandType.StoredProcedure)
                {
                    message = String.Format("Retryable Error Calling Database Stored Procedure {0}", command.CommandText);
                }
                else
                {
                    message = "Retryable Error Calling Database Dynamic SQL";
                }

                if (Log.SilentMode == false)
                {
                    Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 2, exception, null, message, commandDescription.ToString());
                }
            }
            catch (Exception ex)
            {
                if (Log.SilentMode == false)
                {
                    Log.WriteMessage(LogMessageSeverity.Error, LogWriteMode.Queued, 2, exception, null, "Unknown Retryable Database Error",
                        "A database error occurred, and a further exception was thrown while attempting to document the problem.\r\nOriginal Exception: {0}\r\nDocumentation Exception: {1}\r\n", exception.Message, ex.Message, exception);
                }
            }
        }

        /// <summary>
        /// Returns normally only when error 455 appears somewhere in the exception chain, and every
        /// caller treats that return as permission for exactly one retry. Any other VistaDB error
        /// is logged in full and rethrown wrapped, so it is never retried.
        /// </summary>
        private void RethrowTerminalVistaDBExceptions(VistaDBCommand command, VistaDBException ex)
        {
            bool recurrenceSituation = false;

            //There are two situations we need to check here - in some cases they'll come in as naked exceptions and in others
            //as inner, so we'll check all exceptions in the chain.
            for (Exception baseEx =ex; baseEx != null; baseEx=baseEx.InnerException)
            {
                // The outer exception and each inner one are tested in turn; the first match stops
                // the walk, and a chain without it goes to the rethrow branch.
                VistaDBException vistaExcepton = baseEx as VistaDBException;
                if ((vistaExcepton != null) && (vistaExcepton.ErrorId == 455))
                {
                    recurrenceSituation = true;
                    break;
                }
            }

            //Special case error 455 - the concurrency status was lost - if we have this then compact the database
            //and let the caller retry.
            if (recurrenceSituation)
            {
                if (Log.SilentMode == false)
                {
                    Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Retryable VistaDB Exception detected (concurrency error)",
                      "While performing a database call a concurrency error was detected.  we'll compact the database and retry it.\r\nCommand: {0}\r\nException: {1}", command.CommandText, ex.Message);
                }
                // A failed compaction is logged and swallowed, so the caller still makes its
                // single retry against the uncompacted file.
                try
                {
                    // The command's own connection is closed first because Compact calls Close to
                    // clear the pool before packing; on the retry ResetCommand reopens it. This
                    // runs inside the caller's GetLock, so the lock requests made by Compact are
                    // nested under it.
                    command.Connection.Close();

                    Compact();
                }
                catch (Exception exCompact)
                {
                    if (Log.SilentMode == false)
                    {
                        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, exCompact, LogCategory, "Unable to repair concurrency error by compacting database",
                            "We were attempting to compact the database to resolve a concurrency error and instead an exception was thrown.  We'll hope for the best.\r\nException: {0}", ex.Message);
                    }
                }
            }
            else //not a concurrency exception - rethrow it
            {
                LogDatabaseException(command, ex);

                throw new GarvatecDatabaseException(ex.ErrorId, ex.Message, ex);
            }
        }
    }
}
