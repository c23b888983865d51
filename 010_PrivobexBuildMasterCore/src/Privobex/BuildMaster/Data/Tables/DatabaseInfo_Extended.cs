/*
 * Holds one row of the DatabaseInfo_Extended view: the database's name, collation, server version
 * text, recovery model as a number and as text, and two nullable int flags.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "DatabaseInfo_Extended".</summary>
    public sealed partial class DatabaseInfo_Extended
    {
        public string Database_Name { get; set; }
        public string Collation_Name { get; set; }
        public string ServerVersion_Text { get; set; }
        public int RecoveryModel { get; set; }
        public string RecoveryModelDesc_Text { get; set; }
        public int? IsAutoUpdateStatsOn { get; set; }
        public int? IsReadCommittedSnapshotOn { get; set; }
    }
}
