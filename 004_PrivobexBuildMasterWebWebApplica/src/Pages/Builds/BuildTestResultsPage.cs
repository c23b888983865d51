/*
 * Lists unit test results for an application's builds, filtered by release, test group and row
 * count taken from optional query-string arguments. CreateChildControlsAsync reads the results,
 * every test group and the application's releases within one database context. It renders one
 * table row per result, with a progress bar split into passed, failed and inconclusive counts. The
 * same three select lists feed a SimpleFilter in the head content and appear in the navigation
 * banner. BuildUrl produces links that carry the same three arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds
{
    [PageTitle("Unit Tests")]
    [ApplicationCanonicalUrl("/builds/unit-tests")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
    internal sealed class BuildTestResultsPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// An empty value becomes null before the query, meaning no release filter.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string ReleaseNumber { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }
        /// <summary>
        /// Kept as a string so it can hold "all" as well as a number.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        /// <summary>
        /// The argument names match the property names, so links built here fill the same
        /// query-string arguments that the filter controls use.
        /// </summary>
        public static string BuildUrl(int applicationId, string releaseNumber = null, string groupName = null, int? count = null)
        {
            return BuildBaseUrl<BuildTestResultsPage>(applicationId, SimplePageBase.Arg("ReleaseNumber", releaseNumber), SimplePageBase.Arg("GroupName", groupName), SimplePageBase.Arg("Count", count));
        }

        protected override async System.Threading.Tasks.Task CreateChildControlsAsync()
        {
            this.Title = this.ApplicationInfo.Application_Name + " Unit Tests";

            IList<BuildTestResults_TestGroupResults> testResults;
            IList<BuildTestResults_AllGroups> groups;
            IList<Releases_Slim> availableReleases;
            using (var db = new DB.Context())
            {
                // Count "all" becomes null, meaning no limit; otherwise it is parsed, defaulting
                // to 25 when missing or not a number ("100" gives 100, "abc" gives 25). Empty
                // release and group values become null.
                testResults = await db.BuildTestResults_GetTestGroupResultsForApplicationAsync(this.ApplicationId, this.ReleaseNumber.NullIf(string.Empty), null, this.GroupName.NullIf(string.Empty), this.Count == "all" ? (int?)null : (this.Count.ParseInt() ?? 25));
                groups = await db.BuildTestResults_GetAllGroupsAsync();
                availableReleases = await db.Releases_GetReleasesSlimAsync(this.ApplicationId, null, null, null);
            }

            var table = new StyledTable(new StyledTableHeaderRow("Release", "Build", "Group", "Results"));
            foreach (var result in testResults)
            {
                // Results without a release show "-"; otherwise the release number links to the
                // release overview using the result's release id.
                table.Rows.Add(new StyledTableRow(
                    result.Release_Number != null ? (object)new A(Privobex.BuildMaster.Web.WebApplication.Pages.Releases.ReleaseOverviewPage.BuildUrl((ApplicationId)result.Application_Id, result.Release_Id.Value), result.Release_Number) : "-",
                    new A(BuildOverviewPage.BuildUrl(result), result.Build_Number),
                    result.Group_Name,
                    new MiniProgressBar(
                        new A(TestResultsPage.BuildUrl(result.Execution_Id), $"{result.Passed_Tests}/{result.Total_Tests} passed")
                    )
                    {
                        // Each band is measured against the total, so 8 passed, 1 failed and 1
                        // inconclusive of 10 give bands of 8/10, 1/10 and 1/10 in green, red and
                        // orange.
                        Bands =
                        {
                            new MiniProgressBarBand(result.Passed_Tests.Value, result.Total_Tests.Value, "#499E8D"),
                            new MiniProgressBarBand(result.Failed_Tests.Value, result.Total_Tests.Value, "#DE5948"),
                            new MiniProgressBarBand(result.Inconclusive_Tests.Value, result.Total_Tests.Value, "#EE9D66")
                        }
                    }
                ));
            }

            // With no results, a single cell spanning all four header columns keeps the table from
            // rendering empty.
            if (testResults.Count == 0)
            {
                table.Rows.Add(new StyledTableRow(new StyledTableCell("No test results to display.") { ColumnSpan = 4 }));
            }

            // Numeric options use the number as both text and value; "all" is the value that
            // removes the limit.
            var count = new Select(
                new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())),
                new Option("all", "all")
            );

            // "any" submits an empty string, which the query turns into null so every group
            // matches; groups are listed by name.
            var group = new Select(
                new Option("any", string.Empty),
                groups.OrderBy(g => g.Group_Name).Select(g => new Option(g.Group_Name))
            );

            // Releases are listed newest first by sequence; each shows its name but submits its
            // release number.
            var release = new Select(
                new Option("any", string.Empty),
                availableReleases.OrderByDescending(r => r.Release_Sequence).Select(r => new Option(r.Release_Name, r.Release_Number))
            );

            // Keys are the property names, so each selected value maps back to the matching
            // query-string argument on the next request.
            this.HeadContent.Add(
                new SimpleFilter(
                    table
                )
                {
                    { nameof(this.ReleaseNumber), release },
                    { nameof(this.GroupName), group },
                    { nameof(this.Count), count }
                }
            );

            // The banner shows the same select instances used by the filter; the final true marks
            // the Unit Tests tab as the current one.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, "Unit Tests",
                    new BannerSection("Release:", release),
                    new BannerSection("Group:", group),
                    new BannerSection("Count:", count)
                ),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Builds", ListBuildsPage.BuildUrl((ApplicationId)this.ApplicationId)),
                        new Tab("Triggers", Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ApplicationAutomaticBuildTriggersPage.BuildUrl(this.ApplicationId)),
                        new Tab("Deployments", ExecutionHistoryPage.BuildUrl(this.ApplicationId)),
                        new Tab("Unit Tests", BuildUrl(this.ApplicationId), true)
                    ),
                    table
                )
            );
        }
    }
}
