using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.CIServers
{
    /// <summary>
    /// A CI server product (Jenkins, TeamCity, ...): how its credentials, projects, scopes (branches, build
    /// configurations...) and build variables are named on forms, the classes that hold them, the operation that
    /// imports its artifacts, and how to list the projects an account sees.
    /// </summary>
    public abstract class CIService
    {
        public abstract string ServiceName { get; }
        public abstract Type CredentialType { get; }
        public abstract Type ProjectType { get; }
        public abstract Type ImportArtifactsOperationType { get; }

        public virtual string ApiUrlDisplayName => "API URL";
        public virtual string UsernameDisplayName => "User name";
        public virtual string PasswordDisplayName => "Password";
        public virtual string ProjectDisplayName => "Project";
        public virtual string ScopeDisplayName => "Branch";
        public virtual string VariablesDisplayName => "Variables";

        public abstract IAsyncEnumerable<CIProjectInfo> GetProjectsAsync(CIServiceCredentials credentials, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// A project as the CI server lists it: its id and the name to show.
    /// </summary>
    public sealed record CIProjectInfo(string Id, string DisplayName);

    /// <summary>
    /// A build as the CI server lists it: its id, number, scope (branch, build configuration...), page, date (UTC) and
    /// status text.
    /// </summary>
    public sealed record CIBuildInfo(string Id, string Number, string Scope, string Url, DateTime? Date, string Status);

    /// <summary>
    /// Credentials for a CI server (its API URL, a user name and a password or token).
    /// </summary>
    public abstract class CIServiceCredentials : ServiceCredentials
    {
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString Password { get; set; }

        public override RichDescription GetCredentialDescription() => string.IsNullOrEmpty(this.UserName) ? new("anonymous access") : new("user ", new Hilite(this.UserName));
    }

    /// <summary>
    /// A project of a CI server, linked as a secure resource; builds are synced from it, and the outcome of the last
    /// sync is kept with it.
    /// </summary>
    public abstract class CIProject : SecureResource
    {
        [Persistent]
        public string ProjectId { get; set; }
        [Persistent]
        public string ProjectDisplayName { get; set; }
        /// <summary>
        /// When builds were last synced (UTC); null before the first sync.
        /// </summary>
        [Persistent]
        public DateTime? LastSync { get; set; }
        /// <summary>
        /// Why the last sync failed; null when it did not.
        /// </summary>
        [Persistent]
        public string LastSyncError { get; set; }

        public override RichDescription GetDescription() => new(new Hilite(this.ProjectDisplayName ?? this.ProjectId));

        /// <summary>
        /// The project's scopes (branches, build configurations...) builds are grouped by.
        /// </summary>
        public abstract IAsyncEnumerable<string> GetScopesAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default);
        /// <summary>
        /// The project's recent builds, of all its scopes, that are synced into BuildMaster.
        /// </summary>
        public abstract IAsyncEnumerable<CIBuildInfo> GetBuildsAsync(ICredentialResolutionContext context, CancellationToken cancellationToken = default);
        public abstract IAsyncEnumerable<KeyValuePair<string, string>> GetBuildVariablesAsync(string buildId, ICredentialResolutionContext context, CancellationToken cancellationToken = default);
        /// <summary>
        /// The names of the artifacts a build kept.
        /// </summary>
        public abstract IAsyncEnumerable<string> GetBuildArtifactsAsync(string buildId, ICredentialResolutionContext context, CancellationToken cancellationToken = default);
    }
}
