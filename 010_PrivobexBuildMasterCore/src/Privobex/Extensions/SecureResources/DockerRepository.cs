using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.SecureResources
{
    /// <summary>
    /// A repository in a Docker registry: the full name images are pushed to and pulled from, and the
    /// credentials to log in to the registry with.
    /// </summary>
    public abstract class DockerRepository : SecureResource
    {
        /// <summary>
        /// The repository's full name, registry host included.
        /// </summary>
        public abstract string GetRepository(ICredentialResolutionContext context);
        /// <summary>
        /// The registry login; null for anonymous access.
        /// </summary>
        public abstract UsernamePasswordCredentials GetDockerCredentials(ICredentialResolutionContext context);
    }

    /// <summary>
    /// A repository in any registry, named in full, with username and password credentials (if any).
    /// </summary>
    [DisplayName("Docker Repository")]
    public sealed class GenericDockerRepository : DockerRepository
    {
        [Persistent]
        public string Repository { get; set; }

        public override IReadOnlyCollection<Type> CompatibleCredentials => [typeof(UsernamePasswordCredentials)];

        public override RichDescription GetDescription() => new("Docker repository ", new Hilite(this.Repository));

        public override string GetRepository(ICredentialResolutionContext context) => this.Repository;
        public override UsernamePasswordCredentials GetDockerCredentials(ICredentialResolutionContext context) => this.GetCredentials(context) as UsernamePasswordCredentials;
    }

    /// <summary>
    /// A repository in a Docker feed of a ProGet server; the server and its login come from the ProGet credentials.
    /// </summary>
    [DisplayName("ProGet Docker Repository")]
    public sealed class ProGetDockerRepository : DockerRepository
    {
        [Persistent]
        public string FeedName { get; set; }
        [Persistent]
        public string RepositoryName { get; set; }

        public override IReadOnlyCollection<Type> CompatibleCredentials => [typeof(ProGetServiceCredentials)];

        public override RichDescription GetDescription() => new("ProGet Docker repository ", new Hilite(this.FeedName + "/" + this.RepositoryName));

        /// <summary>
        /// host[:port]/feed/repository, the host being the ProGet server's; null without ProGet credentials, whose server names the host.
        /// </summary>
        public override string GetRepository(ICredentialResolutionContext context)
        {
            if (this.GetCredentials(context) is not ProGetServiceCredentials credentials)
                return null;
            var serviceUri = new Uri(credentials.ServiceUrl);
            return serviceUri.Authority + "/" + this.FeedName?.Trim('/') + "/" + this.RepositoryName;
        }

        /// <summary>
        /// The ProGet login as a registry login: an API key logs in as the user "api".
        /// </summary>
        public override UsernamePasswordCredentials GetDockerCredentials(ICredentialResolutionContext context)
        {
            if (this.GetCredentials(context) is not ProGetServiceCredentials credentials)
                return null;

            if (!string.IsNullOrEmpty(credentials.APIKey))
                return new UsernamePasswordCredentials { UserName = "api", Password = AH.CreateSecureString(credentials.APIKey) };
            if (!string.IsNullOrEmpty(credentials.UserName))
                return new UsernamePasswordCredentials { UserName = credentials.UserName, Password = AH.CreateSecureString(credentials.Password) };

            return null;
        }
    }
}
