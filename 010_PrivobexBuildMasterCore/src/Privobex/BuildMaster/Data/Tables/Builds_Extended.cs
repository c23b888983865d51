/*
 * Holds one row of the Builds_Extended view. It has every Builds column, plus application,
 * application group and release names, the furthest pipeline stage, and the id, run state, status
 * and date of the latest execution. The class's other partial declaration adds BuildConfiguration,
 * parsed from BuildConfiguration_Xml, and GitCommit, derived from GitCommit_Hash.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the view "Builds_Extended".</summary>
    public sealed partial class Builds_Extended
    {
        public int Build_Id { get; set; }
        public string Build_Number { get; set; }
        public int Build_Sequence { get; set; }
        public int Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? ApplicationGroup_Id { get; set; }
        public int? Release_Id { get; set; }
        public string Release_Number { get; set; }
        public string Release_Name { get; set; }
        public string Pipeline_Name { get; set; }
        public string BuildStatus_Name { get; set; }
        /// <summary>
        /// BuildConfiguration parses this on its first read and caches the result, so a later
        /// change to this XML is not seen until the BuildConfiguration setter replaces the cached
        /// object. Null or unparsable XML gives a new default object.
        /// </summary>
        public string BuildConfiguration_Xml { get; set; }
        public DateTime? CreatedOn_Date { get; set; }
        public string CreatedBy_User_Name { get; set; }
        public DateTime? Rejected_Date { get; set; }
        public string RejectedBy_User_Name { get; set; }
        public string Rejection_Notes { get; set; }
        public string GitRepository_Name { get; set; }
        public string GitBranch_Name { get; set; }
        /// <summary>
        /// A null or zero-length array makes GitCommit null. A 20-byte array, for example, becomes
        /// new GitObjectId(hash).
        /// </summary>
        public byte[] GitCommit_Hash { get; set; }
        public string CIProject_Name { get; set; }
        public string CIBuild_Id { get; set; }
        public string DockerRepository_Name { get; set; }
        public string Furthest_PipelineStage_Name { get; set; }
        /// <summary>
        /// The latest execution fields are all nullable, so a build with no execution can still
        /// fill this row.
        /// </summary>
        public int? Latest_Execution_Id { get; set; }
        public string Latest_Execution_RunState_Code { get; set; }
        public string Latest_Execution_Status_Code { get; set; }
        public DateTime? Latest_Execution_Date { get; set; }
    }
}
