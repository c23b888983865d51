using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Documentation;

namespace Privobex.Extensibility.IssueTrackers
{
    /// <summary>
    /// Credentials for an issue tracking service (its API URL, a user name and a password or token).
    /// </summary>
    public interface IIssueTrackerServiceCredentials
    {
        string ServiceUrl { get; set; }
        string UserName { get; set; }
        SecureString Password { get; set; }

        ValueTask<bool> ValidateAsync(CancellationToken cancellationToken = default);
        RichDescription GetCredentialDescription();
    }

    /// <summary>
    /// An issue tracking product (Jira, GitHub Issues, ...): how its credentials, namespaces, projects and versions
    /// are named on forms, the classes that hold them, and how to list what an account sees.
    /// </summary>
    public abstract class IssueTrackerService
    {
        public abstract string ServiceName { get; }
        public abstract Type CredentialType { get; }
        public abstract Type ProjectType { get; }

        public virtual string ApiUrlDisplayName => "API URL";
        public virtual string ApiUrlPlaceholderText => null;
        /// <summary>
        /// The service has one well-known API URL, so none is asked for.
        /// </summary>
        public virtual bool HasDefaultApiUrl => false;
        public virtual string UsernameDisplayName => "User name";
        public virtual string PasswordDisplayName => "Password";
        /// <summary>
        /// The name of what groups projects (organization, owner...); null when the service has none.
        /// </summary>
        public virtual string NamespaceDisplayName => "Namespace";
        public virtual string ProjectDisplayName => "Project";
        public virtual string VersionDisplayName => "Version";
        /// <summary>
        /// The label of the option that marks a version closed (released).
        /// </summary>
        public virtual string VersionClosedDescription => this.VersionDisplayName + " is closed";
        /// <summary>
        /// The issue field that ties issues to a version, unless a project names another.
        /// </summary>
        public virtual string DefaultVersionFieldName => null;

        public abstract IAsyncEnumerable<string> GetNamespacesAsync(IIssueTrackerServiceCredentials credentials, CancellationToken cancellationToken = default);
        public abstract IAsyncEnumerable<string> GetProjectNamesAsync(IIssueTrackerServiceCredentials credentials, string serviceNamespace, CancellationToken cancellationToken = default);
        /// <summary>
        /// True when the account can reach the project of that name.
        /// </summary>
        public abstract ValueTask<bool> ValidateProjectAsync(IIssueTrackerServiceCredentials credentials, string projectName, CancellationToken cancellationToken = default);
    }
}
