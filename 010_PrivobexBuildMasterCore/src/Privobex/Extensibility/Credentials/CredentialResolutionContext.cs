using Privobex.BuildMaster;

namespace Privobex.Extensibility.Credentials
{
    /// <summary>
    /// Where a credential name is looked up: the application's own credentials first, then the global ones.
    /// </summary>
    public interface ICredentialResolutionContext
    {
        int? ApplicationId { get; }
        int? EnvironmentId { get; }
    }

    public sealed class CredentialResolutionContext : ICredentialResolutionContext
    {
        /// <summary>
        /// Global credentials only.
        /// </summary>
        public static readonly CredentialResolutionContext None = new((int?)null);

        public CredentialResolutionContext(int? applicationId, int? environmentId = null)
        {
            this.ApplicationId = applicationId;
            this.EnvironmentId = environmentId;
        }
        public CredentialResolutionContext(ApplicationId applicationId, int? environmentId = null) : this((int?)applicationId, environmentId)
        {
        }

        public int? ApplicationId { get; }
        public int? EnvironmentId { get; }
    }
}
