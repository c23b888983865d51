/*
 * Base for the build pages: it finds one build either by numeric id or by release and build
 * number, then renders a banner, a tab strip, onboarding controls and the subclass's content
 * around it. The build model loads lazily on first read of Model or Build, so the route values and
 * application id must already be bound by then. Subclasses add content through
 * AddPageContentAsync, or AddPageContent when that returns null, and use BuildPageBuildUrl for
 * links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

internal abstract class BuildPageBase : BuildMasterSimplePage, ISecuredByApplication, IApplicationHandler
{
    /// <summary>
    /// The factory runs at most once per page instance, on the first read of Model or Build.
    /// </summary>
    private readonly Lazy<BuildModel> getBuildModel;

    public BuildPageBase()
    {
        this.getBuildModel = new Lazy<BuildModel>(
            valueFactory: () =>
            {
                // With no build number the build is found by BuildId; a partial render preloads it
                // with uncommitted data.
                if (string.IsNullOrEmpty(this.BuildNumber))
                {
                    return this.IsPartialRender()
                        ? BuildModel.PreloadWithUncommittedData(this.BuildId)
                        : new BuildModel(this.BuildId, db: null);
                }
                else
                {
                    // A release number of "-" means no release and is passed as null, matching the
                    // "-" that the URL builders write when there is no release; an unknown build
                    // ends in a 404.
                    var build = Builds_GetBuild(this.ApplicationId, this.ReleaseNumber.NullIf("-"), this.BuildNumber) ?? throw new HttpException(404, "Build not found.");
                    return new BuildModel(build, db: null);
                }
            }
        );
    }

    /// <summary>
    /// Optional because friendly URLs carry release and build number instead; it then stays 0 until
    /// CreateChildControlsAsync copies it from the loaded build.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int BuildId { get; set; }
    public string? ReleaseNumber { get; set; }
    public string? BuildNumber { get; set; }

    protected BuildModel Model => this.getBuildModel.Value;
    protected Builds_Extended Build => this.getBuildModel.Value.Build;
    protected BuildMaster.ApplicationId ApplicationId => ((IApplicationHandler)this).ApplicationId;
    BuildMaster.ApplicationId ISecuredByApplication.ApplicationId => this.ApplicationId;

    BuildMaster.ApplicationId IApplicationHandler.ApplicationId { get; set; }

    protected static string BuildPageBuildUrl<TPage>(BuildMaster.ApplicationId applicationId, int buildId) where TPage : BuildPageBase, new()
        => BuildPageBuildUrl<TPage>(applicationId, buildId, null, null);
    /// <summary>
    /// Uses /applications/{slug}/builds/{release or -}/{build number}/{fragment} only when both
    /// slug and build number are non-empty; otherwise the id form is used. Example: application 7,
    /// build 42, no slug, fragment "code" gives /applications/7/builds/code?buildId=42.
    /// </summary>
    protected static string BuildPageBuildUrl<TPage>(BuildMaster.ApplicationId applicationId, int buildId, string releaseNumber, string buildNumber, params KeyValuePair<string, object?>[]? args) where TPage : BuildPageBase, new()
    {
        var urlFragment = typeof(TPage).GetCustomAttribute<BuildPageUrlAttribute>()?.RelativeUrl;
        var appSlug = ApplicationCache.GetApplication(applicationId)?.ApplicationConfiguration?.Slug;
        string baseUrl;

        if (string.IsNullOrEmpty(appSlug) || string.IsNullOrEmpty(buildNumber))
        {
            // Builds a new array, so a null args becomes just the buildId pair.
            args = [.. args ?? [], new("buildId", buildId)];
            baseUrl = $"/applications/{applicationId.Id}/builds/{urlFragment}";
        }
        else
        {
            baseUrl = $"/applications/{appSlug}/builds/{AH.CoalesceString(releaseNumber, "-")}/{buildNumber}/{urlFragment}";
        }

        var argsPart = "";
        if (args.Length > 0)
            argsPart = "?" + string.Join("&", args.Select(a => $"{a.Key}={a.Value}"));

        return baseUrl + argsPart;
    }

    protected override async Task CreateChildControlsAsync()
    {
        if (this.Build == null)
        {
            this.Context.Response.StatusCode = 404;
            AhControls.Add(
                this.MainContent,
                new ApplicationNavigationBanner(this.ApplicationId, "Unknown Build"),
                new ContentContainer(
                    new H1($"Build (ID={this.BuildId}) does not exist.")
                ));
        }
        else
        {
            // Set before the tabs and banner are created so their links carry a real id when the
            // build came from release and build number.
            if (this.BuildId == 0)
                this.BuildId = this.Build.Build_Id;

            this.Title = $"{this.Title} | {this.Build.Application_Name} {this.Build.Release_Name} Build {this.Build.Build_Number}";

            // Created before the banner because the banner's title is the name of the current tab.
            var tabs = new BuildPageTabs(this);

            this.MainContent.Add(this.GetBanner(tabs));

            var pageContent = new ContentContainer();
            // A non-null task from the async hook wins; the sync hook runs only when it returns
            // null, which is the default.
            var addContentTask = this.AddPageContentAsync(pageContent.Controls);
            if (addContentTask != null)
                await addContentTask;
            else
                this.AddPageContent(pageContent.Controls);

            this.MainContent.Add(
                new ContentContainer(
                    new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                    new Div(tabs),
                    pageContent
                )
            );
        }
    }

    protected virtual void AddPageContent(SimpleControlCollection pageContent)
    {
    }
    protected virtual Task? AddPageContentAsync(SimpleControlCollection pageContent)
    {
        return null;
    }
    protected virtual ApplicationNavigationBanner GetBanner(BuildPageTabs tabs)
    {
        var banner = new ApplicationNavigationBanner(this.Build.Application_Id, tabs.Items.FirstOrDefault(p => p.IsCurrent).Name);

        // A build in a release links back to that release's overview; otherwise the banner links
        // to the application's build list.
        if (this.Build.Release_Id != null)
            banner.Add("Release " + this.Build.Release_Name, ReleaseOverviewPage.BuildUrl(this.Build.Application_Id, this.Build.Release_Id.Value));
        else
            banner.Add("Builds", ListBuildsPage.BuildUrl(this.Build.Application_Id));

        banner.Add("Build " + this.Build.Build_Number, BuildOverviewPage.BuildUrl(this.Build.Application_Id, this.BuildId, this.ReleaseNumber, this.BuildNumber));

        return banner;
    }
}
