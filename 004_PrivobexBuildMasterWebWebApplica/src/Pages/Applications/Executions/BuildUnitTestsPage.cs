/*
 * Renders a build's unit test results, with one section per pipeline stage execution that ran
 * tests for that build. AddPageContentAsync loads the build and fetches the application's test
 * group results for its release. It keeps one entry per execution and hands each matching stage
 * execution to AddStageAsync. AddStageAsync loads that execution's individual test results once
 * and reuses the list for a details table, a pass/fail summary from the nested TestResults class,
 * and per-group tables of tests with log and history links. GetFormattedTime formats each test's
 * duration.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;

[BuildPageUrl("unit-tests")]
[PageTitle("Tests")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
internal sealed class BuildUnitTestsPage : BuildPageBase
{
    public static string BuildUrl(ApplicationId applicationId, int buildId, string releaseNumber, string buildNumber) => BuildPageBuildUrl<BuildUnitTestsPage>(applicationId, buildId, releaseNumber, buildNumber);

    protected override async Task AddPageContentAsync(SimpleControlCollection pageContent)
    {
        var build = await DB.Builds_GetBuildByIdAsync(this.BuildId);
        if (build == null)
            throw new HttpException(404, "Build not found.");

        // Results are queried for the whole application and release, not for this build, so the
        // loop below must still compare Build_Id; an empty release number is first passed through
        // NullIf.
        var testGroupResults = await DB.BuildTestResults_GetTestGroupResultsForApplicationAsync(this.ApplicationId.Id, build.Release_Number.NullIf(string.Empty));
        // A null list and an empty list both end here, with a single info box and no stage
        // sections.
        if ((testGroupResults?.Count ?? 0) <= 0)
        {
            pageContent.Add(new ContentContainer(new InfoBox("No unit tests were run for this build.")));
            return;
        }

        // DistinctBy keeps the first group seen for each Execution_Id, so an execution with
        // several groups still produces only one AddStageAsync call.
        foreach (var testGroup in testGroupResults.DistinctBy(g => g.Execution_Id))
        {
            // Only groups belonging to this build are shown, one stage section per execution (it
            // shows all of the execution's groups); a missing stage execution is skipped quietly.
            if (testGroup.Build_Id == this.BuildId)
            {
                var stageExecution = await DB.Builds_GetPipelineStageTargetExecutionAsync(testGroup.Execution_Id);

                if (stageExecution != null)
                    await AddStageAsync(stageExecution, pageContent);
            }
        }
    }

    private async Task AddStageAsync(PipelineStageTargetExecutions_Extended stageExecution, SimpleControlCollection pageContent)
    {
        // Materialised with ToList because the list is enumerated several times: by Min, by Max,
        // by the grouping below and by the TestResults summary.
        var testResults = (await DB.BuildTestResults_GetTestResultsAsync(stageExecution.Execution_Id)).ToList();

        var detailsTable = new AhTable(
            new AhTableRow(
                new B("Execution"),
                new A(ExecutionDetailsPage.BuildUrl(stageExecution.Execution_Id), WUtil.FormatUtcDateTime(stageExecution.ExecutionStart_Date))
                    .ToSecuredLink(BuildMasterSecuredTask.Builds_ManageBuild, this.ApplicationId, environmentId: stageExecution.Environment_Id)
            ),
            new AhTableRow(
                new B("Environment"),
                stageExecution.Environment_Name.CoalesceString("N/A")
            ),
            new AhTableRow(
                new B("Test Results"),
                new AhTableCell(
                    new TestResults(testResults)
                )
            ),
            new AhTableRow(
                new B("Tests Started"),
                WUtil.FormatUtcDateTime(testResults.Min(t => t.TestStarted_Date))
            ),
            new AhTableRow(
                new B("Tests Completed"),
                WUtil.FormatUtcDateTime(testResults.Max(t => t.TestEnded_Date))
            )
        )
        { Classes = { "execution-details" } };

        // The query is deferred and runs in the foreach below. Tests with a null Group_Name are
        // grouped under the empty string. AllPassed needs every status to be "P", so a group
        // holding one test with another code gets the error icon, even though the TestResults
        // summary turns red only on "F".
        var testGroupResults = testResults
            .GroupBy(t => t.Group_Name ?? string.Empty)
            .OrderBy(t => t.Key)
            .Select(t => new
            {
                GroupName = t.Key,
                Tests = t.AsEnumerable(),
                AllPassed = t.All(r => r.TestStatus_Code == "P")
            });

        var testGroups = new Div();

        foreach (var result in testGroupResults)
        {
            var tbl = new AhTable();

            // Set once any test row is added; if it stays false, one placeholder row spanning the
            // table's three columns is added instead.
            bool any = false;

            testGroups.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        new Span(
                            new InfoBlock(" ")
                            {
                                BlockType = result.AllPassed ? InfoBlockType.Success : InfoBlockType.Error,
                                Solid = false,
                                Style = "background-size: 16px;padding: 10px 14px;"
                            },
                            result.GroupName
                        )
                    )
                    ,
                    tbl
                )
            );

            foreach (var t in result.Tests)
            {
                any = true;
                tbl.AddRow(
                    new AhTableRow(
                        new InfoBlock(t.Test_Sequence + ": " + t.Test_Name)
                        {
                            Solid = false,
                            BlockType = t.TestStatus_Code == "P" ? InfoBlockType.Success : (t.TestStatus_Code == "F" ? InfoBlockType.Error : InfoBlockType.Warning)
                        },
                        GetFormattedTime(t.TestStarted_Date.ToLocalTime(), new TimeSpan(t.TestDuration_Milliseconds * 10000L)),
                        new ActionButtonContainer(
                            new PopupHyperlink
                            {
                                InnerText = "log",
                                Href = ViewTestLogPage.BuildUrl(t.Execution_Id, t.Group_Name, t.Test_Sequence)
                            },
                            " | ",
                            new A("history")
                            {
                                Href = TestHistoryPage.BuildUrl(t.Application_Id.GetValueOrDefault(), t.Test_Name, t.Execution_Id, t.Group_Name)
                            }
                        )
                    )
                );
            }

            if (!any)
            {
                tbl.AddRow(
                    new AhTableRow(
                        new AhTableCell("No unit tests to display.")
                        {
                            ColumnSpan = 3
                        }
                    )
                );
            }
        }

        // Each call appends its own titled section, so the page shows one section per stage
        // execution, in the order the loop visits them.
        pageContent.Add(
            new TitledContainer(
                "Unit Execution Test Details",
                detailsTable,
                new Div(testGroups)
                { Class = "test-results" }
            )
        );
    }

    private static string GetFormattedTime(DateTime start, TimeSpan duration)
    {
        // ms holds seconds, whole and fractional, because TotalMilliseconds is divided by 1000.
        var ms = duration.TotalMilliseconds / 1000;
        // With 90.5 seconds this gives "1min 30.50s": the whole minutes, then the seconds left.
        return $"{Math.Floor(ms / 60):0}min {ms % 60:0.00}s";
    }

    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new StylesheetResource("pages/builds/buildunittestspage.cs.css"));
    }

    /// <summary>
    /// Summary line for one execution's results; with an empty list it adds nothing and stays an
    /// empty div.
    /// </summary>
    private sealed class TestResults : Div
    {
        public TestResults(IList<BuildTestResults_Extended> testResults)
        {
            if (testResults.Count > 0)
            {
                var passed = testResults.Count(t => t.TestStatus_Code == "P");
                var failed = testResults.Count(t => t.TestStatus_Code == "F");
                // Only "F" counts as a failure, so results with other codes keep the block green
                // but still lower the passing rate.
                var hasSucceeded = failed == 0;
                // Decimal division avoids integer truncation, and the Count check above rules out
                // dividing by zero; for example, 2 passed of 3 gives 66.666…, shown as "66.67%".
                var rate = 100M * ((decimal)passed / (decimal)testResults.Count);

                this.Controls.Add(
                    new InfoBlock(new Span($" {failed} failed | {passed} passed | {testResults.Count} total | {rate:0.##}% passing"))
                    {
                        BlockType = hasSucceeded ? InfoBlockType.Success : InfoBlockType.Error,
                        Solid = false
                    }
                );
            }
        }
    }
}
