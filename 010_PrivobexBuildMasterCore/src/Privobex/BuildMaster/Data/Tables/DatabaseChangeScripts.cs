/*
 * Holds one row of the DatabaseChangeScripts table. Each row is a change script of an application
 * with an optional release, and holds its id and GUID, name, text, group, a YNIndicator active
 * flag, and last-modified date and user.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "DatabaseChangeScripts".</summary>
    public sealed partial class DatabaseChangeScripts
    {
        public int Script_Id { get; set; }
        /// <summary>
        /// Each row carries both this GUID and the int Script_Id.
        /// </summary>
        public Guid Script_Guid { get; set; }
        public int Application_Id { get; set; }
        public int? Release_Id { get; set; }
        public string Script_Name { get; set; }
        public string Script_Text { get; set; }
        public string Group_Name { get; set; }
        public YNIndicator Active_Indicator { get; set; }
        public DateTime ModifiedOn_Date { get; set; }
        public string ModifiedBy_User_Name { get; set; }
    }
}
