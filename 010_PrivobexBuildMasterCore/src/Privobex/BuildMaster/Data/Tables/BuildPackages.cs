/*
 * Mirrors the BuildPackages columns: a package by name, source, version and type code, attached to
 * a build.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildPackages".</summary>
    public sealed partial class BuildPackages
    {
        public int Package_Id { get; set; }
        public int Build_Id { get; set; }
        public string Package_Name { get; set; }
        public string PackageSource_Name { get; set; }
        /// <summary>
        /// Version kept as text; nothing in this class parses or compares it.
        /// </summary>
        public string Version_Text { get; set; }
        public string PackageType_Code { get; set; }
        public int? AddedToBuildIn_Execution_Id { get; set; }
        public DateTime Created_Date { get; set; }
        public YNIndicator Active_Indicator { get; set; }
    }
}
