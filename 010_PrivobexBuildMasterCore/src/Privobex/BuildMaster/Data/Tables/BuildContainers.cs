/*
 * Mirrors the BuildContainers columns: a container image reference, by repository, tag and digest,
 * attached to a build.
 */
using System;
using Privobex.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildContainers".</summary>
    public sealed partial class BuildContainers
    {
        public int Container_Id { get; set; }
        public int Build_Id { get; set; }
        public string Repository_Name { get; set; }
        public string SecureResource_Name { get; set; }
        public string Tag_Name { get; set; }
        /// <summary>
        /// A plain string; nothing in this class checks its format.
        /// </summary>
        public string Image_Digest { get; set; }
        public int? AddedToBuildIn_Execution_Id { get; set; }
        public DateTime Created_Date { get; set; }
        /// <summary>
        /// A YNIndicator, as on BuildPackages.
        /// </summary>
        public YNIndicator Active_Indicator { get; set; }
    }
}
