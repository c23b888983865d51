/*
 * Carries one row of NamedUsers: a user name, last access date and an Active_Indicator.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "NamedUsers".</summary>
    public sealed partial class NamedUsers
    {
        public string User_Name { get; set; }
        public DateTime LastAccessed_Date { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}
