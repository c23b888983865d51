/*
 * Renders the run history of one named test, filterable by row count, application, test group and
 * status. CreateChildControls loads the execution named in the query string, builds four dropdowns
 * and registers the same Select instances with both the SimpleFilter and the navigation banner.
 * GetHistoryTable then queries the history, drops rows the user may not manage and renders the
 * table.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;

[CanonicalUrl("/executions/test-history")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
internal sealed class TestHistoryPage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// The optional groupName also becomes the Unit Test Results banner link's group, and the
    /// execution id sets that link and the banner's release and build links.
    /// </summary>
    public static string BuildUrl(int applicationId, string testName, int executionId, string groupName = null)
    {
        return BuildUrlBase<TestHistoryPage>(applicationId, Arg("TestName", testName), Arg("GroupName", groupName), Arg("ExecutionId", executionId));
    }

    [QueryStringArgument]
    public string TestName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument]
    public int ExecutionId { get; set; }

    /// <summary>
    /// These three, with GroupName, carry the current filter choices; their names match the
    /// SimpleFilter keys below, so renaming one side breaks the filter.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string StatusCode { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Count { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ApplicationIdFilter { get; set; }

    public ApplicationId ApplicationId { get; set; }

    protected override void CreateChildControls()
    {
        this.Title = this.TestName + " Test History";

        // The execution only feeds the banner links; a missing one returns 404 rather than a page
        // without its breadcrumbs.
        var exec = DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId);

        if (exec == null)
            throw new HttpException(404, "Execution not found.");

        var countList = new Select(
            new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())),
            new Option("all", "all")
        );

        // Lists only applications where the user may manage builds; "any" maps to an empty value
        // so no application filter applies.
        var applicationList = new Select(
            new Option("any", ""),
            ApplicationCache.GetApplications(false)
                .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: a.Application_Id))
                .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
        );

        var statusList = new Select(
            new Option("any", ""),
            Privobex.BuildMaster.Data.Domains.TestStatusCodes.GetValues().Select(c => new Option(Privobex.BuildMaster.Data.Domains.TestStatusCodes.GetName(c).ToLower(), c))
        );

        var groupList = new Select(
            new Option("any", ""),
            DB.BuildTestResults_GetAllGroups().Select(g => new Option(g.Group_Name))
        );

        var table = GetHistoryTable(this.TestName, this.GroupName, this.ApplicationIdFilter, this.StatusCode, this.Count);

        // The same Select objects appear in the banner sections below, so the filter keys and the
        // banner's dropdowns share state.
        this.HeadContent.Add(
            new SimpleFilter(table)
            {
                { "Count", countList },
                { "ApplicationIdFilter", applicationList },
                { "GroupName", groupList },
                { "StatusCode", statusList }
            }
        );

        this.MainContent.Add(
            new ApplicationNavigationBanner(
                this.ApplicationId,
                this.Title,
                new BannerSection("Count:", countList),
                new BannerSection("Application:", applicationList),
                new BannerSection("Group:", groupList),
                new BannerSection("Status:", statusList)
            )
            {
                { "Release " + exec.Release_Name, () => ReleaseOverviewPage.BuildUrl(exec.Application_Id.Value, exec.Release_Id.Value), exec.Release_Id != null },
                { "Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec) },
                { WUtil.FormatUtcDateTime(exec.CreatedOn_Date, DateTimeFormat.Short), ExecutionDetailsPage.BuildUrl(exec.Execution_Id) },
                { "Unit Test Results", TestResultsPage.BuildUrl(this.ExecutionId, this.GroupName) }
            },
            new ContentContainer(table)
        );
    }

    private static StyledTable GetHistoryTable(string testName, string groupName, int? applicationId, string statusCode, string count)
    {
        // Count "all" gives no limit, "100" gives 100, and a missing value or a null from ParseInt
        // falls back to 25.
        var results = DB.BuildTestResults_GetTestHistory(
            testName: testName,
            groupName: groupName,
            applicationId: applicationId,
            statusCode: statusCode,
            limit: count == "all" ? null : AH.ParseInt(count) ?? 25
        );

        // Permission filtering happens after the database limit, so a limit of 25 can show fewer
        // than 25 rows when some belong to applications the user cannot manage.
        results = results.Where(t => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: t.Application_Id)).ToList();

        var table = new StyledTable(new StyledTableHeaderRow("Application", "Test Group", "Date", "Result"))
        {
            ID = "tblHistory"
        };

        foreach (var test in results)
        {
            // The date links to that row's own execution results with no group filter, unlike the
            // banner link, which keeps GroupName.
            table.Rows.Add(
                new StyledTableRow(
                    test.Application_Name,
                    test.Group_Name ?? string.Empty,
                    new A(WUtil.FormatUtcDateTime(test.TestStarted_Date, DateTimeFormat.Short))
                    {
                        Href = TestResultsPage.BuildUrl(test.Execution_Id, null, null)
                    },
                    new StyledTableCell(
                        new InfoBlock(TestStatusCodes.GetName(test.TestStatus_Code))
                        {
                            BlockType = test.TestStatus_Code.Switch(System.StringComparer.OrdinalIgnoreCase)
                                .Case("P", InfoBlockType.Success)
                                .Case("F", InfoBlockType.Failed)
                                .Default(InfoBlockType.Queued)
                                .End(),
                            Solid = false
                        }
                    )
                )
            );
        }

        // The placeholder row spans all four header columns, and it also appears when permission
        // filtering removed every row.
        if (results.Count == 0)
            table.Rows.Add(new StyledTableRow(new StyledTableCell("No tests match the selected filter criteria.") { ColumnSpan = 4 }));

        return table;
    }
}
