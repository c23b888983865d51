using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    /// <summary>Watches the branches of a git repository for new commits.</summary>
    [DisplayName("Git Repository Monitor")]
    [Description("Detects new commits in the branches of a Git repository.")]
    public sealed class GitRepositoryMonitor : ResourceMonitor
    {
        public override Type ResourceType => typeof(GitRepository);

        /// <summary>The branches watched, as names where * matches anything; none for every branch.</summary>
        [Persistent]
        public string[] Branches { get; set; }
        /// <summary>
        /// The repository settings a monitor of an earlier version kept itself (before it watched a git
        /// repository resource); such a monitor has no resource and can only be shown.
        /// </summary>
        [Persistent]
        public string LegacyProperties { get; private set; }

        /// <summary>
        /// The commit of each watched branch. A stored monitor reads the branches as the service last
        /// fetched them from the repository; otherwise they are fetched here.
        /// </summary>
        public override async Task<IReadOnlyDictionary<string, ResourceMonitorState>> GetCurrentStatesAsync(IResourceMonitorContext context, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(context);
            var states = new Dictionary<string, ResourceMonitorState>();
            if (context is BuildMasterResourceMonitorContext { Model.ResourceInfo: { } resourceInfo })
            {
                var (_, branches) = DB.RemoteRepositories_GetRemoteRepository(resourceInfo.SecureResource_Id);
                foreach (var branch in branches.Where(b => b.GitCommit_Hash != null && this.MatchesFilter(b.GitBranch_Name)))
                    states[branch.GitBranch_Name] = new GitBranchState { Hash = new GitObjectId(branch.GitCommit_Hash).ToString() };
            }
            else if (context.Resource is GitRepository repository)
            {
                await foreach (var branch in repository.GetRemoteBranchesAsync(context, cancellationToken).ConfigureAwait(false))
                {
                    if (this.MatchesFilter(branch.Name))
                        states[branch.Name] = new GitBranchState { Hash = branch.Target.ToString() };
                }
            }

            return states;
        }

        /// <summary>True when the branch is one of <see cref="Branches"/> (ignoring case), or when none are set.</summary>
        public bool MatchesFilter(string branch)
        {
            if (this.Branches == null || this.Branches.All(string.IsNullOrWhiteSpace))
                return true;

            return this.Branches.Any(b => !string.IsNullOrWhiteSpace(b) && Regex.IsMatch(branch ?? string.Empty, "^" + Regex.Escape(b.Trim()).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }
    }
}
