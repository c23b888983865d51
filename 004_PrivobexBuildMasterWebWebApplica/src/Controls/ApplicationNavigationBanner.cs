/*
 * Builds the header for application pages: a breadcrumb banner that holds an optional group crumb,
 * then an application crumb with its icon and the page title, followed by a dropdown navigation
 * bar for the application. The typed constructors for execution records run the main constructor
 * first and then append release, build and execution crumbs from the record's fields. The class
 * implements IEnumerable only so that C# collection-initializer syntax can call its Add methods;
 * enumerating it throws.
 */
using System.Collections;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Controls;

internal sealed class ApplicationNavigationBanner : SimplePageControl, IEnumerable
{
    /// <summary>
    /// Passes a null name so the main constructor takes the name from ApplicationCache.
    /// </summary>
    public ApplicationNavigationBanner(ApplicationId applicationId, string bannerTitle, params BannerSection[] bannerSections)
        : this(applicationId.Id, null, bannerTitle, bannerSections)
    {
    }
    public ApplicationNavigationBanner(int applicationId, string bannerTitle, params BannerSection[] bannerSections)
        : this(applicationId, null, bannerTitle, bannerSections)
    {
    }
    public ApplicationNavigationBanner(int applicationId, string applicationName, string bannerTitle, params BannerSection[] bannerSections)
    {
        // A params array is empty rather than null when no sections are passed, so this throws
        // only on an explicit null.
        ArgumentNullException.ThrowIfNull(bannerSections, nameof(bannerSections));

        var app = ApplicationCache.GetApplication(applicationId);
        // An explicitly supplied name overrides the cached application name.
        applicationName ??= app.Application_Name;
        this.BreadcrumbBanner = new BreadcrumbBanner(bannerSections);
        this.BreadcrumbBanner.Banner.WrapperCssClasses.Add("application-navigation-banner");
        // The group crumb is added first so it appears before the application crumb, linking to
        // the all-applications page for that group id.
        if (app.ApplicationGroup_Id != null)
            this.BreadcrumbBanner.Breadcrumb.Add(app.ApplicationGroup_Name, AllApplicationsPage.BuildUrl(app.ApplicationGroup_Id.Value));

        // Added as a raw Li rather than through Add(name, href) so that the crumb can hold the
        // icon next to the name.
        this.BreadcrumbBanner.Breadcrumb.Controls.Add(
            new Li
            (
                new A
                (
                    new ApplicationIcon(app, ApplicationIconSize.Icon16),
                    applicationName
                )
                {
                    Href = ApplicationOverviewPage.BuildUrl(applicationId)
                }
            )
        );

        this.BreadcrumbBanner.Heading.InnerText = bannerTitle;
        this.NavBar = new ApplicationDropdownNavigationBar { ApplicationId = applicationId };
        // Adding the banner before the nav bar sets their order in the control tree.
        this.Controls.Add(this.BreadcrumbBanner, this.NavBar);
    }

    /// <summary>
    /// After the application crumb, this appends Release (only when the execution has one), then
    /// Builds, then the build number, then Executions.
    /// </summary>
    public ApplicationNavigationBanner(int applicationId, string bannerTitle, PipelineStageTargetExecutions_Extended exec, params BannerSection[] sections)
        : this(applicationId, exec.Application_Name, bannerTitle, sections)
    {
        if (exec.Release_Id != null)
            this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl((ApplicationId)exec.Application_Id, exec.Release_Id.Value));

        this.BreadcrumbBanner.Add("Builds", ListBuildsPage.BuildUrl((ApplicationId)exec.Application_Id));
        this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
        this.BreadcrumbBanner.Add("Executions", ListBuildExecutionsPage.BuildUrl(exec));
    }

    /// <summary>
    /// Same crumb sequence as the pipeline-stage overload, read from a build execution record.
    /// </summary>
    public ApplicationNavigationBanner(int applicationId, string bannerTitle, BuildExecutions_Extended exec, params BannerSection[] sections)
       : this(applicationId, exec.Application_Name, bannerTitle, sections)
    {
        if (exec.Release_Id != null)
            this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl((ApplicationId)exec.Application_Id, exec.Release_Id.Value));

        this.BreadcrumbBanner.Add("Builds", ListBuildsPage.BuildUrl((ApplicationId)exec.Application_Id));
        this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
        this.BreadcrumbBanner.Add("Executions", ListBuildExecutionsPage.BuildUrl(exec));
    }

    /// <summary>
    /// Same crumb sequence again, read from a deployment execution record.
    /// </summary>
    public ApplicationNavigationBanner(int applicationId, string bannerTitle, PipelineStageDeploymentExecutions_Extended exec, params BannerSection[] sections)
        : this(applicationId, exec.Application_Name, bannerTitle, sections)
    {
        if (exec.Release_Id != null)
            this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl((ApplicationId)exec.Application_Id, exec.Release_Id.Value));

        this.BreadcrumbBanner.Add("Builds", ListBuildsPage.BuildUrl((ApplicationId)exec.Application_Id));
        this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
        this.BreadcrumbBanner.Add("Executions", ListBuildExecutionsPage.BuildUrl(exec));
    }

    public ApplicationNavigationBanner(int applicationId, string bannerTitle, Executions_Related exec, params BannerSection[] sections)
        : this(applicationId, exec.Application_Name, bannerTitle, sections)
    {
        // These four mode codes get release and build crumbs plus a date crumb; "D" gets a Change
        // Scripts crumb; any other code adds nothing beyond the base crumbs.
        if (exec.ExecutionMode_Code is "B" or "T" or "S" or "H")
        {
            if (exec.Release_Id != null)
                this.BreadcrumbBanner.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl((ApplicationId)exec.Application_Id, exec.Release_Id.Value));

            // Build crumbs appear only when the execution is tied to a build.
            if (exec.Build_Id != null)
            {
                this.BreadcrumbBanner.Add("Builds", ListBuildsPage.BuildUrl((ApplicationId)exec.Application_Id));
                this.BreadcrumbBanner.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
                this.BreadcrumbBanner.Add("Executions", ListBuildExecutionsPage.BuildUrl(exec));
            }

            // The last crumb is the creation date in the long format, with no link.
            this.BreadcrumbBanner.Add(WUtil.FormatUtcDateTime(exec.CreatedOn_Date, DateTimeFormat.Long));
        }
        else if (exec.ExecutionMode_Code == "D")
        {
            this.Add("Change Scripts", ChangeScriptsOverviewPage.BuildUrl(exec.Application_Id.Value));
        }
    }

    /// <summary>
    /// Takes no banner sections and passes an empty collection to the main constructor.
    /// </summary>
    public ApplicationNavigationBanner(int applicationId, string bannerTitle, DatabaseChangeScriptExecutions_Extended exec)
       : this(applicationId, exec.Application_Name, bannerTitle, [])
    {
        this.Add("Change Scripts", ChangeScriptsOverviewPage.BuildUrl((int)exec.Application_Id));
    }

    public BreadcrumbBanner BreadcrumbBanner { get; }

    public Div NavBar { get; }

    public void Add(string name, string href) => this.BreadcrumbBanner.Breadcrumb.Add(name, href);
    /// <summary>
    /// The href delegate is invoked only when add is true, so the URL for a skipped crumb is never
    /// built.
    /// </summary>
    public void Add(string name, Func<string> href, bool add) { if (add) this.Add(name, href()); }

    /// <summary>
    /// Present only to satisfy collection-initializer rules; enumeration is not supported.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => throw new NotSupportedException();
}
