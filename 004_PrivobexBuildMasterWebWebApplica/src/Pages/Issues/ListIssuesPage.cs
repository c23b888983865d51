/*
 * Renders an application's issue list. It loads the application and the viewer's manage rights.
 * When no issue tracker is connected and built-in issues are off, it shows an onboarding box and
 * stops. Otherwise it builds an issues table from the database. Query-string arguments pick the
 * release and the row count. The same dropdown controls feed both a head filter bound to the table
 * and the navigation banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues;

[CanonicalUrl("/issues")]
[PageTitle("Issues")]
[SecuredTaskRequired(BuildMasterSecuredTask.Issues_ViewIssues)]
internal sealed class ListIssuesPage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Only the release number is carried into the URL; Status, Type and Count are left off, so a
    /// built link starts with their defaults.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, string? releaseNumber = null) => BuildUrlBase<ListIssuesPage>(applicationId, Arg(nameof(ReleaseNumber), releaseNumber));

    [QueryStringArgument(IsOptional = true)]
    public string? ReleaseNumber { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Status { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Count { get; set; }

    protected override void CreateChildControls()
    {
        // An unknown application ID stops rendering with an exception instead of showing an empty
        // page.
        var app = ApplicationCache.GetApplication(this.ApplicationId) ?? throw new InvalidOperationException($"Application ID={this.ApplicationId} not found");
        Title = app.Application_Name + " Issues";

        var canManageIssues = this.User.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: this.ApplicationId);
        var canManage = canManageIssues
            || this.User.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: this.ApplicationId);
        // Adding issues needs manage rights and also the application's setting for built-in
        // issues; with that setting off, only pulled issues can appear.
        var canAdd = canManage && app.ApplicationConfiguration.AllowBuildMasterIssues;

        // Only secure resources that are issue tracker projects are kept; the list decides the
        // onboarding case below and is handed to the synced-info block later.
        var secureTrackers = DB.SecureResources_GetSecureResources(this.ApplicationId)
            .Where(ri => ri.Resource is IssueTrackerProject)
            .ToList();

        // The onboarding box is shown only when both sources of issues are missing: no connected
        // tracker and no built-in issues. The connect button inside it is hidden from users
        // without manage rights.
        if (secureTrackers.Count == 0 && !app.ApplicationConfiguration.AllowBuildMasterIssues)
        {
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer(new CuteInfoBox(
                    "Let's Connect an Issue Tracker to this Application!",
                    "When you connect to a Issue Tracker service like Jira, AzureDevOps, GitHub, or YouTrack, BuildMaster will automatically pull issues associated with your application so that you can quickly see release notes, or prevent deployment if there are open issues. You can also update issue statues after deployment.",
                    "issues-configure.svg",
                    [
                        new P("You can also enable a light-weight issue tracker for this application under Settings > Build & Release Features."),
                        new P("To learn more about how this works in BuildMaster, see our ", PrivobexDocsLink.IssueServices(null, "Issue Tracker Services Documentation"), "."),
                        new ActionButtonContainer(
                            new ButtonLink(NewIssueTrackerConnectionPage.BuildUrl(this.ApplicationId), "Connect to an Issue Tracker").ToModalLink()
                        ) { Visible = canManageIssues },
                    ]))
            );
            // Returning here skips the table, filters and banner sections entirely.
            return;
        }

        // A release number that matches no release yields null, the same argument as passing no
        // release number at all.
        var releaseId = this.ReleaseNumber == null ? (int?)null : DB.Releases_GetReleaseSlim(this.ApplicationId, this.ReleaseNumber)?.Release_Id;

        IList<Issues_Extended> issues = DB.Issues_GetIssues(this.ApplicationId, releaseId);
        // "all" is swapped for the real count so the parse below succeeds; for example, with 40
        // issues Count becomes "40" and all 40 rows are taken.
        if (this.Count == "all")
        {
            this.Count = issues.Count.ToString();
        }

        // When ParseInt yields null, 25 rows are shown; the table receives only the first rows of
        // the list.
        var table = new IssuesTable(issues.Take(AH.ParseInt(this.Count) ?? 25), true);
        // A single placeholder row is added, spanning six columns, so an empty result still shows
        // guidance.
        if (table.Body.Rows.Count == 0)
        {
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("There are no issues to display. Please see our ", PrivobexDocsLink.IssueServices("#troubleshooting", "Issue Tracker Services Documentation"), " for help on pulling issues.") { ColumnSpan = 6 }
                )
            );
        }

        var content = new SimplePageControl();
        if (canManage)
        {
            content.Controls.Add(new A(PullIssuesPage.BuildUrl(this.ApplicationId), "sync").ToModalLink(table));
        }

        // The " | " separator is added only when a sync link already precedes the add link.
        if (canAdd)
        {
            if (canManage)
                content.Controls.Add(" | ");

            content.Controls.Add(new A(CreateOrEditIssuePage.BuildUrl(this.ApplicationId, this.ReleaseNumber), "add issue").ToModalLink(table));
        }

        // The option texts double as values, so they match the Count query argument, including
        // "all".
        var countSelect = new Select(
            new[] { 25, 50, 100, 250, 500 }.Select(n => new Option(n.ToString())),
            new Option("all", "all")
        );

        // "any" carries an empty value, which sets no status filter.
        var statusSelect = new Select(
            new Option("any", ""),
            new Option("open"),
            new Option("closed")
        );

        var releaseSelect = new Select(
            new Option("any release", ""),
            DB.Releases_GetReleasesSlim(this.ApplicationId, null).Select(r => new Option(r.Release_Name, r.Release_Number))
        );

        // Types without text are dropped here; the "uncategorized" option sends its own marker
        // value, distinct from the empty "any type".
        var typeSelect = new Select(
            new Option("any type", ""),
            new Option("uncategorized", "<NULL>"),
            DB.Issues_GetIssueTypes().Where(t => t.Type_Text != null).Select(t => new Option(t.Type_Text))
        );

        // Wire the banner filter dropdowns into this table.
        var filter = new SimpleFilter(table);
        // These keys match the query-string property names, so a selection lands in Count,
        // ReleaseNumber, Status and Type on the next request.
        filter.Add("Count", countSelect);
        filter.Add("ReleaseNumber", releaseSelect);
        filter.Add("Status", statusSelect);
        filter.Add("Type", typeSelect);
        this.HeadContent.Add(filter);

        // The same select instances registered with the filter are placed in the banner, so the
        // banner dropdowns drive the table.
        this.MainContent.Add(
            new ApplicationNavigationBanner(
                this.ApplicationId,
                this.Title,
                new BannerSection("Count:", countSelect),
                new BannerSection("Release:", releaseSelect),
                new BannerSection("Status:", statusSelect),
                new BannerSection("Type:", typeSelect)
            ),
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                new IssueTrackerSyncedInfoBlock(this.ApplicationId, null, secureTrackers, table),
                new TitledContainer(new TitledContainerHeading("Issues Overview", content), table)
            )
        );
    }

    /// <summary>
    /// Adds the page's own stylesheet next to the shared resources.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("/pages/issues/listissuespage.cs.css"));
    }
}
