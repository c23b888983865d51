using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Web.WebApplication
{
    /// <summary>
    /// Wraps a secure resource holding a Docker repository, as <see cref="CIServerConnection"/> does for CI projects.
    /// </summary>
    internal sealed class DockerRepositoryConnection
    {
        public DockerRepositoryConnection(SecureResources resourceInfo)
        {
            this.ResourceInfo = resourceInfo;
            this.DockerRepository = (DockerRepository)resourceInfo.Resource;
        }

        public SecureResources ResourceInfo { get; }
        public DockerRepository DockerRepository { get; }
        public string ConnectionName => this.ResourceInfo.SecureResource_Name;
        /// <summary>
        /// The repository's full name, resolved with the resource's application; null when the resource names none.
        /// </summary>
        public string Repository => this.DockerRepository.GetRepository(new CredentialResolutionContext(this.ResourceInfo.Application_Id, null));
        /// <summary>
        /// The ProGet server (its URL and login) of a ProGet repository; null for other repositories or when its credentials are missing.
        /// </summary>
        public ProGetServiceCredentials ProGetService => this.DockerRepository is ProGetDockerRepository
            ? this.DockerRepository.GetCredentials(new CredentialResolutionContext(this.ResourceInfo.Application_Id, null)) as ProGetServiceCredentials
            : null;
        /// <summary>
        /// The build containers pushed through this resource.
        /// </summary>
        public IEnumerable<BuildContainers> AttachedContainers => DB.Containers_GetContainers(this.ResourceInfo.Application_Id)
            .Where(c => string.Equals(c.SecureResource_Name, this.ConnectionName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The application's resources (its own and the global ones) whose stored configuration is a Docker repository.
        /// </summary>
        public static IEnumerable<DockerRepositoryConnection> GetConnections(ApplicationId applicationId) => DB.SecureResources_GetSecureResources(applicationId.Id)
            .Where(info => Persistence.IsTypeOrSubclass<DockerRepository>(info.Configuration_Xml))
            .Select(info => new DockerRepositoryConnection(info));

        /// <summary>
        /// The Docker repository resource of that name that the application can use; null when there is none.
        /// </summary>
        public static DockerRepositoryConnection FromSecureResourceName(ApplicationId applicationId, string resourceName)
        {
            var resInfo = DB.SecureResources_GetSecureResourceByName(resourceName, applicationId);
            return resInfo is not null && Persistence.IsTypeOrSubclass<DockerRepository>(resInfo.Configuration_Xml) ? new DockerRepositoryConnection(resInfo) : null;
        }

        /// <summary>
        /// The first <paramref name="length"/> digits of an image digest's hash ("sha256:4f2a..." gives "4f2a..."); null for no digest.
        /// </summary>
        public static string ToHashString(string digest, int length)
        {
            if (string.IsNullOrEmpty(digest))
                return null;

            var hash = digest[(digest.IndexOf(':') + 1)..];
            return hash.Length > length ? hash[..length] : hash;
        }
    }
}
