using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.Git
{
    /// <summary>
    /// A git repository reached as a secure resource.
    /// </summary>
    public abstract class GitRepository : SecureResource
    {
        /// <summary>
        /// The server keeps a local clone of the repository and fetches into it.
        /// </summary>
        [Persistent]
        public bool SyncLocal { get; set; }

        /// <summary>
        /// The URL to clone from, with the page to browse it at and its default branch where the host tells them.
        /// </summary>
        public abstract ValueTask<IGitRepositoryInfo> GetRepositoryInfoAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default);

        /// <summary>
        /// The branches of the remote repository, read over http(s) with the resource's credentials.
        /// </summary>
        public async IAsyncEnumerable<GitRemoteBranch> GetRemoteBranchesAsync(ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var info = await this.GetRepositoryInfoAsync(context, cancellationToken).ConfigureAwait(false);
            var (userName, password, ignoreCertificateErrors) = this.GetCredentials(context) switch
            {
                GitServiceCredentials g => (g.UserName, AH.Unprotect(g.Password), g.IgnoreCertificateCheck),
                Extensions.Credentials.UsernamePasswordCredentials u => (u.UserName, AH.Unprotect(u.Password), false),
                _ => (null, null, false)
            };

            var refs = await GitRemoteRefs.ReadAsync(info.RepositoryUrl, userName, password, ignoreCertificateErrors, cancellationToken).ConfigureAwait(false);
            foreach (var branch in refs.Branches)
                yield return branch;
        }
    }

    /// <summary>
    /// A repository on a git hosting service, named by its namespace (owner, organization, project...) and name.
    /// </summary>
    public abstract class GitServiceRepository : GitRepository
    {
        [Persistent]
        public string Namespace { get; set; }
        [Persistent]
        public string RepositoryName { get; set; }

        /// <summary>
        /// The repository's pull requests; the closed ones too with <paramref name="includeClosed"/>.
        /// </summary>
        public abstract IAsyncEnumerable<GitPullRequest> GetPullRequestsAsync(ICredentialResolutionContext context, bool includeClosed, CancellationToken cancellationToken = default);
    }
}
