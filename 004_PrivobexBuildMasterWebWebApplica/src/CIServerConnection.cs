using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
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
        private readonly Lazy<CIService> serviceLazy;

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
        }

        public SecureResources ResourceInfo { get; }
        public CIProject Project { get; }
        public CIService Service => this.serviceLazy.Value;
        public string ConnectionName => this.ResourceInfo.SecureResource_Name;
        public string GetIconUrl() => GetIconUrl(this.Service?.ServiceName);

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
