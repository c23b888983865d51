/*
 * Builds a page listing the unit test results of one pipeline execution, grouped by test group and
 * narrowed by the optional GroupName and Status query arguments. The execution record is loaded
 * lazily once and shared by the page title, the application and environment checks, and the
 * banner. All result rows are read in one query, then grouped in memory; the summary table and the
 * pass counts use every row, while the group and status filters only decide which groups and rows
 * are drawn. Each row links to the log popup and to the test's history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.AH;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;

/// <summary>
/// Access needs the Builds_ViewBuild task, plus the checks tied to the execution's application and
/// environment through the two interfaces below.
/// </summary>
[CanonicalUrl("/executions/test-results")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
internal sealed class TestResultsPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
{

    [QueryStringArgument]
    public int ExecutionId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Status { get; set; }



    /// <summary>
    /// Holds null when no execution matches ExecutionId; it is read by the security members before
    /// rendering and again in CreateChildControls, and the Lazy keeps that to one database call.
    /// </summary>
    private Lazy<PipelineStageTargetExecutions_Extended> buildExecution;

    public TestResultsPage() => buildExecution = new(() => DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId));

    public int? ApplicationId => this.buildExecution.Value?.Application_Id;

    int? ISecuredByEnvironment.EnvironmentId => this.buildExecution.Value?.Environment_Id;

    /// <summary>
    /// Only the execution id and group name are written into the URL; the other parameters are not
    /// used.
    /// </summary>
    public static string BuildUrl(int executionId, string groupName = null, int? originalPlanId = null, int? originalActionSequence = null)
    {
        return HttpArgumentProvider.BuildUrl<TestResultsPage>(
            Arg("ExecutionId", executionId),
            Arg("GroupName", groupName)
        );
    }

    protected override void CreateChildControls()
    {
        // A missing execution ends the request with a 404 before any test query runs.
        var buildExecution = this.buildExecution.Value ?? throw new HttpException(404, "Execution not found.");
        this.Title = $"{buildExecution.Application_Name} {buildExecution.Release_Name} Build {buildExecution.Build_Number} Test Results";

        var testResults = DB.BuildTestResults_GetTestResults(this.ExecutionId, this.GroupName);

        var summaryTable = new StyledTable(
            new StyledTableRow(
                new B("Environment"),
                AH.CoalesceString(buildExecution.Environment_Name, "N/A")
            ),
            new StyledTableRow(
                new B("Test Group"),
                AH.CoalesceString(this.GroupName, "All Groups")
            ),
            new StyledTableRow(
                new B("Test Results"),
                new StyledTableCell(new TestResults(testResults))
            ),
            new StyledTableRow(
                new B("Tests Started"),
                testResults.Count > 0 ? WUtil.FormatUtcDateTime(testResults.Min(t => t.TestStarted_Date), DateTimeFormat.Short) : "N/A"
            ),
            new StyledTableRow(
                new B("Tests Completed"),
                testResults.Count > 0 ? WUtil.FormatUtcDateTime(testResults.Max(t => t.TestEnded_Date), DateTimeFormat.Short) : "N/A"
            )
        );

        // Rows with no group name share the empty-string key. The query is deferred, so it is
        // evaluated again each time it is enumerated. AllPassed looks at every row of the group,
        // so a group's heading icon ignores the Status filter.
        var results = testResults
            .GroupBy(t => t.Group_Name ?? string.Empty)
            .OrderBy(t => t.Key)
            .Select(t => new
            {
                GroupName = t.Key,
                Tests = t.AsEnumerable(),
                AllPassed = t.All(r => r.TestStatus_Code == TestStatusCodes.Pass)
            });

        var testStatusSelect = new Select(
            new Option("any", ""),
            from c in TestStatusCodes.GetValues()
            select new Option(TestStatusCodes.GetName(c).ToLower(), c)
        );

        // This captures the unfiltered query, so the dropdown still lists every group after the
        // reassignment below narrows the results.
        var groupNameSelect = new Select(
            new Option("any", ""),
            from g in results
            select new Option(AH.CoalesceString(g.GroupName, "(ungrouped)"), g.GroupName)
        );

        // Groups are matched by exact, case-sensitive comparison with the group key.
        if (this.GroupName != null)
        {
            results = results.Where(result => result.GroupName.Equals(this.GroupName));
        }

        var testResultsDiv = new Div { ID = "ctlTestResults" };

        foreach (var result in results)
        {
            var table = new StyledTable();
            testResultsDiv.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        result.GroupName,
                        new InfoBlock(" ")
                        {
                            BlockType = result.AllPassed ? InfoBlockType.Success : InfoBlockType.Error,
                            Solid = false,
                            Style = "background-size: 16px;padding: 10px 14px;"
                        }
                    ),
                    table
                )
            );

            foreach (var row in result.Tests)
            {
                // Status is compared with the stored status code, so a group whose rows are all
                // filtered out keeps its heading and gets the placeholder row instead.
                if (Status != null && !row.TestStatus_Code.Equals(Status)) continue;

                // Pass shows as success, Fail as error, and any other status as information. The
                // history link needs ApplicationId to have a value.
                table.Rows.Add(
                    new StyledTableRow(
                        new InfoBlock($"{row.Test_Sequence}: {row.Test_Name}")
                        {
                            Solid = false,
                            BlockType = row.TestStatus_Code == TestStatusCodes.Pass ? InfoBlockType.Success : row.TestStatus_Code == TestStatusCodes.Fail ? InfoBlockType.Error : InfoBlockType.Information
                        },
                        GetFormattedTime(row.TestStarted_Date.ToLocalTime(), TimeSpan.FromMilliseconds(row.TestDuration_Milliseconds)),
                        new ActionButtonContainer(
                            new PopupHyperlink
                            {
                                InnerText = "log",
                                Href = ViewTestLogPage.BuildUrl(row.Execution_Id, row.Group_Name, row.Test_Sequence)
                            },
                            " | ",
                            new A("history")
                            {
                                Href = TestHistoryPage.BuildUrl(this.ApplicationId.Value, row.Test_Name, this.ExecutionId, row.Group_Name)
                            }
                        )
                    )
                );
            }

            // When no row was added in the loop, a placeholder row spanning the three columns is
            // added.
            if (table.Rows.Count == 0)
            {
                table.Rows.Add(new StyledTableRow(new StyledTableCell("No unit tests to display.") { ColumnSpan = 3 }));
            }
        }

        // Pairs the query argument names Status and GroupName with the two dropdowns and gives the
        // filter the results div.
        var filterForm = new SimpleFilter(testResultsDiv) { { "Status", testStatusSelect }, { "GroupName", groupNameSelect } };
        this.HeadContent.Add(filterForm);

        // ApplicationId.Value assumes the execution belongs to an application; the same value is
        // cast for the onboarding controls.
        this.MainContent.Add(
            new ApplicationNavigationBanner(
                this.ApplicationId.Value,
                "Unit Test Results",
                buildExecution,
                new BannerSection("Group:", groupNameSelect),
                new BannerSection("Test status:", testStatusSelect)
            ),
            new ContentContainer(
                new OnboardingUtil(this, (ApplicationId)this.ApplicationId).CreateOnboardingControls(),
                new TitledContainer("Unit Test Details", summaryTable),
                testResultsDiv
            )
        );
    }

    /// <summary>
    /// The start time is not used. Example: 125,500 ms gives 125.5 s, Floor(125.5 / 60) = 2 and
    /// 125.5 % 60 = 5.5, so the text is "2min 5.50s".
    /// </summary>
    private static string GetFormattedTime(DateTime start, TimeSpan duration)
    {
        var durationSeconds = duration.TotalMilliseconds / 1000;
        return $"{Math.Floor(durationSeconds / 60):0}min {durationSeconds % 60:0.00}s";
    }

    /// <summary>
    /// Renders nothing for an empty list. The block is marked success when no row failed, even if
    /// some rows are neither pass nor fail. Example: 3 passes out of 4 rows, with one inconclusive,
    /// gives "0 failed | 3 passed | 4 total | 75% passing" in a success block.
    /// </summary>
    private sealed class TestResults : Div
    {
        public TestResults(IList<BuildTestResults_Extended> testResults)
        {
            if (testResults.Count > 0)
            {
                int passCount = testResults.Where(t => t.TestStatus_Code == TestStatusCodes.Pass).Count();
                int failCount = testResults.Where(t => t.TestStatus_Code == TestStatusCodes.Fail).Count();
                bool allPassed = failCount == 0;
                decimal percent = 100 * ((decimal)passCount / testResults.Count);
                this.Controls.Add(
                    new InfoBlock(
                        new Span($" {failCount} failed | {passCount} passed | {testResults.Count} total | {percent:0.##}% passing"))
                    {
                        BlockType = allPassed ? InfoBlockType.Success : InfoBlockType.Error,
                        Solid = false
                    }
                );
            }
        }
    }
}
