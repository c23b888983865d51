namespace Privobex.BuildMaster.Data.TableTypes
{
    /// <summary>A raft item that raft analysis found, as passed to Rafts_RecordDiscoveredItems.</summary>
    public sealed class DiscoveredRaftItemEntry
    {
        public int Raft_Id { get; set; }
        public int Application_Id { get; set; }
        public int RaftItemType_Code { get; set; }
        public string RaftItem_Name { get; set; }
        public string DisplayName_Text { get; set; }
        public string Description_Text { get; set; }
    }
}
