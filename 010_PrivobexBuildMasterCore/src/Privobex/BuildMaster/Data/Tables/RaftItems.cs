/*
 * Holds one raft item's columns as settable properties; the item's content is carried as raw bytes
 * in Content_Bytes, and Deleted_Indicator marks deletion as a value on the row.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RaftItems".</summary>
    public sealed partial class RaftItems
    {
        public int RaftItem_Id { get; set; }
        public int Raft_Id { get; set; }
        /// <summary>
        /// Nullable, so an item can carry no application id.
        /// </summary>
        public int? Application_Id { get; set; }
        public int RaftItemType_Code { get; set; }
        public string RaftItem_Name { get; set; }
        public byte[] Content_Bytes { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
        public YNIndicator Deleted_Indicator { get; set; }
    }
}
