/*
 * Holds one row of the CIServerBuilds_Extended view: the CIServerBuilds columns plus the secure
 * resource name, application id and name, and build details. Those details are the build's id,
 * number, release, status, creation date and latest execution status.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "CIServerBuilds_Extended".</summary>
    public sealed partial class CIServerBuilds_Extended
    {
        public int SecureResource_Id { get; set; }
        public string SecureResource_Name { get; set; }
        public int? Application_Id { get; set; }
        public string Scope_Text { get; set; }
        public string CIBuild_Id { get; set; }
        public string CIBuild_Number { get; set; }
        public string CIBuild_Url { get; set; }
        public DateTime? CIBuild_Date { get; set; }
        public string Status_Text { get; set; }
        public int? LastImported_Build_Id { get; set; }
        public string Application_Name { get; set; }
        /// <summary>
        /// Build_Id is a separate column from LastImported_Build_Id, and this class does not relate
        /// the two.
        /// </summary>
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string BuildStatus_Name { get; set; }
        public DateTime? CreatedOn_Date { get; set; }
        public string Latest_Execution_Status_Code { get; set; }
    }
}
