/*
 * Reads a remote repository with its branches and replaces its stored branch list. Reading uses
 * Sets and fills both lists of Outputs.RemoteRepositories_GetRemoteRepository in order, repository
 * rows first and branches second. Its Deconstruct lets callers take the single repository and the
 * branches in one statement. Updating turns the branches into one JSON string through
 * BranchesJson, for both the synchronous and the asynchronous call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.TableTypes;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Outputs.RemoteRepositories_GetRemoteRepository RemoteRepositories_GetRemoteRepository(int? secureResourceId) => Context.Default.RemoteRepositories_GetRemoteRepository(secureResourceId);
    public static void RemoteRepositories_UpdateRemoteRepository(int? secureResourceId, IEnumerable<RemoteRepositoryBranchData> branches) => Context.Default.RemoteRepositories_UpdateRemoteRepository(secureResourceId, branches);
    public static Task RemoteRepositories_UpdateRemoteRepositoryAsync(int? secureResourceId, IEnumerable<RemoteRepositoryBranchData> branches) => Context.Default.RemoteRepositories_UpdateRemoteRepositoryAsync(secureResourceId, branches);

    partial class Outputs
    {
        /// <summary>The repository (one row, or none if it was never read) and its branches.</summary>
        public sealed class RemoteRepositories_GetRemoteRepository
        {
            /// <summary>
            /// Holds zero or one row; Deconstruct reduces it to a single value.
            /// </summary>
            public List<RemoteRepositories> RemoteRepositories { get; init; }
            public List<RemoteRepositoryBranches> RemoteRepositoryBranches { get; init; }

            /// <summary>
            /// Lets callers write var (repo, branches) = result. The repo is the first row, or the
            /// default (null for a class) when the list is empty, while the branch list is handed
            /// over as is.
            /// </summary>
            public void Deconstruct(out RemoteRepositories remoteRepository, out List<RemoteRepositoryBranches> remoteRepositoryBranches)
            {
                remoteRepository = this.RemoteRepositories.FirstOrDefault();
                remoteRepositoryBranches = this.RemoteRepositoryBranches;
            }
        }
    }

    partial class Context
    {
        public Outputs.RemoteRepositories_GetRemoteRepository RemoteRepositories_GetRemoteRepository(int? secureResourceId)
        {
            var sets = this.Sets("RemoteRepositories_GetRemoteRepository", secureResourceId);
            return new Outputs.RemoteRepositories_GetRemoteRepository
            {
                RemoteRepositories = sets.Read<RemoteRepositories>().ToList(),
                RemoteRepositoryBranches = sets.Read<RemoteRepositoryBranches>().ToList()
            };
        }

        /// <summary>These branches replace the stored ones, and the repository is marked as read now.</summary>
        public void RemoteRepositories_UpdateRemoteRepository(int? secureResourceId, IEnumerable<RemoteRepositoryBranchData> branches)
            => this.Call("RemoteRepositories_UpdateRemoteRepository", secureResourceId, BranchesJson(branches));
        /// <summary>
        /// Builds the same JSON as the synchronous update before the call, so both forms send
        /// identical text.
        /// </summary>
        public Task RemoteRepositories_UpdateRemoteRepositoryAsync(int? secureResourceId, IEnumerable<RemoteRepositoryBranchData> branches)
            => this.CallAsync("RemoteRepositories_UpdateRemoteRepository", secureResourceId, BranchesJson(branches));

        /// <summary>
        /// Null branches become an empty array, so the routine receives "[]" and the stored
        /// branches are replaced with none. Each branch keeps only its name and commit hash, and
        /// its pull request indicator is written as its ToString text rather than in its own JSON
        /// form. The JSON keys are the property names as written.
        /// </summary>
        private static string BranchesJson(IEnumerable<RemoteRepositoryBranchData> branches)
            => JsonSerializer.Serialize((branches ?? []).Select(b => new { b.GitBranch_Name, b.GitCommit_Hash, OpenPullRequest_Indicator = b.OpenPullRequest_Indicator.ToString() }));
    }
}
