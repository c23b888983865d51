using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.CIBadge;

[CanonicalRegexUrl]
internal sealed partial class CIBadgeApiHandler : BuildMasterApiKeySecuredHandler, IPageFreeRegexHandler
{
    /// <summary>
    /// Each badge is loaded from the assembly's embedded resources on first use and then reused for
    /// every request.
    /// </summary>
    private static readonly Lazy<ManifestResourceView> PendingBadge = new(() => GetBadge("Pending"));
    private static readonly Lazy<ManifestResourceView> ExecutingBadge = new(() => GetBadge("Executing"));
    private static readonly Lazy<ManifestResourceView> ErrorBadge = new(() => GetBadge("Error"));
    private static readonly Lazy<ManifestResourceView> NormalBadge = new(() => GetBadge("Normal"));
    private static readonly Lazy<ManifestResourceView> WarningBadge = new(() => GetBadge("Warning"));
    private static readonly Lazy<ManifestResourceView> UnknownBadge = new(() => GetBadge("Unknown"));

    [GeneratedRegex("^/api/ci-badges")]
    public static partial Regex UrlRegex();

    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WrappedApiKey apiKey)
    {
        // This only switches off response logging; the request is still processed normally.
        output.SkipLoggingResponse = true; // don't want to clutter up logs with recurring api calls for badges
        // The key checks run in this order so the 403 message names the first thing that failed:
        // no key given, key not known, then key not allowed for badges.
        if (string.IsNullOrEmpty(apiKey.KeyText))
            throw new HttpException(403, "An API key is required to view CI badges.");

        if (apiKey.Key is null)
            throw new HttpException(403, "The specified API key was not found in the system.");

        if (!apiKey.Key.AllowCIBadgeApi)
            throw new HttpException(403, "The specified API key does not allow access to the CI badge API.");

        HandleUserImpersonation(context, apiKey.Key);

        // Only the part of the path after the prefix is used to choose the endpoint. For example
        // "/api/ci-badges/image/" becomes "image".
        var endpoint = context.Request.Url.AbsolutePath["/api/ci-badges".Length..].Trim('/');

        StandardApiHandler.EnsureMethod(context, "GET", "POST");

        // The lookup runs before the endpoint is checked, so an invalid endpoint still costs one
        // database search before it gets a 400.
        var execution = await FindBuildExecutionAsync(context);

        if (string.Equals(endpoint, "image", StringComparison.OrdinalIgnoreCase))
        {
            await WriteImageResponseAsync(context, output, execution);
        }
        else if (string.Equals(endpoint, "link", StringComparison.OrdinalIgnoreCase))
        {
            WriteLinkResponse(context, execution);
        }
        else
        {
            throw new HttpException(400, "Invalid endpoint.");
        }
    }

    private static async Task<PipelineStageTargetExecutions_Extended?> FindBuildExecutionAsync(AhHttpContext context)
    {
        // Form values are read first and query string values second, so a query string value
        // overwrites a form value with the same key.
        var variables = GetVariables([context.Request.Form, context.Request.QueryString]);

        // by default, checks if the LAST build in the system is executing or valid
        // "latest build" is really kind of a misnomer, because there is no such thing as the latest build
        // ... They are published independently and do not specifically relate to one another
        // ... What usually happens is the CI process executes, which will update the source/branch for a specific application
        // ... MOST of the time this is the same application, so it "looks" like it's updating the latest build
        // ... but if the CI process is updating one app and it ALSO publishes some other releases, the badge will be for the wrong app

        using var db = new DB.Context();

        int? appId = null;

        // $ApplicationId takes precedence over $ApplicationName. If the id does not parse, or the
        // name is not in the cache, no execution is returned and no privilege check is made.
        if (variables.TryGetValue("$ApplicationId", out var appIdText))
        {
            appId = appIdText.ParseInt();
            if (appId is not int)
                return null;
        }
        else if (variables.TryGetValue("$ApplicationName", out string? appName))
        {
            appId = ApplicationCache.GetApplication(appName)?.Application_Id;
            if (appId is null)
                return null;
        }

        // this is fundamentally hard because there is no enterprise construct; you can have two apps with the same name...

        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ViewApplication, null, appId);

        string? releaseNumber = null;
        // $ReleaseNumber is only used when an application was given, and $BuildNumber only when a
        // release number is present. Any other combination falls back to searching more widely.
        if (appId is int)
        {
            // just look for the release number variable
            variables.TryGetValue("$ReleaseNumber", out releaseNumber);
        }

        string? buildNumber = null;
        if (releaseNumber is not null)
        {
            variables.TryGetValue("$BuildNumber", out buildNumber);
        }

        IList<Builds_Extended> builds;
        if (buildNumber is not null)
        {
            var singleBuild = await db.Builds_GetBuildAsync(appId, releaseNumber, buildNumber);
            builds = singleBuild is null ? Array.Empty<Builds_Extended>() : [singleBuild];
        }
        else
        {
            builds = await db.Builds_GetBuildsAsync(appId, releaseNumber);
        }

        if (builds.Count == 0)
            return null;

        // Once the four lookup keys are removed, whatever is left must match as a runtime variable
        // or function on the candidate build.
        variables.Remove("$ApplicationId");
        variables.Remove("$ApplicationName");
        variables.Remove("$ReleaseNumber");
        variables.Remove("$BuildNumber");

        Builds_Extended? build = null;
        if (variables.Count > 0)
        {
            // need to match all the built-in runtime variables to account for functions
            foreach (var candidate in builds.OrderByDescending(b => b.CreatedOn_Date))
            {
                // Builds are tried newest first, so the most recent build that matches every
                // remaining variable is the one chosen.
                if (await IsBuildMatchAsync(candidate, variables))
                {
                    build = candidate;
                    break;
                }
            }
        }
        else
        {
            // filter by date; find most recent build...
            build = builds.Aggregate((Builds_Extended b1, Builds_Extended b2) => b1.CreatedOn_Date > b2.CreatedOn_Date ? b1 : b2);
        }

        if (build is null)
            return null;

        // CI badges only currently supports build execution types
        var buildPipeline = PipelineCache.GetPipeline((ApplicationId)build.Application_Id, build.Pipeline_Name);
        // Only the first stage of the build's pipeline is looked at. If the pipeline has no
        // stages, there is no execution to report.
        var buildExecutionStageName = buildPipeline.Pipeline?.Stages.FirstOrDefault()?.Name;
        if (buildExecutionStageName is null)
            return null;

        var stageTargets = await db.Builds_GetStageTargetExecutionsAsync(buildId: build.Build_Id, stageName: buildExecutionStageName);

        if (stageTargets.Count == 0)
            return null;

        // environment is ignored because it has to match the most recent valid build

        return stageTargets.Aggregate((e1, e2) => e1.Execution_Id > e2.Execution_Id ? e1 : e2);
    }

    /// <summary>
    /// A build matches only if every given variable equals the build's value, ignoring case. A
    /// variable that cannot be resolved compares as an empty string, so "$X=" matches when X is
    /// absent.
    /// </summary>
    private static async Task<bool> IsBuildMatchAsync(Builds_Extended build, Dictionary<string, string> variables)
    {
        var context = new BuildMasterVariableEvaluationContext(
            new SimpleBuildMasterContext(
                applicationId: build.Application_Id,
                releaseId: build.Release_Id,
                buildId: build.Build_Id
            )
        );

        foreach (var kvp in variables)
        {
            RuntimeVariableName varName = RuntimeVariableName.Parse(kvp.Key);
            // A plain variable is tried first. If that gives nothing, the name is evaluated as a
            // function with no arguments.
            var runtimeValue = context.TryGetVariableValue(varName)
                ?? await context.TryEvaluateFunctionAsync(varName, Array.Empty<RuntimeValue>());
            string varValue = runtimeValue?.AsString() ?? string.Empty;

            // if you specify a value that doesn't exist, just gtfo
            if (!string.Equals(kvp.Value, varValue, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    private static async Task WriteImageResponseAsync(AhHttpContext context, LoggedResponseStream output, PipelineStageTargetExecutions_Extended? execution)
    {
        context.Response.ContentType = "image/svg+xml";

        // The run state (pending or executing) is checked before the final status. Any status code
        // other than S, W or E shows the unknown badge.
        var resource = execution is null ? UnknownBadge.Value.Memory
            : execution.ExecutionRunState_Code == "P" ? PendingBadge.Value.Memory
            : execution.ExecutionRunState_Code == "X" ? ExecutingBadge.Value.Memory
            : execution.ExecutionStatus_Code == "S" ? NormalBadge.Value.Memory
            : execution.ExecutionStatus_Code == "W" ? WarningBadge.Value.Memory
            : execution.ExecutionStatus_Code == "E" ? ErrorBadge.Value.Memory
            : UnknownBadge.Value.Memory;

        // badges are stored brotli-compressed; if the client can't handle it, we'll stream the decompressed badge. If they can handle it, just yeet it out the pipe
        bool supportsBrotli = context.Request.GetSupportedCompressionModes().HasFlag(ContentCompression.Brotli);
        if (supportsBrotli)
        {
            // The stored bytes are already Brotli-compressed, so they are sent as they are with a
            // matching Content-Encoding header.
            context.Response.AppendHeader("Content-Encoding", "br");
            await context.Response.OutputStream.WriteAsync(resource, context.CancellationToken);
        }
        else
        {
            // Clients that do not accept Brotli get the badge decompressed as it streams out.
            using var stream = new BrotliStream(new ReadOnlyMemoryStream(resource), CompressionMode.Decompress);
            await stream.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
        }
    }

    private static void WriteLinkResponse(AhHttpContext context, PipelineStageTargetExecutions_Extended? execution)
    {
        if (execution is null)
            throw new HttpException(400, "no matching build found");

        // If the "page" parameter is missing, it defaults to "build".
        var linkVariation = context.Request["page"].CoalesceString("build");
        string url;
        if (string.Equals(linkVariation, "build", StringComparison.OrdinalIgnoreCase))
            url = BuildOverviewPage.BuildUrl(execution);
        else if (string.Equals(linkVariation, "release", StringComparison.OrdinalIgnoreCase))
            url = ReleaseOverviewPage.BuildUrl(execution.Application_Id!.Value, execution.Release_Id!.Value);
        else if (string.Equals(linkVariation, "application", StringComparison.OrdinalIgnoreCase))
            url = ApplicationOverviewPage.BuildUrl(execution.Application_Id!.Value);
        else if (string.Equals(linkVariation, "execution", StringComparison.OrdinalIgnoreCase))
            url = ExecutionDetailsPage.BuildUrl(execution.Execution_Id);
        else
            throw new HttpException(400, "invalid value for \"page\" parameter");

        // change from temporary redirect to "See Other" which will cause a GET to be sent back...
        context.Response.StatusCode = (int)HttpStatusCode.SeeOther;
        // The response body is left empty; only the status and the Location header are set.
        context.Response.RedirectLocation = url;

    }

    private static ManifestResourceView GetBadge(string name)
    {
        // Each resource name is built from the handler's namespace, for example
        // "<namespace>.Pending.svg.br".
        return typeof(CIBadgeApiHandler).Assembly.GetManifestResourceView(typeof(CIBadgeApiHandler).Namespace + '.' + name + ".svg.br");
    }

    internal static Dictionary<string, string> GetVariables(params NameValueCollection[] collections)
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var collection in collections)
        {
            foreach (string key in collection.Keys)
            {
                // Only keys starting with "$" count as variables. When a key has several values,
                // the last one wins.
                if (key.StartsWith("$"))
                {
                    foreach (var value in collection.GetValues(key)!)
                        variables[key] = value;
                }
            }
        }

        return variables;
    }

    /// <summary>
    /// A new handler instance is created for each matched request.
    /// </summary>
    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new CIBadgeApiHandler();
}
