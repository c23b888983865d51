using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Serialization;

namespace Privobex.BuildMaster.IssueTracking
{
    /// <summary>
    /// Finds the issue tracker service of a project or credentials, and pulls a project's issues into a release.
    /// </summary>
    public static class IssuesUtil
    {
        /// <summary>The loaded service whose projects are of the project's type; null when none is loaded.</summary>
        public static IssueTrackerService GetService(IssueTrackerProject project)
        {
            ArgumentNullException.ThrowIfNull(project);
            return ExtensionsManager.GetIssueTrackerServices().FirstOrDefault(s => s.ProjectType?.IsInstanceOfType(project) == true);
        }

        /// <summary>The loaded service whose credentials are of that type; null when none is loaded.</summary>
        public static IssueTrackerService GetServiceFromType(Type credentialType)
        {
            ArgumentNullException.ThrowIfNull(credentialType);
            return ExtensionsManager.GetIssueTrackerServices().FirstOrDefault(s => s.CredentialType?.IsAssignableFrom(credentialType) == true);
        }

        /// <summary>The icon of the extension that holds the service; null when it names none.</summary>
        public static string GetIconUrl(IssueTrackerService service)
        {
            if (service == null)
                return null;
            var assembly = service.GetType().Assembly;
            return ExtensionsManager.GetExtensions().FirstOrDefault(e => e.Assembly == assembly)?.IconUrl;
        }

        /// <summary>"namespace/project", or the project name alone when it has no namespace.</summary>
        public static string FullProjectName(this IssueTrackerProject project)
        {
            ArgumentNullException.ThrowIfNull(project);
            return string.IsNullOrEmpty(project.Namespace) ? project.ProjectName : project.Namespace + "/" + project.ProjectName;
        }

        /// <summary>
        /// Copies the issues that the project's filter finds for the context's release into the release's issues, and
        /// stores the project's last sync (or its error in LastSyncError). Returns the number of issues pulled.
        /// </summary>
        public static async Task<int> PullIssuesAsync(SecureResources projectInfo, IBuildMasterContext context, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(projectInfo);
            ArgumentNullException.ThrowIfNull(context);
            var project = projectInfo.Resource as IssueTrackerProject
                ?? throw new InvalidOperationException($"Secure resource \"{projectInfo.SecureResource_Name}\" is not an issue tracker project.");
            var applicationId = projectInfo.Application_Id ?? context.ApplicationId
                ?? throw new InvalidOperationException("Issues can only be pulled in the context of an application.");

            int count = 0;
            try
            {
                var filter = await project.CreateQueryFilterAsync(new BuildMasterVariableEvaluationContext(context)).ConfigureAwait(false);
                await foreach (var issue in project.EnumerateIssuesAsync(new IssuesEnumerationContext(filter, context), cancellationToken).ConfigureAwait(false))
                {
                    await DB.Issues_SyncIssueTrackerIssueAsync(applicationId, context.ReleaseId, issue.Id, issue.Title, issue.Status, null).ConfigureAwait(false);
                    count++;
                }

                project.LastSyncError = null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                project.LastSyncError = ex.Message;
                project.LogError($"Error pulling issues from {FullProjectName(project)}: {ex.Message}", ex);
            }

            project.LastSync = DateTime.UtcNow;
            await DB.SecureResources_CreateOrUpdateSecureResourceAsync(projectInfo.SecureResource_Name, projectInfo.SecureResource_Description, projectInfo.Application_Id,
                projectInfo.ResourceType_Code, project.SerializeToPersistedObjectXml(), projectInfo.Credential_Name, projectInfo.SecureResource_Id).ConfigureAwait(false);

            return count;
        }

        /// <summary>
        /// Closes the version that the build's release maps to in the application's issue tracker project named
        /// <paramref name="resourceName"/> (its only one when no name is given), as the "Close version" listener does.
        /// </summary>
        public static Task CloseVersionAsync(string resourceName, Builds_Extended build, CancellationToken cancellationToken = default)
            => RunListenerAsync(resourceName, build, async (project, context) =>
            {
                var version = (await ProcessedString.Parse(AH.CoalesceString(project.SimpleVersionMappingExpression, "$ReleaseNumber")).EvaluateValueAsync(new BuildMasterVariableEvaluationContext(context)).ConfigureAwait(false)).AsString();
                await project.EnsureVersionAsync(new IssueTrackerVersion(version, true), new CredentialResolutionContext(context.ApplicationId), cancellationToken).ConfigureAwait(false);
            });

        /// <summary>
        /// Moves the issues of the build's release from one status (any, when none is given) to another in the application's
        /// issue tracker project named <paramref name="resourceName"/> (its only one when no name is given), as the "Transition issues" listener does.
        /// </summary>
        public static Task TransitionIssuesAsync(string resourceName, string fromStatus, string toStatus, string comment, Builds_Extended build, CancellationToken cancellationToken = default)
            => RunListenerAsync(resourceName, build, async (project, context) =>
            {
                var filter = await project.CreateQueryFilterAsync(new BuildMasterVariableEvaluationContext(context)).ConfigureAwait(false);
                await project.TransitionIssuesAsync(AH.NullIf(fromStatus, string.Empty), toStatus, AH.NullIf(comment, string.Empty), new IssuesEnumerationContext(filter, context), cancellationToken).ConfigureAwait(false);
            });

        /// <summary>Runs a listener's work on the project; a failure is logged and kept as the project's LastSyncError, as a failed pull is.</summary>
        private static async Task RunListenerAsync(string resourceName, Builds_Extended build, Func<IssueTrackerProject, IBuildMasterContext, Task> work)
        {
            var projects = DB.SecureResources_GetSecureResources(build.Application_Id).Where(r => r.ResourceType_Code == "I" && r.Resource is IssueTrackerProject).ToList();
            var projectInfo = string.IsNullOrEmpty(resourceName)
                ? (projects.Count == 1 ? projects[0] : null)
                : projects.FirstOrDefault(r => string.Equals(r.SecureResource_Name, resourceName, StringComparison.OrdinalIgnoreCase));
            if (projectInfo == null)
            {
                Logger.Error($"No issue tracker project {(string.IsNullOrEmpty(resourceName) ? "was named, and the application does not have exactly one" : "named " + resourceName + " is connected to the application")}.");
                return;
            }

            var project = (IssueTrackerProject)projectInfo.Resource;
            try
            {
                await work(project, new SimpleBuildMasterContext(null, build.Application_Id, null, null, null, null, null, build.Release_Id, build.Build_Id)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                project.LastSyncError = ex.Message;
                Logger.Error($"Error updating {FullProjectName(project)}: {ex.Message}");
                await DB.SecureResources_CreateOrUpdateSecureResourceAsync(projectInfo.SecureResource_Name, projectInfo.SecureResource_Description, projectInfo.Application_Id,
                    projectInfo.ResourceType_Code, project.SerializeToPersistedObjectXml(), projectInfo.Credential_Name, projectInfo.SecureResource_Id).ConfigureAwait(false);
            }
        }
    }

    /// <summary>The issues that a filter selects, read or changed for an application's release.</summary>
    public sealed class IssuesEnumerationContext(IssueTrackerQueryFilter filter, IBuildMasterContext context) : IIssuesEnumerationContext
    {
        public IssueTrackerQueryFilter Filter { get; } = filter;
        public IBuildMasterContext Context { get; } = context;
    }
}
