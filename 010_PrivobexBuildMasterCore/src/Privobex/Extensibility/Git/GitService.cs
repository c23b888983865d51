using System;
using System.Collections.Generic;
using System.Threading;

namespace Privobex.Extensibility.Git
{
    /// <summary>
    /// A git hosting service (GitHub, GitLab, ...): how its credentials and repositories are named on forms, which
    /// classes hold them, and how to list the namespaces and repositories an account sees.
    /// </summary>
    public abstract class GitService
    {
        public abstract string ServiceName { get; }
        public abstract Type CredentialType { get; }
        public abstract Type RepositoryType { get; }

        public virtual string ApiUrlDisplayName => "API URL";
        public virtual string ApiUrlPlaceholderText => null;
        /// <summary>
        /// The service has one well-known API URL, so none is asked for.
        /// </summary>
        public virtual bool HasDefaultApiUrl => false;
        public virtual string UsernameDisplayName => "User name";
        public virtual string PasswordDisplayName => "Password";
        public virtual string NamespaceDisplayName => "Namespace";
        public virtual string RepositoryDisplayName => "Repository";

        public abstract IAsyncEnumerable<string> GetNamespacesAsync(GitServiceCredentials credentials, CancellationToken cancellationToken = default);
        public abstract IAsyncEnumerable<string> GetRepositoryNamesAsync(GitServiceCredentials credentials, string serviceNamespace, CancellationToken cancellationToken = default);
    }
}
