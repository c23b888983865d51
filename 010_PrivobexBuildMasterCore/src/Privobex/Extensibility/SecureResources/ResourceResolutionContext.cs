using Privobex.BuildMaster;
using Privobex.Extensibility.Credentials;

namespace Privobex.Extensibility.SecureResources
{
    /// <summary>
    /// Where a resource name is looked up; the resource's credentials are looked up in the same place.
    /// </summary>
    public interface IResourceResolutionContext : ICredentialResolutionContext
    {
    }

    public sealed class ResourceResolutionContext : IResourceResolutionContext
    {
        /// <summary>
        /// Global resources only.
        /// </summary>
        public static readonly ResourceResolutionContext None = new((int?)null);

        public ResourceResolutionContext(int? applicationId, int? environmentId = null)
        {
            this.ApplicationId = applicationId;
            this.EnvironmentId = environmentId;
        }
        public ResourceResolutionContext(ApplicationId applicationId, int? environmentId = null) : this((int?)applicationId, environmentId)
        {
        }

        public int? ApplicationId { get; }
        public int? EnvironmentId { get; }
    }
}
