using System.Collections.Concurrent;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.Extensibility.CIServers;
using Privobex.Serialization;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication
{
    /// <summary>
    /// Wraps a secure resource holding a CI server project, with the CI service it belongs to.
    /// </summary>
    internal sealed class CIServerConnection
    {
        /// <summary>The sync running for each resource, so that a second request waits for it instead of starting another.</summary>
        private static readonly ConcurrentDictionary<int, Task> runningSyncs = new();
        private readonly Lazy<CIService> serviceLazy;
        private readonly Lazy<Credentials_Extended> credentialInfoLazy;

        public CIServerConnection(SecureResources resourceInfo)
            : this(resourceInfo, (CIProject)resourceInfo.Resource)
        {
        }
        public CIServerConnection(SecureResources resourceInfo, CIProject project)
        {
            this.ResourceInfo = resourceInfo;
            this.Project = project;
            // null when no registered service has this project type
            this.serviceLazy = new Lazy<CIService>(() => GetServiceFromType(this.Project.GetType()));
            // A "global::" prefix names a credential with no application.
            this.credentialInfoLazy = new Lazy<Credentials_Extended>(() => string.IsNullOrEmpty(this.ResourceInfo.Credential_Name) ? null
                : this.ResourceInfo.Credential_Name.StartsWith("global::") ? DB.Credentials_GetCredentialByName(this.ResourceInfo.Credential_Name["global::".Length..], null)
                : DB.Credentials_GetCredentialByName(this.ResourceInfo.Credential_Name, this.ResourceInfo.Application_Id));
        }

        public SecureResources ResourceInfo { get; }
        public CIProject Project { get; }
        public CIService Service => this.serviceLazy.Value;
        public string ConnectionName => this.ResourceInfo.SecureResource_Name;
        public string GetIconUrl() => GetIconUrl(this.Service?.ServiceName);
        public Credentials_Extended CredentialInfo => this.credentialInfoLazy.Value;
        /// <summary>The CI server credentials the project connects with; null for anonymous access.</summary>
        public CIServiceCredentials Credential => this.CredentialInfo?.SecureCredentials as CIServiceCredentials;
        /// <summary>The credential's name, without the "global::" prefix of a global one.</summary>
        public string CredentialDisplayName => string.IsNullOrEmpty(this.ResourceInfo.Credential_Name) ? "(anonymous)"
            : this.ResourceInfo.Credential_Name.StartsWith("global::") ? this.ResourceInfo.Credential_Name["global::".Length..]
            : this.ResourceInfo.Credential_Name;

        /// <summary>Whether the project's builds are being synced now, and the error the last sync left, if any.</summary>
        public (bool IsUpdating, string LastSyncError) GetSyncStatus()
            => (runningSyncs.TryGetValue(this.ResourceInfo.SecureResource_Id, out var running) && !running.IsCompleted, this.Project.LastSyncError);

        /// <summary>
        /// Reads the project's builds from its CI server into BuildMaster and waits until that is done. A sync of the
        /// same project already running is waited for; with <paramref name="force"/>, the builds are read again after it.
        /// </summary>
        public async Task SyncCIBuildsAsync(bool force, CancellationToken cancellationToken)
        {
            var id = this.ResourceInfo.SecureResource_Id;
            if (runningSyncs.TryGetValue(id, out var running) && !running.IsCompleted)
            {
                await running.WaitAsync(cancellationToken).ConfigureAwait(false);
                if (!force)
                    return;
            }

            var sync = runningSyncs.AddOrUpdate(
                id,
                _ => CIProjectMonitor.SyncCIProjectAsync(this.Project, this.ResourceInfo, null, cancellationToken),
                (_, previous) => previous.IsCompleted ? CIProjectMonitor.SyncCIProjectAsync(this.Project, this.ResourceInfo, null, cancellationToken) : previous
            );
            await sync.ConfigureAwait(false);
        }

        public static CIServerConnection FromSecureResourceId(int resourceId)
        {
            var resInfo = DB.SecureResources_GetSecureResource(resourceId)
                ?? throw new ArgumentOutOfRangeException(nameof(resourceId), "Resource ID=" + resourceId + " not found");
            return new CIServerConnection(resInfo);
        }

        /// <summary>
        /// The application's resources whose stored configuration is a CI project.
        /// </summary>
        public static IEnumerable<CIServerConnection> GetConnections(ApplicationId applicationId) => DB.SecureResources_GetSecureResources(applicationId.Id)
            .Where(info => Persistence.IsTypeOrSubclass<CIProject>(info.Configuration_Xml))
            .Select(info => new CIServerConnection(info));

        /// <summary>
        /// The service whose credential or project type is the given type; null when none is.
        /// </summary>
        public static CIService GetServiceFromType(Type credentialOrProjectType) => ExtensionsManager.GetCIServerServices()
            .FirstOrDefault(s => s.CredentialType == credentialOrProjectType || s.ProjectType == credentialOrProjectType);

        public static string GetIconUrl(string serviceName) => serviceName switch
        {
            "Azure DevOps" => "/resources/ci/azure-devops_logo.svg",
            "GitHub" => "/resources/ci/github-logo.png",
            "GitLab" => "/resources/ci/gitlab-logo.svg",
            _ => "/resources/ci/" + string.Concat((serviceName ?? "ci").ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-')) + "-logo.svg"
        };
    }

    internal static class CIServiceWebExtensions
    {
        /// <summary>
        /// How a build's status text as the CI server reports it ("SUCCESS", "failed", "running"...) is shown.
        /// </summary>
        public static InfoBlockType GetStatusInfoBlockType(this CIService service, string statusText)
        {
            var status = (statusText ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", "").Replace("_", "");
            return status switch
            {
                "success" or "succeeded" or "successful" or "passed" or "completed" or "ok" => InfoBlockType.Success,
                "failure" or "failed" or "error" or "errored" or "broken" => InfoBlockType.Error,
                "unstable" or "warning" or "partiallysucceeded" => InfoBlockType.Warning,
                "running" or "inprogress" or "building" or "started" or "executing" => InfoBlockType.Executing,
                "queued" or "pending" or "waiting" or "notstarted" => InfoBlockType.Pending,
                "canceled" or "cancelled" or "aborted" or "stopped" => InfoBlockType.Canceled,
                "" => InfoBlockType.Unknown,
                _ => InfoBlockType.Default
            };
        }
    }
}
