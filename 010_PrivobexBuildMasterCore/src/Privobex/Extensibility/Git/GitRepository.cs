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
    }
}
