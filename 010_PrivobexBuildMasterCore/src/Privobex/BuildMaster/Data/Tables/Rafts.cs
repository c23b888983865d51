/*
 * Holds one raft's id, name, configuration text and optional environment id as settable
 * properties.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "Rafts".</summary>
    public sealed partial class Rafts
    {
        public int Raft_Id { get; set; }
        public string Raft_Name { get; set; }
        public string Raft_Configuration { get; set; }
        public int? Environment_Id { get; set; }
    }
}
