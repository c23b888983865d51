/*
 * Serves the release and build API under /api/releases and writes each result as JSON.
 * ProcessRequestAsync picks the endpoint from up to two path segments, after requiring a non-empty
 * API key whose BuildMaster key allows this API. Endpoints resolve applications, releases and
 * builds through shared helpers that turn bad input into HTTP 400. Single-item endpoints validate
 * the user's privilege for the application. List endpoints query broadly, then narrow in memory
 * and drop items the user may not view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// The release and build deployment API: lists, creates, cancels and restores releases; lists, creates, deploys
    /// and rejects builds; lists deployments. Its requests need a key that allows the release and package deployment API.
    /// </summary>
    [CanonicalRegexUrl]
    internal sealed partial class ReleaseApiHandler : BuildMasterApiKeySecuredHandler, IPageFreeRegexHandler
    {
        /// <summary>
        /// Groups 1 and 2 hold the optional path segments; a segment that is absent reads as an
        /// empty string.
        /// </summary>
        private readonly Match routeData;

        /// <summary>
        /// Matches zero to two non-slash segments plus an optional trailing slash. For example,
        /// /api/releases/builds/deploy/ gives ("builds", "deploy") and /api/releases gives ("",
        /// "").
        /// </summary>
        [GeneratedRegex(@"^/api/releases(/(?<1>[^/]+))?(/(?<2>[^/]+))?/?$", RegexOptions.ExplicitCapture)]
        public static partial Regex UrlRegex();

        public ReleaseApiHandler(Match match) => this.routeData = match;

        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new ReleaseApiHandler(match);

        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // An empty key text is refused before its permissions are examined, so a request
            // without a key gets this first 403 message.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to use the Release & Build Deployment API.");
            // A null key, a key of another type, or a false flag all fail this check with 403.
            if ((apiKey.Key as Privobex.BuildMaster.ApiKeys.ApiKey)?.AllowReleaseAndPackageDeploymentApi != true)
                throw new HttpException(403, "The specified API key does not permit access to the Release & Build Deployment API.");
            // Runs after both key checks and before any endpoint, so each endpoint's privilege
            // check comes after it.
            HandleUserImpersonation(context, apiKey.Key);

            // Segments are lowercased, so routing ignores case. Both builds/deployments and
            // deployments list deployments. Any other pair, such as create/x, is a 400 before
            // anything is written.
            object result = (this.routeData.Groups[1].Value.ToLowerInvariant(), this.routeData.Groups[2].Value.ToLowerInvariant()) switch
            {
                ("", "") => await ListReleasesAsync(context),
                ("create", "") => await CreateReleaseAsync(context),
                ("cancel", "") => await CancelReleaseAsync(context),
                ("restore", "") => await RestoreReleaseAsync(context),
                ("builds", "") => await ListBuildsAsync(context),
                ("builds", "create") => await CreateBuildAsync(context),
                ("builds", "deploy") => await DeployBuildAsync(context),
                ("builds", "reject") => await RejectBuildAsync(context),
                ("builds", "deployments") or ("deployments", "") => await ListDeploymentsAsync(context),
                _ => throw new HttpException(400, "Invalid URL endpoint.")
            };

            context.Response.ContentType = "application/json";
            // With leaveOpen true, disposing the writer flushes the JSON but leaves the output
            // stream open.
            using var writer = new StreamWriter(output, PrivobexLib.UTF8Encoding, 1024, true);
            JsonSerializer.Create().Serialize(writer, result);
        }

        /// <summary>
        /// The query is narrowed by application, status and pipeline in the database. Id, number
        /// and name are then matched in memory, where id 0 and null strings mean no filter.
        /// </summary>
        private static async Task<object> ListReleasesAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "GET", "POST");
            var filter = ReleaseJsonModel.FromRequest(context.Request);
            // The application filter applies only when a nonzero id or a name is given. A named
            // but unknown application is a 400, not an unfiltered list.
            int? appId = filter.ApplicationId != 0 || filter.ApplicationName != null ? GetApplicationId(filter.ApplicationId, filter.ApplicationName) : null;
            // Status is compared without regard to case, so an invalid value gets a 400 listing
            // the allowed values instead of an empty result.
            if (filter.Status != null && !ReleaseStatus.GetValues().Contains(filter.Status, StringComparer.OrdinalIgnoreCase))
                throw new HttpException(400, "Invalid value for \"status\". Must be one of: " + string.Join(", ", ReleaseStatus.GetValues()));

            var releases = await DB.Context.Default.Releases_GetReleasesAsync(appId, filter.Status, filter.PipelineName);
            return releases
                .Where(r => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ViewRelease, null, r.Application_Id))
                .Where(r => filter.Id == 0 || r.Release_Id == filter.Id)
                .Where(r => filter.Number == null || string.Equals(r.Release_Number, filter.Number, StringComparison.OrdinalIgnoreCase))
                .Where(r => filter.Name == null || string.Equals(r.Release_Name, filter.Name, StringComparison.OrdinalIgnoreCase))
                .Select(r => new ReleaseJsonModel(r))
                .ToList();
        }

        /// <summary>
        /// The application is required, and the privilege check runs before the number and pipeline
        /// are validated.
        /// </summary>
        private static async Task<object> CreateReleaseAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            var input = ReleaseJsonModel.FromRequest(context.Request);
            var appId = GetApplicationId(input.ApplicationId, input.ApplicationName);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, null, appId);
            if (string.IsNullOrWhiteSpace(input.Number))
                throw new HttpException(400, "Missing required \"number\" property.");
            if (string.IsNullOrWhiteSpace(input.PipelineName))
                throw new HttpException(400, "Missing required \"pipelineName\" property.");
            // Duplicates are detected by number within the application, before anything is
            // created.
            if (await DB.Context.Default.Releases_GetReleaseSlimAsync(appId, input.Number) != null)
                throw new HttpException(400, $"Release {input.Number} already exists.");

            DB.Releases_CreateOrUpdateRelease(appId, input.Number, input.PipelineName, input.Name);
            // Reads the new release back by number to get the id that the variables and the result
            // need.
            var release = await GetReleaseAsync(appId, null, input.Number, null);
            // Each variable is stored with type "S" and its value encoded as UTF-8; a null value
            // is stored as zero bytes.
            foreach (var v in input.Variables)
                await DB.Context.Default.Variables_CreateOrUpdateReleaseVariableAsync(release.Release_Id, v.Key, "S", PrivobexLib.UTF8Encoding.GetBytes(v.Value ?? string.Empty));
            return new ReleaseJsonModel(release);
        }

        /// <summary>
        /// The release is named by id, or by number or name together with an application. Only an
        /// Active release is canceled, and the result is re-read by id so it shows the new status.
        /// </summary>
        private static async Task<object> CancelReleaseAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            var input = CancelReleaseInput.FromRequest(context.Request);
            var release = await GetReleaseAsync(GetApplicationIdOrNull(input.ApplicationId, input.ApplicationName), input.ReleaseId, input.ReleaseNumber, input.ReleaseName);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, null, release.Application_Id);
            if (release.ReleaseStatus_Name != ReleaseStatus.Active)
                throw new HttpException(400, $"Release {release.Release_Number} is {release.ReleaseStatus_Name.ToLowerInvariant()}; only an active release can be canceled.");

            DB.Releases_CancelRelease(release.Application_Id, release.Release_Number, input.Reason);
            return new ReleaseJsonModel(await DB.Releases_GetReleaseByIdAsync(release.Release_Id));
        }

        /// <summary>
        /// Works like cancel in reverse: only a Cancelled release is restored, and the returned
        /// model is read again by id.
        /// </summary>
        private static async Task<object> RestoreReleaseAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            var input = RestoreReleaseInput.FromRequest(context.Request);
            var release = await GetReleaseAsync(GetApplicationIdOrNull(input.ApplicationId, input.ApplicationName), input.ReleaseId, input.ReleaseNumber, input.ReleaseName);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Releases_ManageRelease, null, release.Application_Id);
            if (release.ReleaseStatus_Name != ReleaseStatus.Cancelled)
                throw new HttpException(400, $"Release {release.Release_Number} is not canceled.");

            await DB.Releases_UnCancelReleaseAsync(release.Application_Id, release.Release_Number);
            return new ReleaseJsonModel(await DB.Releases_GetReleaseByIdAsync(release.Release_Id));
        }

        private static async Task<object> ListBuildsAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "GET", "POST");
            var filter = BuildJsonModel.FromRequest(context.Request);
            // A release id or name is resolved to its application and number here, so it narrows
            // the list the same way an explicit number does.
            var (appId, releaseNumber) = await GetReleaseScopeAsync(GetApplicationIdOrNull(filter.ApplicationId, filter.ApplicationName), filter.ReleaseId, filter.ReleaseNumber, filter.ReleaseName);

            var builds = await DB.Context.Default.Builds_GetBuildsAsync(appId, releaseNumber, filter.Status);
            return builds
                .Where(b => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ViewBuild, null, b.Application_Id))
                .Where(b => filter.Id == 0 || b.Build_Id == filter.Id)
                .Where(b => filter.Number == null || string.Equals(b.Build_Number, filter.Number, StringComparison.OrdinalIgnoreCase))
                .Where(b => filter.PipelineName == null || string.Equals(b.Pipeline_Name, filter.PipelineName, StringComparison.OrdinalIgnoreCase))
                .Select(b => new BuildJsonModel(b))
                .ToList();
        }

        /// <summary>
        /// The release must be Active. The duplicate check runs only when a number is given; a null
        /// number goes to BuildModel.CreateBuildAsync unchecked.
        /// </summary>
        private static async Task<object> CreateBuildAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            var input = BuildJsonModel.FromRequest(context.Request);
            var release = await GetReleaseAsync(GetApplicationIdOrNull(input.ApplicationId, input.ApplicationName), input.ReleaseId, input.ReleaseNumber, input.ReleaseName);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_CreateBuild, null, release.Application_Id);
            if (release.ReleaseStatus_Name != ReleaseStatus.Active)
                throw new HttpException(400, $"Release {release.Release_Number} is not active.");
            if (input.Number != null && await DB.Context.Default.Builds_GetBuildAsync(release.Application_Id, release.Release_Number, input.Number) != null)
                throw new HttpException(400, $"Build {input.Number} already exists in release {release.Release_Number}.");

            var model = await BuildModel.CreateBuildAsync(release.Application_Id, release.Release_Number, input.Number, input.PipelineName, input.Variables, DB.Context.Default);
            return new BuildJsonModel(model.Build);
        }

        private static async Task<object> DeployBuildAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            var input = DeployBuildInput.FromRequest(context.Request);
            // The release is located by id or number only, because null is passed for its name.
            var build = await GetBuildAsync(input.BuildId, input.BuildNumber, GetApplicationIdOrNull(input.ApplicationId, input.ApplicationName), input.ReleaseId, input.ReleaseNumber, null);
            var model = new BuildModel(build.Build_Id);
            // A build without a pipeline has no stages, so every request for it ends in the 400
            // below.
            var stages = model.Pipeline?.Stages ?? [];
            // without a stage, the build goes to the stage after the furthest one it reached
            var stageName = input.ToStage
                ?? stages.SkipWhile(s => build.Furthest_PipelineStage_Name != null && !string.Equals(s.Name, build.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase))
                    .Skip(build.Furthest_PipelineStage_Name != null ? 1 : 0).FirstOrDefault()?.Name;
            // Worked example with stages Build, Test, Prod. If the furthest stage is Test,
            // SkipWhile leaves Test, Prod and Skip(1) picks Prod. With no furthest stage, Build is
            // picked. If the furthest stage is Prod, or its name is not in the pipeline, stageName
            // ends up null.
            if (stageName == null || !stages.Any(s => string.Equals(s.Name, stageName, StringComparison.OrdinalIgnoreCase)))
                throw new HttpException(400, input.ToStage == null ? "The build has no next stage to deploy to." : $"Stage {input.ToStage} is not in the build's pipeline.");
            // Privilege is checked only after the stage is validated, so an unknown stage gets a
            // 400 even from users who may not deploy.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_DeployBuild, null, build.Application_Id);

            int executionId;
            try
            {
                // Promotion happens first and its id is passed to the deploy. An
                // InvalidOperationException from either step becomes a 400 carrying its message.
                var promotionId = await model.PromoteBuildAsync(stageName, null, input.Force);
                executionId = await model.DeployBuildAsync(promotionId, input.Variables, input.StartTime);
            }
            catch (InvalidOperationException ex)
            {
                throw new HttpException(400, ex.Message);
            }

            var deployment = model.StageExecutions.First(e => e.Execution_Id == executionId);
            return new DeploymentJsonModel(deployment);
        }

        /// <summary>
        /// Only an Active build can be rejected. The reason comes directly from the request's
        /// "reason" value, and the result is re-read by id.
        /// </summary>
        private static async Task<object> RejectBuildAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            var input = RejectBuildInput.FromRequest(context.Request);
            var build = await GetBuildAsync(input.BuildId, input.BuildNumber, GetApplicationIdOrNull(input.ApplicationId, input.ApplicationName), input.ReleaseId, input.ReleaseNumber, input.ReleaseName);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ManageBuild, null, build.Application_Id);
            if (build.BuildStatus_Name != BuildStatus.Active)
                throw new HttpException(400, $"Build {build.Build_Number} is {build.BuildStatus_Name.ToLowerInvariant()}; only an active build can be rejected.");

            await BuildModel.RejectAsync(build, context.Request["reason"]);
            return new BuildJsonModel(await DB.Builds_GetBuildByIdAsync(build.Build_Id));
        }

        /// <summary>
        /// With an environment, the query returns that environment's stage target executions.
        /// Without one, it returns the stage executions of each build in scope. Both paths then
        /// share the final in-memory filters.
        /// </summary>
        private static async Task<object> ListDeploymentsAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "GET", "POST");
            var filter = DeploymentJsonModel.FromRequest(context.Request);
            var (appId, releaseNumber) = await GetReleaseScopeAsync(GetApplicationIdOrNull(filter.ApplicationId, filter.ApplicationName), filter.ReleaseId, filter.ReleaseNumber, filter.ReleaseName);
            int? environmentId = filter.EnvironmentId;
            // An environment id takes precedence over a name. A name is matched without regard to
            // case, and an unknown name is a 400.
            if (environmentId == null && filter.EnvironmentName != null)
                environmentId = (await DB.Context.Default.Environments_GetEnvironmentsAsync()).FirstOrDefault(e => string.Equals(e.Environment_Name, filter.EnvironmentName, StringComparison.OrdinalIgnoreCase))?.Environment_Id
                    ?? throw new HttpException(400, $"Environment {filter.EnvironmentName} was not found.");

            IEnumerable<DeploymentJsonModel> deployments;
            if (environmentId != null)
            {
                // an environment is a target of a stage: its deployments are the stage's executions on its targets
                var executions = await DB.Context.Default.Builds_GetStageTargetExecutionsAsync(appId, releaseNumber, filter.BuildNumber, filter.BuildId == 0 ? null : filter.BuildId, filter.PipelineStageName, environmentId: environmentId);
                deployments = executions.Select(e => new DeploymentJsonModel(e) { EnvironmentId = e.Environment_Id, EnvironmentName = e.Environment_Name });
            }
            else
            {
                // A build id selects that one build regardless of application and release, or
                // gives a 400 if the build doesn't exist. Otherwise all builds in scope are
                // matched on number.
                var builds = filter.BuildId != 0 ? [await DB.Builds_GetBuildByIdAsync(filter.BuildId) ?? throw new HttpException(400, $"Build {filter.BuildId} was not found.")]
                    : (await DB.Context.Default.Builds_GetBuildsAsync(appId, releaseNumber)).Where(b => filter.BuildNumber == null || string.Equals(b.Build_Number, filter.BuildNumber, StringComparison.OrdinalIgnoreCase)).ToList();
                deployments = builds
                    .SelectMany(b => DB.Builds_GetStageExecutions(b.Build_Id))
                    .Where(e => filter.PipelineStageName == null || string.Equals(e.PipelineStage_Name, filter.PipelineStageName, StringComparison.OrdinalIgnoreCase))
                    .Select(e => new DeploymentJsonModel(e));
            }

            // Deployments of applications the user may not view are silently dropped. Id 0 and
            // null strings mean no filter.
            return deployments
                .Where(d => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ViewBuild, null, d.ApplicationId))
                .Where(d => filter.Id == 0 || d.Id == filter.Id)
                .Where(d => filter.PipelineName == null || string.Equals(d.PipelineName, filter.PipelineName, StringComparison.OrdinalIgnoreCase))
                .Where(d => filter.Status == null || string.Equals(d.Status, filter.Status, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>The application by id or name; 400 when neither names one.</summary>
        private static int GetApplicationId(int? id, string name)
        {
            // A nonzero id takes precedence over the name, and 0 counts as no id. For example, id
            // 0 with a name looks up the name, while id 5 ignores any name.
            var app = id is int i && i != 0 ? ApplicationCache.GetApplication(i) : name != null ? ApplicationCache.GetApplication(name) : null;
            if (app == null)
                throw new HttpException(400, id is int j && j != 0 || name != null ? $"Application {(object)name ?? id} was not found." : "Missing required \"applicationId\" or \"applicationName\" property.");
            return app.Application_Id;
        }
        /// <summary>
        /// Returns null only when no application is named at all; a named but unknown application
        /// still gets a 400.
        /// </summary>
        private static int? GetApplicationIdOrNull(int? id, string name) => id is int i && i != 0 || name != null ? GetApplicationId(id, name) : null;

        /// <summary>The release by id, or by number or name within the application; 400 when it can't be found.</summary>
        /// <summary>The application and release number that a list is filtered by; a release id or name is looked up, and names its application.</summary>
        private static async Task<(int? ApplicationId, string ReleaseNumber)> GetReleaseScopeAsync(int? applicationId, int? releaseId, string number, string name)
        {
            // Only a nonzero release id or a name triggers a lookup, which replaces the inputs
            // with the release's own application and number. A number alone passes through
            // unchecked.
            if (releaseId is int rid && rid != 0 || name != null)
            {
                var release = await GetReleaseAsync(applicationId, releaseId, number, name);
                return (release.Application_Id, release.Release_Number);
            }

            return (applicationId, number);
        }

        private static async Task<Releases_Extended> GetReleaseAsync(int? applicationId, int? releaseId, string number, string name)
        {
            Releases_Extended release;
            // A nonzero id takes precedence and ignores the application. Otherwise the application
            // is required, and number takes precedence over name.
            if (releaseId is int id && id != 0)
            {
                release = await DB.Releases_GetReleaseByIdAsync(id);
            }
            else
            {
                if (applicationId == null)
                    throw new HttpException(400, "A release is named by \"releaseId\", or by \"releaseNumber\" or \"releaseName\" with an application.");
                if (number == null && name == null)
                    throw new HttpException(400, "Missing required \"releaseId\", \"releaseNumber\" or \"releaseName\" property.");
                release = (await DB.Context.Default.Releases_GetReleasesAsync(applicationId))
                    .FirstOrDefault(r => number != null ? string.Equals(r.Release_Number, number, StringComparison.OrdinalIgnoreCase) : string.Equals(r.Release_Name, name, StringComparison.OrdinalIgnoreCase));
            }

            // The message shows the number, else the name, else the id, as in "Release 12 was not
            // found."
            return release ?? throw new HttpException(400, $"Release {(object)number ?? name ?? (object)releaseId} was not found.");
        }

        /// <summary>The build by id, or by number within a release; 400 when it can't be found.</summary>
        private static async Task<Builds_Extended> GetBuildAsync(int? buildId, string buildNumber, int? applicationId, int? releaseId, string releaseNumber, string releaseName)
        {
            Builds_Extended build;
            // A nonzero build id takes precedence. Otherwise a build number is required, and the
            // release is resolved first, so its 400s come before the build lookup.
            if (buildId is int id && id != 0)
            {
                build = await DB.Builds_GetBuildByIdAsync(id);
            }
            else
            {
                if (buildNumber == null)
                    throw new HttpException(400, "Missing required \"buildId\" or \"buildNumber\" property.");
                var release = await GetReleaseAsync(applicationId, releaseId, releaseNumber, releaseName);
                build = await DB.Context.Default.Builds_GetBuildAsync(release.Application_Id, release.Release_Number, buildNumber);
            }

            return build ?? throw new HttpException(400, $"Build {(object)buildNumber ?? buildId} was not found.");
        }
    }
}
