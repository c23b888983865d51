/*
 * Lists, registers and coordinates cluster nodes. Registration and endpoint changes go through
 * Call, listing through Rows or RowsAsync, and the primary claim through ScalarAsync, which
 * returns a nullable bool. Each static DB method only forwards to Context.Default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<ClusterNodes_Extended> ClusterNodes_GetNodes(string nodeTypeCode = null) => Context.Default.ClusterNodes_GetNodes(nodeTypeCode);
    public static Task<List<ClusterNodes_Extended>> ClusterNodes_GetNodesAsync(string nodeTypeCode = null) => Context.Default.ClusterNodes_GetNodesAsync(nodeTypeCode);
    /// <summary>
    /// The node is identified by name here, while the endpoint setter and the primary claim take
    /// its numeric id.
    /// </summary>
    public static void ClusterNodes_CreateOrUpdate(string nodeName, string nodeTypeCode, string nodeConfiguration) => Context.Default.ClusterNodes_CreateOrUpdate(nodeName, nodeTypeCode, nodeConfiguration);
    /// <summary>
    /// clusterNodeId is the numeric id, which can be read from a ClusterNodes_GetNodes row for the
    /// name registered through ClusterNodes_CreateOrUpdate.
    /// </summary>
    public static void ClusterNodes_SetMessengerEndpoint(int clusterNodeId, string messengerEndpointAddress) => Context.Default.ClusterNodes_SetMessengerEndpoint(clusterNodeId, messengerEndpointAddress);
    /// <summary>
    /// The result is bool? from ScalarAsync, so a caller has to handle null as well as true and
    /// false.
    /// </summary>
    public static Task<bool?> ClusterNodes_ClaimPrimaryAsync(int clusterNodeId) => Context.Default.ClusterNodes_ClaimPrimaryAsync(clusterNodeId);

    partial class Context
    {
        /// <summary>All nodes, or those of the type given (W web, S service).</summary>
        public List<ClusterNodes_Extended> ClusterNodes_GetNodes(string nodeTypeCode = null) => this.Rows<ClusterNodes_Extended>("ClusterNodes_GetNodes", nodeTypeCode);
        public Task<List<ClusterNodes_Extended>> ClusterNodes_GetNodesAsync(string nodeTypeCode = null) => this.RowsAsync<ClusterNodes_Extended>("ClusterNodes_GetNodes", nodeTypeCode);
        /// <summary>Registers the node, or updates its configuration and marks it updated now.</summary>
        public void ClusterNodes_CreateOrUpdate(string nodeName, string nodeTypeCode, string nodeConfiguration) => this.Call("ClusterNodes_CreateOrUpdate", nodeName, nodeTypeCode, nodeConfiguration);
        /// <summary>
        /// Sync only; this file defines no async endpoint setter.
        /// </summary>
        public void ClusterNodes_SetMessengerEndpoint(int clusterNodeId, string messengerEndpointAddress) => this.Call("ClusterNodes_SetMessengerEndpoint", clusterNodeId, messengerEndpointAddress);
        /// <summary>Makes the service node primary unless another live service node is; true when it is primary.</summary>
        public Task<bool?> ClusterNodes_ClaimPrimaryAsync(int clusterNodeId) => this.ScalarAsync<bool?>("ClusterNodes_ClaimPrimary", clusterNodeId);
    }
}
