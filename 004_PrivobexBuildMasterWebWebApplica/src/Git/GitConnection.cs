/*
 * Wraps one stored Git repository resource for the web UI and maps Git service names to icon
 * paths. A GitConnection is built from a SecureResources record. Its credential, matching
 * GitService, remote repo info and Ah cache are each resolved lazily on first use. BeginSyncAsync
 * checks the remote first. It then syncs the local copy now or in the background and replaces the
 * cached Ah cache so later reads see the rewritten file. Static factories create connections by
 * resource id, by name, or for every Git resource of an application.
 */
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Git
{
    internal static class GitServiceExtensions
    {
        /// <summary>
        /// Matches the exact service name, case-sensitively, and falls back to a generic Git icon
        /// for any other name, including null.
        /// </summary>
        public static string GetIconUrl(this GitService service) => service.ServiceName switch
        {
            "Azure DevOps" => "/resources/ci/azure-devops_logo.svg",
            "Bitbucket Server" => "/resources/ci/bitbucket-brands.svg",
            "GitHub" => "/resources/ci/github-logo.png",
            "GitLab" => "/resources/ci/gitlab-logo.svg",
            "Gitea" => "/resources/ci/gitea-logo.svg",
            "BitBucket" => "/resources/ci/bitbucket-logo.svg",
            _ => "/resources/ci/git-brands.svg"
        };

    }

    internal sealed class GitConnection
    {
        private readonly Lazy<GitService> serviceLazy;
        /// <summary>
        /// Lookups run at most once per instance, so database or extension changes made after first
        /// access are not seen through the same GitConnection.
        /// </summary>
        private readonly Lazy<Credentials_Extended> credentialInfoLazy;
        /// <summary>
        /// Not readonly because BeginSyncAsync swaps in a fresh Lazy after it rewrites the cache.
        /// </summary>
        private Lazy<GitRepositoryAhCache> ahCacheLazy;
        private readonly Lazy<RemoteGitRepoInfo> remoteRepoInfoLazy;

        public GitConnection(SecureResources resourceInfo)
        {
            this.ResourceInfo = resourceInfo;

            // Returns null when no credential name is set. A "global::" name drops its 8-character
            // prefix and is looked up with no application id, so "global::GitHub-bob" finds
            // "GitHub-bob" among global credentials. Any other name is looked up within the
            // resource's application.
            this.credentialInfoLazy = new Lazy<Credentials_Extended>(() =>
            {
                if (string.IsNullOrEmpty(this.ResourceInfo.Credential_Name))
                    return null;

                if (this.ResourceInfo.Credential_Name.StartsWith("global::"))
                    return BuildMaster.Data.DB.Credentials_GetCredentialByName(this.ResourceInfo.Credential_Name[8..], null);

                return BuildMaster.Data.DB.Credentials_GetCredentialByName(this.ResourceInfo.Credential_Name, this.ResourceInfo.Application_Id);
            });
            // Yields null when no registered service matches the repository's runtime type.
            this.serviceLazy = new Lazy<GitService>(() => GetServiceFromType(this.Repository.GetType()));

            // Only a repository marked SyncLocal has a persisted cache to read. Otherwise an empty
            // cache is used.
            this.ahCacheLazy = new Lazy<GitRepositoryAhCache>(() => this.Repository.SyncLocal ? GitLocalRepo.ReadAhCache(this.ResourceInfo.SecureResource_Id) : new GitRepositoryAhCache());
            this.remoteRepoInfoLazy = new Lazy<RemoteGitRepoInfo>(() => RemoteGitRepoInfo.Load(this.ResourceInfo.SecureResource_Id));
        }

        public GitRepository Repository => (GitRepository)this.ResourceInfo.Resource;
        public SecureResources ResourceInfo { get; }
        public GitService Service => this.serviceLazy.Value;
        public Credentials_Extended CredentialInfo => this.credentialInfoLazy.Value;
        /// <summary>
        /// Unprotects the password of either supported credential kind. Any other kind, or no
        /// credential, gives (null, null).
        /// </summary>
        private (string UserName, string Password) RemoteGitCredentials
        {
            get
            {
                var credentials = this.CredentialInfo?.SecureCredentials;
                if (credentials is Privobex.Extensions.Credentials.UsernamePasswordCredentials upc)
                    return (upc.UserName, AH.Unprotect(upc.Password));

                if (credentials is GitServiceCredentials git)
                    return (git.UserName, AH.Unprotect(git.Password));

                return default;
            }
        }
        public RemoteGitRepoInfo RemoteRepositoryInfo => this.remoteRepoInfoLazy.Value;
        public string ConnectionName => this.ResourceInfo.SecureResource_Name;
        /// <summary>
        /// For example, "global::GitHub-bob" with the GitHub service shows "bob", and
        /// "global::GitHub" shows the stored user name. A non-global name is shown as is, but only
        /// once its credential yields a user name.
        /// </summary>
        public string CredentialDisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(this.ResourceInfo.Credential_Name))
                    return "(anonymous)";

                var credentials = this.RemoteGitCredentials;
                if (credentials.UserName == null)
                {
                    // maybe legacy, or just unable to get the value
                    return "(unknown)";
                }

                if (!this.ResourceInfo.Credential_Name.StartsWith("global::"))
                    return this.ResourceInfo.Credential_Name;

                var service = this.Service;
                if (service == null)
                    return credentials.UserName ?? "(anonymous)";

                var globalCredentialNameWithoutPrefix = this.ResourceInfo.Credential_Name["global::".Length..];
                if (globalCredentialNameWithoutPrefix == service.ServiceName)
                    return credentials.UserName ?? "(anonymous)";

                var prefixToTrim = service.ServiceName + "-";
                if (!globalCredentialNameWithoutPrefix.StartsWith(prefixToTrim))
                    return globalCredentialNameWithoutPrefix;

                return globalCredentialNameWithoutPrefix[prefixToTrim.Length..];
            }
        }
        public GitRepositoryAhCache AhCache => this.ahCacheLazy.Value;

        /// <summary>
        /// Uses the current request's cancellation token, or none when there is no current context.
        /// </summary>
        public ValueTask<GitLocalRepo> GetLocalRepositoryAsync() => GetLocalRepositoryAsync(AhHttpContext.Current?.CancellationToken ?? default);
        public ValueTask<GitLocalRepo> GetLocalRepositoryAsync(CancellationToken cancellationToken = default)
        {
            return GitLocalRepo.OpenAsync(this.ResourceInfo, cancellationToken);
        }

        /// <summary>
        /// The local repo is disposed when enumeration ends or is abandoned. Branches are reported
        /// relative to the cached default branch.
        /// </summary>
        public async IAsyncEnumerable<GitBranchInfo> GetBranchesAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var repo = await this.GetLocalRepositoryAsync(cancellationToken).ConfigureAwait(false);

            foreach (var b in repo.GetBranches(this.AhCache.DefaultBranch))
                yield return b;
        }

        public async Task BeginSyncAsync(bool waitForCompletion = false, CancellationToken cancellationToken = default)
        {
            // this needs to happen regardless, because it verifies that the repo can be accessed, at the least

            IGitRepositoryInfo info;
            try
            {
                info = await this.Repository
                    .GetRepositoryInfoAsync(new CredentialResolutionContext(this.ResourceInfo.Application_Id, null), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Records the failure in the cache so the UI can show RemoteError with the
                // message. The Lazy is then reset so the next AhCache read picks up this entry,
                // and no sync is attempted.
                await GitLocalRepo.WriteAhCacheAsync(
                    this.ResourceInfo,
                    new GitRepositoryAhCache()
                    {
                        ConnectionStatus = GitConnectionStatus.RemoteError,
                        ConnectionMessage = ex.Message
                    },
                    cancellationToken
                )
                .ConfigureAwait(false);
                this.ahCacheLazy = new Lazy<GitRepositoryAhCache>(() => GitLocalRepo.ReadAhCache(this.ResourceInfo.SecureResource_Id));
                return;
            }

            // Only the awaited path resets the cache. A queued background sync leaves this
            // instance's AhCache as it was.
            if (waitForCompletion)
            {
                await InternalSyncAsync(cancellationToken).ConfigureAwait(false);
                this.ahCacheLazy = new Lazy<GitRepositoryAhCache>(() => GitLocalRepo.ReadAhCache(this.ResourceInfo.SecureResource_Id));
            }
            else
            {
                AhHostingEnvironment.QueueBackgroundWorkItem(InternalSyncAsync);
            }

            async Task InternalSyncAsync(CancellationToken cancellationToken)
            {
                // Only GitServiceCredentials carry the certificate flag. Plain username/password
                // credentials always verify certificates.
                bool ignoreCert = (this.CredentialInfo?.SecureCredentials as GitServiceCredentials)?.IgnoreCertificateCheck ?? false;

                var (userName, password) = this.RemoteGitCredentials;

                await GitLocalRepo.PerformSyncAsync(this.ResourceInfo, info, userName, password, ignoreCert, cancellationToken).ConfigureAwait(false);

                // After the first successful sync, the resource is re-saved under its existing id
                // and name with SyncLocal set, so later connections read the local cache.
                if (!this.Repository.SyncLocal)
                {
                    this.Repository.SyncLocal = true;
                    await DB.SecureResources_CreateOrUpdateSecureResourceAsync(
                        this.ResourceInfo.SecureResource_Name,
                        this.ResourceInfo.SecureResource_Description,
                        this.ResourceInfo.Application_Id,
                        "R",
                        Persistence.SerializeToPersistedObjectXml(this.Repository),
                        this.ResourceInfo.Credential_Name,
                        this.ResourceInfo.SecureResource_Id
                    ).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Must run while a current AhHttpContext exists, because its cancellation token is read
        /// directly.
        /// </summary>
        public Task WriteAhCacheAsync(GitRepositoryAhCache ahcache)
        {
            return GitLocalRepo.WriteAhCacheAsync(
                this.ResourceInfo,
                ahcache,
                AhHttpContext.Current.CancellationToken
            );
        }

        public (string Path, Exception Error, bool Right) GetLocalRepositoryStatus()
        {
            return GitLocalRepo.GetRepositoryStatus(this.ResourceInfo.SecureResource_Id);
        }

        /// <summary>
        /// Throws when the id is unknown, whereas FromSecureResourceName returns null for an
        /// unknown name.
        /// </summary>
        public static GitConnection FromSecureResourceId(int resourceId)
        {
            var resInfo = DB.SecureResources_GetSecureResource(resourceId)
                ?? throw new ArgumentOutOfRangeException(nameof(resourceId), "Resource ID=" + resourceId + " not found");
            return new GitConnection(resInfo);
        }
        public static GitConnection FromSecureResourceName(ApplicationId applicationId, string resourceName)
        {
            var resInfo = DB.SecureResources_GetSecureResourceByName(resourceName, applicationId, "R");
            return resInfo is null ? null : new GitConnection(resInfo);
        }
        /// <summary>
        /// Keeps only resources whose stored configuration deserializes to GitRepository or a
        /// subclass.
        /// </summary>
        public static IEnumerable<GitConnection> GetConnections(ApplicationId applicationId) => DB.SecureResources_GetSecureResources(applicationId.Id)
            .Where(info => Persistence.IsTypeOrSubclass<GitRepository>(info.Configuration_Xml))
            .Select(info => new GitConnection(info));

        /// <summary>
        /// Returns the first registered service whose credential or repository type equals the
        /// given type, or null if none does.
        /// </summary>
        public static GitService GetServiceFromType(Type credentialOrResourceType) => ExtensionsManager.GetGitServices()
            .FirstOrDefault(a => a.CredentialType == credentialOrResourceType || a.RepositoryType == credentialOrResourceType);
    }
}
