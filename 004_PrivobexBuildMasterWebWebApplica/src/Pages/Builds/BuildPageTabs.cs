/*
 * Builds the tab strip for a build's pages, used by build pages and by execution details of a
 * build. Each entry in the fixed list is kept unless the application's configuration hides it:
 * Code needs a Git repository source, while Packages & Dependencies and Tests need their display
 * settings. Each tab's link takes its path segment from the target page's BuildPageUrl attribute,
 * and Items is also read by BuildPageBase to title its banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

internal sealed class BuildPageTabs : SimplePageControl
{
    /// <summary>
    /// List order is tab order; the names are also matched as strings in the filters below, so a
    /// rename must change both.
    /// </summary>
    private static readonly List<(string, Type)> pageTypes =
        [
            ("Build Overview", typeof(BuildOverviewPage)),
            ("Code", typeof(BuildCodePage)),
            ("Tests", typeof(BuildUnitTestsPage)),
            ("Packages & Dependencies", typeof(PackagesAndDependenciesPage)),
            ("Artifacts", typeof(ListBuildArtifactsPage)),
            ("Deployments & Executions", typeof(Web.WebApplication.Pages.Builds.Deploy.ListBuildExecutionsPage))
        ];

    public BuildPageTabs(BuildPageBase page)
        : this(page, ((ISecuredByApplication)page).ApplicationId, page.BuildId, page.ReleaseNumber, page.BuildNumber)
    {
    }
    /// <summary>
    /// Throws when the execution has no build id, since the nullable id is read with Value.
    /// </summary>
    public BuildPageTabs(ExecutionDetailsPage page)
        : this(page, (ApplicationId)page.ExecutionInfo.ApplicationId, page.ExecutionInfo.BuildId!.Value, page.ExecutionInfo.ReleaseNumber, page.ExecutionInfo.BuildNumber)
    {
    }
    /// <summary>
    /// Filled by the constructor with one entry per shown tab.
    /// </summary>
    public List<(string Name, string Url, bool IsCurrent)> Items { get; set; } = [];

    private BuildPageTabs(BuildMasterSimplePage page, ApplicationId applicationId, int buildId, string releaseNumber, string buildNumber)
    {
        var app = ApplicationCache.GetApplication(applicationId).ApplicationConfiguration;

        foreach (var (name, type) in pageTypes)
        {
            if (name == "Code" && !app.Sources.HasFlag(ApplicationSources.GitRepository))
                continue;
            if (name == "Packages & Dependencies" && !app.DisplayBuildDepends)
                continue;
            if (name == "Tests" && !app.DisplayBuildTests)
                continue;

            // Exact type match, so a subclass of a tab's page is not marked current.
            var isCurrent = page.GetType() == type;
            var urlFragment = type.GetCustomAttribute<BuildPageUrlAttribute>()?.RelativeUrl;

            string url;
            // Unlike the base page, an empty slug still takes the friendly form here; a missing build
            // number falls back to the build id form.
            if (app.Slug == null || string.IsNullOrEmpty(buildNumber))
                url = $"/applications/{applicationId.Id}/builds/{urlFragment}?buildId={buildId}";
            else
                url = $"/applications/{app.Slug}/builds/{AH.CoalesceString(releaseNumber, "-")}/{buildNumber}/{urlFragment}";

            this.Items.Add((name, url, isCurrent));
        }

        this.Controls.Add(
            new HollowTabs(
                from p in this.Items
                select new Tab(p.Name, p.Url, p.IsCurrent)
            )
        );
    }
}
