/*
 * Reads, creates, updates and deletes rafts and records discovered raft items. The static DB
 * methods forward to Context.Default, and the Context methods pass their arguments to named
 * routines. Lists are read with Rows or RowsAsync and a single raft is taken as the first row. The
 * create-or-update call returns its id as a scalar, and the discovered items travel as one JSON
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.TableTypes;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Tables.Rafts> Rafts_GetRafts() => Context.Default.Rafts_GetRafts();
    public static Task<List<Tables.Rafts>> Rafts_GetRaftsAsync() => Context.Default.Rafts_GetRaftsAsync();
    public static Tables.Rafts Rafts_GetRaft(int? raftId, string raftName = null) => Context.Default.Rafts_GetRaft(raftId, raftName);
    /// <summary>
    /// Passing an id updates that raft; the optional environment and configuration go through as
    /// null when left out.
    /// </summary>
    public static int? Rafts_CreateOrUpdateRaft(string raftName, int? environmentId = null, string raftConfiguration = null, int? raftId = null) => Context.Default.Rafts_CreateOrUpdateRaft(raftName, environmentId, raftConfiguration, raftId);
    public static void Rafts_DeleteRaft(int? raftId) => Context.Default.Rafts_DeleteRaft(raftId);
    public static void Rafts_DeleteRaftItemVersion(int? raftItemId, int versionNumber) => Context.Default.Rafts_DeleteRaftItemVersion(raftItemId, versionNumber);
    /// <summary>
    /// The items are serialized to one JSON array before the call. A null sequence becomes the
    /// empty array "[]", so the recorded items are replaced with none.
    /// </summary>
    public static Task Rafts_RecordDiscoveredItemsAsync(IEnumerable<DiscoveredRaftItemEntry> items) => Context.Default.Rafts_RecordDiscoveredItemsAsync(items);

    partial class Context
    {
        /// <summary>The Default raft first, then by name.</summary>
        public List<Tables.Rafts> Rafts_GetRafts() => this.Rows<Tables.Rafts>("Rafts_GetRafts");
        /// <summary>
        /// Calls the same routine as the synchronous list, so the order described above holds here
        /// too.
        /// </summary>
        public Task<List<Tables.Rafts>> Rafts_GetRaftsAsync() => this.RowsAsync<Tables.Rafts>("Rafts_GetRafts");
        /// <summary>By id, or by name (any case) when no id is given.</summary>
        public Tables.Rafts Rafts_GetRaft(int? raftId, string raftName = null) => this.Rows<Tables.Rafts>("Rafts_GetRaft", raftId, raftName).FirstOrDefault();
        /// <summary>A new raft when no id is given; returns its id. A duplicate name is refused by the unique key.</summary>
        public int? Rafts_CreateOrUpdateRaft(string raftName, int? environmentId = null, string raftConfiguration = null, int? raftId = null)
            => this.Scalar<int?>("Rafts_CreateOrUpdateRaft", raftName, environmentId, raftConfiguration, raftId);
        public void Rafts_DeleteRaft(int? raftId) => this.Call("Rafts_DeleteRaft", raftId);
        /// <summary>
        /// Deletes just one numbered version of an item, identified by item id and version number.
        /// </summary>
        public void Rafts_DeleteRaftItemVersion(int? raftItemId, int versionNumber) => this.Call("Rafts_DeleteRaftItemVersion", raftItemId, versionNumber);
        /// <summary>Replaces the recorded items with these.</summary>
        public Task Rafts_RecordDiscoveredItemsAsync(IEnumerable<DiscoveredRaftItemEntry> items) => this.CallAsync("Rafts_RecordDiscoveredItems", JsonSerializer.Serialize(items ?? []));
    }
}
