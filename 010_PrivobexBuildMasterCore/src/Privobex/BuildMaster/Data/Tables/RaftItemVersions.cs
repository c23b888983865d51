/*
 * Carries one row of RaftItemVersions: a numbered version of an item with raw byte content and who
 * modified it when.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RaftItemVersions".</summary>
    public sealed partial class RaftItemVersions
    {
        public int RaftItem_Id { get; set; }
        public int Version_Number { get; set; }
        public byte[] Content_Bytes { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}
