/*
 * Records, for a secure resource, a Git branch name and its commit hash as raw bytes.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>A row of the table "RemoteRepositoryBranches".</summary>
    public sealed partial class RemoteRepositoryBranches
    {
        public int SecureResource_Id { get; set; }
        public string GitBranch_Name { get; set; }
        public byte[] GitCommit_Hash { get; set; }
    }
}
