using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Task<int?> NodeMessages_PurgeMessagesAsync(DateTime olderThanDate) => Context.Default.NodeMessages_PurgeMessagesAsync(olderThanDate);
    public static Task<List<NodeMessages>> NodeMessages_TakeMessagesAsync(int clusterNodeId) => Context.Default.NodeMessages_TakeMessagesAsync(clusterNodeId);

    partial class Context
    {
        /// <summary>Deletes the messages received before the (UTC) date; returns how many.</summary>
        public Task<int?> NodeMessages_PurgeMessagesAsync(DateTime olderThanDate)
            => this.ScalarAsync<int?>("NodeMessages_PurgeMessages", olderThanDate);
        /// <summary>Deletes and returns the messages sent to the node, oldest first.</summary>
        public Task<List<NodeMessages>> NodeMessages_TakeMessagesAsync(int clusterNodeId)
            => this.RowsAsync<NodeMessages>("NodeMessages_TakeMessages", clusterNodeId);
    }
}
