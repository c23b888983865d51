/*
 * Serves as the base for pages that create a build or an import. On initialization it shows a
 * warning instead of the form when the application requires releases and has no active one.
 * Derived pages call GetBuildTypes or GetImportTypes to list what a new build can be based on.
 * That list is produced lazily in tiers: active releases first, then pipelines with stages, then
 * scripts whose names carry the prefix. Each later tier appears only when returnAll is set or the
 * earlier tiers came up empty.
 */
using System.Collections;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

internal abstract class CreateBuildPageBase : BuildMasterSimplePage, ISecuredByApplication
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    protected override Task InitializeAsync()
    {
        var app = ApplicationCache.GetApplication(this.ApplicationId);
        var appConfig = app.ApplicationConfiguration;
        // A warning is needed only when releases are mandatory and the active-release query
        // returns nothing.
        if (appConfig.ReleaseUsage == ReleaseUsageSettings.Required && DB.Releases_GetReleasesSlim(this.ApplicationId, "Active", 1).Count == 0)
        {
            this.Title = "Create New Build";
            MainContent.Add(
                new InfoBox(
                    InfoBoxType.Warning,
                    new B("There are no active releases."),
                    new P("You need to ", new A(CreateReleasePage.BuildUrl(this.ApplicationId, this.Context.Request.RawUrl), "create a release"), " before you can create a build.")
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
            // Returning here skips base.InitializeAsync, so only the warning and the close button
            // are added.
            return Task.CompletedTask;
        }

        return base.InitializeAsync();
    }

    /// <summary>
    /// With returnAll false, one active release means only that release is yielded. With no
    /// releases, pipelines that have stages are yielded. With neither, matching scripts are
    /// yielded.
    /// </summary>
    private static IEnumerable<object> GetBuildOrImportTypes(string buildOrImport, ApplicationId applicationId, bool returnAll = false)
    {
        // The context is declared inside the iterator, so it stays open until enumeration finishes
        // or the enumerator is disposed.
        using var db = new DB.Context();
        var openReleases = db.Releases_GetReleasesSlim(applicationId, "Active");

        bool hasOpenRelease = false;
        foreach (var release in openReleases)
        {
            hasOpenRelease = true;
            yield return release;
        }

        // This early stop is what makes releases take precedence over pipelines and scripts.
        if (!returnAll && hasOpenRelease)
            yield break;

        var existingPipelines = PipelineCache.GetApplicationPipelines(applicationId, false, false);
        bool hasPipelineType = false;
        foreach (var p in existingPipelines)
        {
            // Pipelines with no stages are skipped and do not count toward hasPipelineType.
            if (p.Pipeline.Stages.Count <= 0)
                continue;

            hasPipelineType = true;
            // Execution reaches this point with active releases only when returnAll is set, so
            // this filter only removes pipelines in that case. It drops pipelines already bound to
            // an active release.
            if (openReleases.Any(r => r.Pipeline_Name == p.ToAppRelativeId(r.Application_Id)))
                continue;

            yield return p;
        }

        if (returnAll || !hasPipelineType)
        {
            using var raftSource = new RaftItemSource(false);
            foreach (var job in raftSource.GetItems(applicationId, RaftItemType.Script, RaftItemType.OtterScript))
            {
                // A script is kept only if its name starts with the prefix, case-insensitively.
                // Names starting with "BuildDockerImage" are excluded even for the "Build" prefix.
                if (!job.Name.StartsWith(buildOrImport, StringComparison.OrdinalIgnoreCase) || job.Name.StartsWith("BuildDockerImage", StringComparison.OrdinalIgnoreCase))
                    continue;

                yield return job;
            }
        }
    }

    protected static IEnumerable<object> GetImportTypes(ApplicationId applicationId, bool returnAll = false) => GetBuildOrImportTypes("Import", applicationId, returnAll);

    protected static IEnumerable<object> GetBuildTypes(ApplicationId applicationId, bool returnAll = false) => GetBuildOrImportTypes("Build", applicationId, returnAll);
}
