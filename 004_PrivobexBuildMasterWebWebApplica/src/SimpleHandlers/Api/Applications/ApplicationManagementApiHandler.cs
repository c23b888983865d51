/*
 * Serves the application management endpoints under /api/applications by taking the action from
 * the first URL segment after that prefix and dispatching to create, clone, import, update, purge
 * or list. Each request first needs an API key that allows application management, then
 * impersonates a user so that the per-action privilege checks run against WebUserContext. Request
 * bodies are read either as JSON or as form fields bound by JsonProperty names. Create and update
 * write to the database directly and invalidate the application cache. Clone and import queue a
 * manual execution, poll it once a second until it completes, and then return the resulting
 * application as JSON.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using System.IO;
using System.Text;
using Privobex.BuildMaster.Web;
using Newtonsoft.Json;
using Privobex.Security;
using Privobex.Web.Handlers.Api;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.Serialization;
using System.Text.RegularExpressions;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Applications
{
#pragma warning disable 618 // Some types used in this class are marked as obsolete

    [CanonicalRegexUrl]
    internal sealed partial class ApplicationManagementApiHandler : BuildMasterApiKeySecuredHandler, IPageFreeRegexHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// The regex match passed in by the router; group 1 holds the action segment that
        /// ProcessRequestAsync switches on.
        /// </summary>
        private Match routeData;

        /// <summary>
        /// ExplicitCapture stops the outer parentheses from capturing, so group 1 is the first
        /// segment after the prefix. For example, "/api/applications/list" gives "list", while
        /// "/api/applications" gives an empty group 1 and ends in the 400 default case.
        /// </summary>
        [GeneratedRegex(@"^/api/applications(/(?<1>[^/]+))?(/(?<2>[^/]+))?$", RegexOptions.ExplicitCapture)]
        public static partial Regex UrlRegex();

        public ApplicationManagementApiHandler(Match match)
        {
            this.routeData = match;
        }

        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
        {
            // A missing key is rejected before the key's permissions are examined, so a request
            // without a key never reaches the cast below.
            if (string.IsNullOrEmpty(apiKey.KeyText))
                throw new HttpException(403, "An API key is required to use the Application Management API.");
            // A key that is present but unresolved, or that lacks the management flag, gets 403 as
            // well.
            if (apiKey.Key == null || !((ApiKey)apiKey.Key).AllowApplicationManagementApi)
                throw new HttpException(403, "The specified API key does not permit access to the Application Management API.");
            // Runs before any action method, so the privilege checks those methods make through
            // WebUserContext see the impersonated user.
            HandleUserImpersonation(context, apiKey.Key);

            context.Response.ContentType = "application/json";

            // Lower-casing makes the action case-insensitive, so "Create" and "CREATE" both reach
            // the create case.
            switch (this.routeData.Groups[1].Value.ToLowerInvariant())
            {
                case "create":
                    await CreateApplicationAsync(context, output);
                    break;
                case "clone":
                    await CloneApplicationAsync(context, output);
                    break;
                case "import":
                    await ImportApplicationAsync(context, output);
                    break;
                case "update":
                    await UpdateApplicationAsync(context, output);
                    break;
                case "purge":
                    // Purge gets no output stream and writes no body; success is signalled only by
                    // the absence of an error status.
                    await PurgeApplicationAsync(context);
                    break;
                case "list":
                    await ListApplicationsAsync(context, output);
                    break;
                default:
                    throw new HttpException(400, "Invalid URL endpoint.");
            }
        }

        /// <summary>
        /// Parses the body, checks the manage privilege against the requested group (null when no
        /// groupName was given), inserts the row, and then reads it back so the response reflects
        /// what the database stored.
        /// </summary>
        private static async Task CreateApplicationAsync(AhHttpContext context, LoggedResponseStream output)
        {
            StandardApiHandler.EnsureMethod(context, "POST");

            (var a, var groupId, var cfg) = ParseApplicationInfo(context.Request);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, groupId);

            // The creation call yields a nullable id, and .Value takes it as the new application's
            // id for the read-back below.
            var appId = (await DB.Applications_CreateApplicationAsync(
                a.Name,
                null,
                a.BuildNumberScheme,
                groupId,
                WebUserContext.UserInfo?.Name,
                DateTime.UtcNow,
                WebUserContext.UserInfo?.Name,
                DateTime.UtcNow,
                a.Description,
                cfg.SerializeToPersistedObjectXml(),
                a.Raft
            )).Value;
            // Runs after the insert so that later cached lookups include the new application.
            ApplicationCache.Invalidate();

            var created = await DB.Applications_GetApplicationAsync(applicationId: appId);
            context.Response.ContentType = "application/json";
            // The final true leaves the output stream open when the writer is disposed, so the
            // stream's owner can still use it.
            using (var writer = new JsonTextWriter(new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 16, true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(created));
        }

        /// <summary>
        /// Both "from" and "name" are required. The source is resolved by id or name, the target
        /// name must not already exist, and the manage privilege is checked against the source
        /// application's group before the clone is queued.
        /// </summary>
        private static async Task CloneApplicationAsync(AhHttpContext context, LoggedResponseStream output)
        {
            StandardApiHandler.EnsureMethod(context, "POST");

            var a = ParseCloneApplication(context.Request);
            if (string.IsNullOrEmpty(a.From))
                throw new HttpException(400, "Missing required \"from\" property.");
            if (string.IsNullOrEmpty(a.Name))
                throw new HttpException(400, "Missing required \"name\" proeprty.");

            var fromApp = await GetApplicationAsync(a.From);
            var existingToApp = await DB.Applications_GetApplicationAsync(applicationName: a.Name);
            if (existingToApp != null)
                throw new HttpException(400, "Application " + a.Name + " already exists.");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, fromApp.ApplicationGroup_Id);

            var execution = new CloneApplicationExecution
            {
                ApplicationId = fromApp.Application_Id,
                NewApplicationName = a.Name,
                CreatedByUser = WebUserContext.UserInfo,
                RaftName = a.Raft
            };

            // Queues the clone as a manual execution and keeps its id for polling. The
            // HighAvailabilityMode setting is passed through unchanged.
            var executionId = (await DB.Executions_CreateManualExecutionAsync("Clone Application", execution.SerializeToPersistedObjectXml(), BuildMasterConfig.Service.HighAvailabilityMode)).Value;
            Executions_Extended exec;
            do
            {
                // Waits before each read, so the first status check happens about a second after
                // queuing; the loop exits only when the run state becomes "C".
                await Task.Delay(1000);
                exec = await DB.Executions_GetExecutionAsync(executionId: executionId);
            }
            while (exec.ExecutionRunState_Code != "C");

            // Only status "E" counts as failure and returns 500 with no body; any other completed
            // status falls through to returning the new application.
            if (exec.ExecutionStatus_Code == "E")
            {
                context.Response.StatusCode = 500;
                return;
            }

            var created = await DB.Applications_GetApplicationAsync(applicationName: a.Name);
            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 16, true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(created));
        }

        /// <summary>
        /// The manage privilege is checked without a group or application, before the body is
        /// parsed. Four fields are required, and the application name must be new.
        /// </summary>
        private static async Task ImportApplicationAsync(AhHttpContext context, LoggedResponseStream output)
        {
            StandardApiHandler.EnsureMethod(context, "POST");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication);

            var a = ParseImportApplication(context.Request);
            if (string.IsNullOrEmpty(a.PackageSource))
                throw new HttpException(400, "Missing required \"packageSource\" property.");
            if (string.IsNullOrEmpty(a.Name))
                throw new HttpException(400, "Missing required \"name\" proeprty.");

            if (string.IsNullOrEmpty(a.PackageId))
                throw new HttpException(400, "Missing required \"packageId\" proeprty.");
            if (string.IsNullOrEmpty(a.PackageVersion))
                throw new HttpException(400, "Missing required \"packageVersion\" proeprty.");

            var existingApp = await DB.Applications_GetApplicationAsync(applicationName: a.Name);
            if (existingApp != null)
                throw new HttpException(400, "Application " + a.Name + " already exists.");

            // The package source is looked up by name as a secure resource of type code "G"; an
            // unknown name gives 400 before anything is queued.
            var srcProject = await DB.SecureResources_GetSecureResourceByNameAsync(a.PackageSource, ResourceType_Code: "G");
            if (srcProject == null)
                throw new HttpException(400, "Invalid packageSource property. \"" + a.PackageSource + "\" was not found.");

            // ImportHistory defaults to false when omitted. Only an explicit overwrite of true
            // selects DeleteRelatedData, while null or false selects Fail.
            var execution = new ImportApplicationExecution
            {
                ApplicationName = a.Name,
                PackageSourceId = srcProject.SecureResource_Id,
                ImportHistory = a.ImportHistory ?? false,
                OverwriteBehavior = a.Overwrite == true ? OverwriteBehavior.DeleteRelatedData : OverwriteBehavior.Fail,
                PackageName = a.PackageId,
                PackageVersion = a.PackageVersion,
                CreatedByUser = WebUserContext.UserInfo,
                RaftName = a.Raft
            };

            // Completion is awaited below with the same one-second polling and "C"/"E" handling as
            // cloning.
            var executionId = (await DB.Executions_CreateManualExecutionAsync("Import Application", execution.SerializeToPersistedObjectXml(), BuildMasterConfig.Service.HighAvailabilityMode)).Value;
            Executions_Extended exec;
            do
            {
                await Task.Delay(1000);
                exec = await DB.Executions_GetExecutionAsync(executionId: executionId);
            }
            while (exec.ExecutionRunState_Code != "C");

            if (exec.ExecutionStatus_Code == "E")
            {
                context.Response.StatusCode = 500;
                return;
            }

            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 16, true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(await DB.Applications_GetApplicationAsync(applicationName: a.Name)));
        }

        /// <summary>
        /// Looks up the existing application, checks the manage privilege on it, and then merges
        /// the request over the stored values. Only the fields that were supplied change.
        /// </summary>
        private static async Task UpdateApplicationAsync(AhHttpContext context, LoggedResponseStream output)
        {
            StandardApiHandler.EnsureMethod(context, "POST");

            var a = ParseBasicApplicationInfo(context.Request);

            // ParseBasicApplicationInfo has already required a non-blank name, so the lookup
            // always receives a name, together with the id when one was given.
            var existingApp = await DB.Applications_GetApplicationAsync(a.Id, a.Name);
            if (existingApp == null)
                throw new HttpException(400, $"Application {(object)a.Name ?? a.Id} not found.");

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: existingApp.Application_Id);

            var groupId = ParseApplicationGroup(a);
            // The configuration starts from the stored one, so settings the request leaves out are
            // preserved. A null result is replaced with a new default-constructed configuration.
            var cfg = ParseApplicationConfiguration(a, ApplicationConfiguration.TryCreate(existingApp)) ?? new ApplicationConfiguration();

            // Each ?? keeps the stored value for an omitted field. For example, a body of
            // {"name":"App","description":null} keeps the existing description, group, scheme and
            // raft.
            await DB.Applications_EditApplicationAsync(
                existingApp.Application_Id,
                a.Name ?? existingApp.Application_Name,
                a.Description ?? existingApp.Application_Description,
                groupId ?? existingApp.ApplicationGroup_Id,
                null,
                a.BuildNumberScheme ?? existingApp.BuildNumber_Scheme_Name,
                cfg.SerializeToPersistedObjectXml(),
                a.Raft ?? existingApp.Raft_Name
            );

            // Activation changes only when the requested state differs from the stored one; a null
            // active leaves it untouched.
            if (a.Active == true && !(bool)existingApp.Active_Indicator)
                DB.Applications_ReactivateApplication(existingApp.Application_Id);
            else if (a.Active == false && (bool)existingApp.Active_Indicator)
                DB.Applications_DeactivateApplication(existingApp.Application_Id);
            // Invalidated after both the edit and any activation change, so the cache picks up
            // both.
            ApplicationCache.Invalidate();

            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 16, true)))
                JsonSerializer.Create().Serialize(writer, new ApplicationInfo(await DB.Applications_GetApplicationAsync(applicationId: existingApp.Application_Id)));
        }

        /// <summary>
        /// The "application" parameter accepts an id or a name, resolved through
        /// GetApplicationAsync, and the manage privilege is checked on that specific application
        /// before its data is purged.
        /// </summary>
        private static async Task PurgeApplicationAsync(AhHttpContext context)
        {
            StandardApiHandler.EnsureMethod(context, "POST");

            var nameOrId = context.Request["application"];
            if (string.IsNullOrWhiteSpace(nameOrId))
                throw new HttpException(400, "Missing required \"application\" parameter.");

            var appId = (await GetApplicationAsync(nameOrId)).Application_Id;
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: appId);
            // Uses its own DB.Context with Timeout set to 1000 for the purge call only.
            using (var db = new DB.Context { Timeout = 1000 })
                await db.Applications_PurgeApplicationDataAsync(appId);
        }

        /// <summary>
        /// Streams a JSON array of the active applications the caller may view. When nothing
        /// qualifies, the output is just "[]".
        /// </summary>
        private static async Task ListApplicationsAsync(AhHttpContext context, LoggedResponseStream output)
        {
            StandardApiHandler.EnsureMethod(context, "GET", "HEAD", "POST");

            using (var writer = new JsonTextWriter(new StreamWriter(output, Privobex.PrivobexLib.UTF8Encoding, 16, true)))
            {
                writer.WriteStartArray();

                var serializer = JsonSerializer.Create();
                var apps = await DB.Applications_GetApplicationsAsync(active_Indicator: YNIndicator.Yes);
                // Filtering happens per application with the view privilege, so applications the
                // user cannot see are left out silently rather than causing an error.
                foreach (var a in apps.Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ViewApplication, null, a.Application_Id)))
                    serializer.Serialize(writer, new ApplicationInfo(a));

                writer.WriteEndArray();
            }
        }

        /// <summary>
        /// Reads a JSON body when the media type is application/json and otherwise binds form
        /// fields. Checks on required fields are left to the caller.
        /// </summary>
        private static CloneApplication ParseCloneApplication(AhHttpRequest request)
        {
            if (request.ContentType.Split(';')[0].Trim() == "application/json")
            {
                using (var reader = new JsonTextReader(new StreamReader(request.InputStream, Privobex.PrivobexLib.UTF8Encoding)))
                    return JsonSerializer.Create().Deserialize<CloneApplication>(reader);
            }
            else
            {
                return ReadFormData<CloneApplication>(request);
            }
        }

        /// <summary>
        /// Uses the same JSON-or-form selection as the clone parser; the required fields are
        /// checked in ImportApplicationAsync.
        /// </summary>
        private static ImportApplication ParseImportApplication(AhHttpRequest request)
        {
            if (request.ContentType.Split(';')[0].Trim() == "application/json")
            {
                using (var reader = new JsonTextReader(new StreamReader(request.InputStream, Privobex.PrivobexLib.UTF8Encoding)))
                    return JsonSerializer.Create().Deserialize<ImportApplication>(reader);
            }
            else
            {
                return ReadFormData<ImportApplication>(request);
            }
        }

        /// <summary>
        /// Shared by create and update. It requires a non-blank name and, when given, a valid build
        /// number scheme; every other field is optional here.
        /// </summary>
        private static ApplicationInfo ParseBasicApplicationInfo(AhHttpRequest request)
        {
            ApplicationInfo a;
            // The media type must be exactly "application/json"; parameters such as a charset are
            // ignored.
            if (request.ContentType.Split(';')[0].Trim() == "application/json")
            {
                using (var reader = new JsonTextReader(new StreamReader(request.InputStream, Privobex.PrivobexLib.UTF8Encoding)))
                    a = JsonSerializer.Create().Deserialize<ApplicationInfo>(reader);
            }
            else
            {
                a = ReadFormData<ApplicationInfo>(request);
            }

            if (string.IsNullOrWhiteSpace(a.Name))
                throw new HttpException(400, "Missing required \"name\" property.");

            // A null scheme skips validation. Any exception from Validate becomes a 400 that lists
            // the allowed scheme values.
            if (a.BuildNumberScheme != null)
            {
                try
                {
                    BuildNumberSchemes.Validate(a.BuildNumberScheme);
                }
                catch
                {
                    throw new HttpException(400, "Invalid value for \"buildNumberScheme\" property. Must be one of: " + string.Join(", ", BuildNumberSchemes.GetValues()));
                }
            }

            return a;
        }

        /// <summary>
        /// Returns null when groupName is absent, which means no group on create and the existing
        /// group on update. Otherwise it loads all groups and matches the name case-insensitively,
        /// so "web" finds "Web".
        /// </summary>
        private static int? ParseApplicationGroup(ApplicationInfo a)
        {
            int? groupId = null;
            if (a.GroupName != null)
            {
                var group = DB.ApplicationGroups_GetApplicationGroups().FirstOrDefault(g => g.ApplicationGroup_Name.Equals(a.GroupName, StringComparison.OrdinalIgnoreCase));
                if (group == null)
                    throw new HttpException(400, "Invalid value for \"groupName\" property. Application group \"" + a.GroupName + "\" not found.");
                groupId = group.ApplicationGroup_Id;
            }

            return groupId;
        }

        /// <summary>
        /// Applies only the non-null configuration fields from the request to a copy of
        /// initialConfig and returns that copy.
        /// </summary>
        private static ApplicationConfiguration ParseApplicationConfiguration(ApplicationInfo a, ApplicationConfiguration initialConfig)
        {
            // Serializing and then deserializing yields a separate instance, so the changes below
            // do not alter the configuration object that was passed in.
            var appCfg = initialConfig.SerializeToPersistedObjectXml().DeserializeFromPersistedObjectXml<ApplicationConfiguration>(true);
            if (a.AllowIssues != null)
                appCfg.AllowBuildMasterIssues = a.AllowIssues.Value;

            if (a.BuildPageDescription != null)
                appCfg.BuildPagesText = a.BuildPageDescription;

            if (a.ReleaseUsage != null)
            {
                // Parsing ignores case, so "optional" maps to the Optional setting; an
                // unrecognised value gives 400.
                if (!Enum.TryParse<ReleaseUsageSettings>(a.ReleaseUsage, true, out var setting))
                    throw new HttpException(400, "Invalid value for \"releaseUsage\" property. Must be one of: Required, Optional, or Disabled.");

                appCfg.ReleaseUsage = setting;
            }

            if (a.ArtifactUsage != null)
            {
                if (!Enum.TryParse<ArtifactStorageMode>(a.ArtifactUsage, true, out var mode))
                    throw new HttpException(400, "Invalid value for \"artifactUsage\" property. Must be one of: FileSystem, AssetDirectory, or None.");

                appCfg.ArtifactStorageMode = mode;
            }

            if (a.ArtifactAssetDirectory != null)
            {
                appCfg.ArtifactAssetSourceId = a.ArtifactAssetDirectory;
            }

            return appCfg;
        }

        /// <summary>
        /// The create path: new applications begin from CreateDefaultNew defaults, with the
        /// request's settings layered on top.
        /// </summary>
        private static (ApplicationInfo info, int? appGroupId, ApplicationConfiguration appConfig) ParseApplicationInfo(AhHttpRequest request)
        {
            var a = ParseBasicApplicationInfo(request);
            var groupId = ParseApplicationGroup(a);
            var cfg = ParseApplicationConfiguration(a, ApplicationConfiguration.CreateDefaultNew());
            return (a, groupId, cfg);
        }
    
        /// <summary>
        /// A numeric string is tried as an id first and then as a name. For example, "42" returns
        /// application 42 if it exists, or else an application named "42"; if neither exists, the
        /// result is a 400.
        /// </summary>
        private static async Task<Applications_Extended> GetApplicationAsync(string nameOrId)
        {
            Applications_Extended app = null;
            if (int.TryParse(nameOrId, out var appId))
                app = await DB.Applications_GetApplicationAsync(applicationId: appId);
            if (app == null)
                app = await DB.Applications_GetApplicationAsync(applicationName: nameOrId);
            if (app == null)
                throw new HttpException(400, "Application " + nameOrId + " not found.");

            return app;
        }

        /// <summary>
        /// Reflects over properties and binds them to form data using the JsonPropertyAttribute name.
        /// </summary>
        private static T ReadFormData<T>(AhHttpRequest request) where T : new()
        {
            // Requires a parameterless constructor. Properties without a matching form field keep
            // their default values, so omitted fields stay null for nullable types.
            T item = new T();
            foreach (var prop in typeof(T).GetProperties())
            {
                var jpa = prop.GetCustomAttribute<JsonPropertyAttribute>();
                string n;
                // Properties without a JsonProperty name, and fields missing from the request, are
                // skipped.
                if ((n = jpa?.PropertyName) != null && request[n] != null)
                {
                    // Nullable types convert to their underlying type, so the form value "true"
                    // becomes a bool for a bool? property. A value that cannot be converted, such
                    // as "abc" for an int, throws from Convert.ChangeType.
                    var value = Convert.ChangeType(request[n], Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
                    prop.SetValue(item, value);
                }
            }

            return item;
        }

        /// <summary>
        /// The router uses this factory to build a new handler around each URL that matches
        /// UrlRegex.
        /// </summary>
        static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new ApplicationManagementApiHandler(match);
    }
#pragma warning restore 618
}
