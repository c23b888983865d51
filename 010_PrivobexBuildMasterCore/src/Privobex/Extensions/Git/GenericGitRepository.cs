using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.Git
{
    /// <summary>
    /// A git repository on any host, reached by its remote URL (with username and password credentials, if any).
    /// </summary>
    [DisplayName("Git Repository")]
    public sealed class GenericGitRepository : GitRepository
    {
        [Persistent]
        public string RepositoryUrl { get; set; }

        public override System.Collections.Generic.IReadOnlyCollection<System.Type> CompatibleCredentials => [typeof(UsernamePasswordCredentials)];

        public override RichDescription GetDescription() => new("Git repository at ", new Hilite(this.RepositoryUrl));

        /// <summary>
        /// Only the URL is known; the default branch is found once the repository is fetched.
        /// </summary>
        public override ValueTask<IGitRepositoryInfo> GetRepositoryInfoAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default)
            => ValueTask.FromResult<IGitRepositoryInfo>(new GitRepositoryInfo(this.RepositoryUrl));
    }
}
