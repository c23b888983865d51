/*
 * Keeps the record of agent connections. A connection is created for an endpoint, and its id is
 * then used to update its status, time and message. All open connections can also be closed at
 * once. The static DB methods forward to Context.Default, whose methods pass their arguments in
 * order to stored procedures.
 */
using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    /// <summary>
    /// The returned id is nullable, so a caller must handle null before passing it to
    /// AgentConnections_UpdateConnection, which takes a plain int.
    /// </summary>
    public static int? AgentConnections_CreateConnection(string endPoint) => Context.Default.AgentConnections_CreateConnection(endPoint);
    public static void AgentConnections_UpdateConnection(int agentConnectionId, DateTime updatedDate, string connectionStatusCode, string message)
        => Context.Default.AgentConnections_UpdateConnection(agentConnectionId, updatedDate, connectionStatusCode, message);
    public static Task AgentConnections_DeactivateAllAsync() => Context.Default.AgentConnections_DeactivateAllAsync();

    partial class Context
    {
        /// <summary>Records a new agent connection (status C) and returns its id.</summary>
        public int? AgentConnections_CreateConnection(string endPoint) => this.Scalar<int?>("AgentConnections_CreateConnection", endPoint);
        public void AgentConnections_UpdateConnection(int agentConnectionId, DateTime updatedDate, string connectionStatusCode, string message)
            => this.Call("AgentConnections_UpdateConnection", agentConnectionId, updatedDate, connectionStatusCode, message);
        /// <summary>Marks every connection still open as disconnected (D).</summary>
        public Task AgentConnections_DeactivateAllAsync() => this.CallAsync("AgentConnections_DeactivateAll");
    }
}
