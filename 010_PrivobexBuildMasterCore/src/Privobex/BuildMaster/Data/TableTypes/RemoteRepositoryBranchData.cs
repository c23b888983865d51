using Privobex.Data;

namespace Privobex.BuildMaster.Data.TableTypes
{
    /// <summary>A branch of a remote repository, as passed to RemoteRepositories_UpdateRemoteRepository.</summary>
    public sealed class RemoteRepositoryBranchData
    {
        public string GitBranch_Name { get; set; }
        public byte[] GitCommit_Hash { get; set; }
        public YNIndicator OpenPullRequest_Indicator { get; set; }
    }
}
