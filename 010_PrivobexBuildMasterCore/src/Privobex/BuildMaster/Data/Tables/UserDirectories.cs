/*
 * Holds one user directory's name, configuration text, an optional order sequence and a Y/N
 * enabled indicator.
 */
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "UserDirectories".</summary>
    public sealed partial class UserDirectories
    {
        public int UserDirectory_Id { get; set; }
        public string UserDirectory_Name { get; set; }
        public string UserDirectory_Configuration { get; set; }
        public int? Order_Sequence { get; set; }
        public YNIndicator Enabled_Indicator { get; set; }
    }
}
