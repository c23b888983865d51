/*
 * Mirrors the BuildArtifacts columns: an artifact name and path under a build, with when and in
 * which execution it was added.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "BuildArtifacts".</summary>
    public sealed partial class BuildArtifacts
    {
        public int Build_Id { get; set; }
        public string Artifact_Name { get; set; }
        public int? Deployable_Id { get; set; }
        public string Artifact_Path { get; set; }
        public int? AddedToBuildIn_Execution_Id { get; set; }
        public DateTime Created_Date { get; set; }
    }
}
