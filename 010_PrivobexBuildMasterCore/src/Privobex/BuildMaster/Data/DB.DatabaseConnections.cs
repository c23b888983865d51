/*
 * Database connection records: look up one, list them optionally scoped to an application, create
 * or update, and delete. Static DB methods forward to Context.Default, and each Context method
 * runs one procedure. The create-or-update call returns the id, so a caller can use the same
 * method for both paths and keep the result.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// Forwards the id, possibly null, to the Context lookup.
    /// </summary>
    public static DatabaseConnections_Extended DatabaseConnections_GetConnection(int? databaseConnectionId) => Context.Default.DatabaseConnections_GetConnection(databaseConnectionId);
    /// <summary>
    /// A null applicationId is the default and asks for every connection.
    /// </summary>
    public static List<DatabaseConnections_Extended> DatabaseConnections_GetConnections(int? applicationId = null) => Context.Default.DatabaseConnections_GetConnections(applicationId);
    /// <summary>
    /// A null databaseConnectionId creates; the returned id is the new or existing connection.
    /// </summary>
    public static int? DatabaseConnections_CreateOrUpdateConnection(string connectionName, string description, string configuration, int? serverId, int? applicationId, int? environmentId, YNIndicator? restrictEnvironment, int? databaseConnectionId)
        => Context.Default.DatabaseConnections_CreateOrUpdateConnection(connectionName, description, configuration, serverId, applicationId, environmentId, restrictEnvironment, databaseConnectionId);
    /// <summary>
    /// Forwards the id unchanged.
    /// </summary>
    public static void DatabaseConnections_DeleteConnection(int? databaseConnectionId) => Context.Default.DatabaseConnections_DeleteConnection(databaseConnectionId);

    partial class Context
    {
        /// <summary>
        /// Default value when no connection has that id.
        /// </summary>
        public DatabaseConnections_Extended DatabaseConnections_GetConnection(int? databaseConnectionId) => this.Rows<DatabaseConnections_Extended>("DatabaseConnections_GetConnection", databaseConnectionId).FirstOrDefault();
        /// <summary>Every connection, or those an application can use (its own and the global ones).</summary>
        public List<DatabaseConnections_Extended> DatabaseConnections_GetConnections(int? applicationId = null) => this.Rows<DatabaseConnections_Extended>("DatabaseConnections_GetConnections", applicationId);
        /// <summary>A new connection when no id is given; returns its id.</summary>
        public int? DatabaseConnections_CreateOrUpdateConnection(string connectionName, string description, string configuration, int? serverId, int? applicationId, int? environmentId, YNIndicator? restrictEnvironment, int? databaseConnectionId)
            => this.Scalar<int?>("DatabaseConnections_CreateOrUpdateConnection", connectionName, description, configuration, serverId, applicationId, environmentId, restrictEnvironment, databaseConnectionId);
        /// <summary>
        /// Returns nothing, so a caller gets no sign of whether a connection was removed.
        /// </summary>
        public void DatabaseConnections_DeleteConnection(int? databaseConnectionId) => this.Call("DatabaseConnections_DeleteConnection", databaseConnectionId);
    }
}
