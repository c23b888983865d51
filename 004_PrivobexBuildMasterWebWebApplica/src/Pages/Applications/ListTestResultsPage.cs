/*
 * Shows a filterable table of unit-test group results for one application. The optional release,
 * group and count query arguments narrow a single query, which runs in the same database context
 * as the lookups for all group names and the application's releases. Each result becomes a row
 * linking to its release, build and execution pages, with a three-band progress bar. One set of
 * dropdowns feeds both the filter attached to the table and the navigation banner, and BuildUrl
 * writes links using the same argument names.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

[PageTitle("Test Results")]
[CanonicalUrl("/test-results")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
internal sealed class ListTestResultsPage : BuildMasterSimplePage, IApplicationHandler
{
    [QueryStringArgument(IsOptional = true)]
    public string ReleaseNumber { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Count { get; set; }

    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Query keys come from the property names via nameof, so renaming ReleaseNumber, GroupName or
    /// Count changes both the links built here and the arguments read back.
    /// </summary>
    public static string BuildUrl(int applicationId, string? releaseNumber = null, string? groupName = null, int? count = default)
    {
        return BuildUrlBase<ListTestResultsPage>(applicationId,
            Arg(nameof(ReleaseNumber), releaseNumber),
            Arg(nameof(GroupName), groupName),
            Arg(nameof(Count), count));
    }
    protected override async Task CreateChildControlsAsync()
    {
        this.Title = $"{this.ApplicationId.Name} Unit Tests";
        IList<Data.Tables.BuildTestResults_TestGroupResults> testResults;
        IList<Data.Tables.BuildTestResults_AllGroups> groups;
        IList<Data.Tables.Releases_Slim> releases;
        using (var db = new Data.DB.Context())
        {
            // Empty release or group values become null, so the "any" options do not filter. Count
            // "all" passes null; otherwise the parsed number is used, falling back to 25 when
            // parsing yields null (e.g. Count="abc" gives 25).
            testResults = await db.BuildTestResults_GetTestGroupResultsForApplicationAsync(this.ApplicationId, AH.NullIf(this.ReleaseNumber, string.Empty), null, AH.NullIf(this.GroupName, string.Empty), (this.Count == "all") ? null : AH.ParseInt(this.Count) ?? 25);
            groups = await db.BuildTestResults_GetAllGroupsAsync();
            releases = await db.Releases_GetReleasesSlimAsync(this.ApplicationId, null, null);
        }

        var table = new StyledTable(new StyledTableHeaderRow("Release", "Build", "Group", "Results"));
        foreach (var item in testResults)
        {
            // Rows without a release number show "-"; otherwise Release_Id must hold a value for
            // the link.
            table.Rows.Add(new StyledTableRow(
                (item.Release_Number == null) ? "-" : new SimpleHtml.A(ReleaseOverviewPage.BuildUrl((ApplicationId)item.Application_Id, item.Release_Id.Value), item.Release_Number),
                new SimpleHtml.A(BuildOverviewPage.BuildUrl(item), item.Build_Number),
                item.Group_Name,
                new MiniProgressBar(
                    new SimpleHtml.A(TestResultsPage.BuildUrl(item.Execution_Id), $"{item.Passed_Tests}/{item.Total_Tests} passed")
                )
                {
                    // Each band is its count out of Total_Tests, e.g. 8 passed, 1 failed and 1
                    // inconclusive of 10 fill 80%, 10% and 10%. All four counts must be non-null
                    // here.
                    Bands =
                    {
                        new MiniProgressBarBand(item.Passed_Tests.Value, item.Total_Tests.Value, "#499E8D"),
                        new MiniProgressBarBand(item.Failed_Tests.Value, item.Total_Tests.Value, "#DE5948"),
                        new MiniProgressBarBand(item.Inconclusive_Tests.Value, item.Total_Tests.Value, "#EE9D66")
                    }
                }
            ));
        }
        // The placeholder spans all four header columns.
        if (testResults.Count == 0)
            table.Rows.Add(new StyledTableRow(new StyledTableCell("No test results to display.") { ColumnSpan = 4 }));

        // The "all" option's value matches the literal checked when the query is built.
        var ddCount = new SimpleHtml.Select(new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new SimpleHtml.Option(n.ToString())), new SimpleHtml.Option("all", "all"));
        // "any" submits an empty string, which the query step treats as no group filter. Groups
        // are listed by name, and releases are listed highest sequence first, showing the name but
        // submitting the number.
        var ddGroups = new SimpleHtml.Select(new SimpleHtml.Option("any", string.Empty), groups.OrderBy(g => g.Group_Name).Select(g => new SimpleHtml.Option(g.Group_Name)));
        var ddReleases = new SimpleHtml.Select(new SimpleHtml.Option("any", string.Empty), releases.OrderByDescending(r => r.Release_Sequence).Select(r => new SimpleHtml.Option(r.Release_Name, r.Release_Number)));

        // Dropdowns are keyed by property name so their selections map back onto the query
        // arguments. The same instances also appear in the banner below.
        this.HeadContent.Add(new SimpleFilter(table) { { nameof(ReleaseNumber), ddReleases }, { nameof(GroupName), ddGroups }, { nameof(Count), ddCount } });

        this.MainContent.Add(
            new ApplicationNavigationBanner(this.ApplicationId, "Unit Tests",
                new BannerSection("Release:", ddReleases),
                new BannerSection("Group:", ddGroups),
                new BannerSection("Count:", ddCount)
            ),
            new ContentContainer(
                new OnboardingUtil(this, this.ApplicationId).CreateOnboardingControls(),
                table
            )
        );
    }
}
