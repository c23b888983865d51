/*
 * Renders a build's page that lists its executions as a table inside a bordered box. It gathers
 * three sets of execution records for the current build and emits one row per record. Stage-target
 * executions come first, then build executions and build-completion executions. Each row links the
 * start time to the execution's details page, colours it by a status derived from run-state and
 * status codes, and shows the stage, the build's branch and commit, and the elapsed time. When no
 * records come back, a single placeholder row is added instead.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Deploy;

[BuildPageUrl("executions")]
[PageTitle("Deploys & Executions")]
[SecuredTaskRequired(BuildMasterSecuredTask.Executions_ViewExecution)]
[ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.DeploymentPlans)]
internal sealed class ListBuildExecutionsPage : BuildPageBase
{
    /// <summary>
    /// Builds this page's URL from the build's application id, build id, release number and build
    /// number.
    /// </summary>
    public static string BuildUrl(IBuildData exec)
    {
        return BuildPageBuildUrl<ListBuildExecutionsPage>(exec.Application_Id, exec.Build_Id, exec.Release_Number, exec.Build_Number);
    }

    protected override void AddPageContent(SimpleControlCollection pageContent)
    {
        // The cast puts stage-target rows under the same interface as the other two sets so that
        // all three can be concatenated.
        var stageTargetExecutions = DB.Builds_GetStageTargetExecutions(this.ApplicationId, this.Build.Release_Number, this.Build.Build_Number, this.BuildId, null, null, null)
            .Cast<IBuildExecutionData>();

        var promotedExecutions = DB.Builds_GetBuildExecutions(this.ApplicationId, this.Build.Release_Number, this.Build.Build_Number, this.BuildId, null, null)
            .Concat<IBuildExecutionData>(DB.Builds_GetBuildCompletionExecutions(this.ApplicationId, this.Build.Release_Number, this.Build.Build_Number, this.BuildId, null, null));

        // Table order follows this concatenation: stage-target executions, then build executions,
        // then completion executions.
        var allExecutions = stageTargetExecutions.Concat(promotedExecutions);

        var tblExecutions = new AhTable(
            new AhTableHeaderRow("Execution", "Stage", "Branch", "Commit", "Execution Time")
        )
        {
            ID = "tblExecutions"
        };

        // Rows are counted during the loop, so the concatenated sequence is enumerated only once.
        var rowCount = 0;
        foreach (var execution in allExecutions)
        {
            rowCount++;

            // Only stage-target records carry a stage, shown as "Stage::Environment"; other rows
            // show an italic "none". The branch and commit cells come from the page's build, not
            // the execution, so they are the same in every row and are empty when the build lacks
            // that value. A missing environment id is passed to the link check as 0.
            tblExecutions.AddRow(
                new AhTableRow(
                    new InfoBlock(new A(ExecutionDetailsPage.BuildUrl(execution.Execution_Id), WUtil.FormatUtcDateTime(execution.ExecutionStart_Date)).ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, null, null, execution.Environment_Id.GetValueOrDefault()))
                    {
                        BlockType = GetConflatedExecutionStatus(execution),
                        Solid = false
                    },
                    execution is PipelineStageTargetExecutions_Extended vExecution ? (object)(vExecution.PipelineStage_Name + "::" + vExecution.Environment_Name) : new I("none"),
                    this.Build?.GitBranch_Name != null ? new GitBranchHyperlink(this.Build).ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, execution.Application_Id) : null,
                    this.Build is { GitCommit: not null } ? new GitCommitHyperlink(this.Build).ToSecuredLink(BuildMasterSecuredTask.Executions_ViewExecution, execution.Application_Id) : null,
                    GetExecutionTime()
                )
            );

            // Local function that reads the loop's current execution to format its duration.
            LiteralHtml GetExecutionTime()
            {
                var executionTime = "<i>none</i>";
                // Without an end date the cell shows an italic "none".
                if (execution.ExecutionEnded_Date.HasValue)
                {
                    var startDate = execution.ExecutionStart_Date;
                    var endDate = execution.ExecutionEnded_Date.Value;
                    var duration = endDate - startDate;
                    var totalSeconds = duration.TotalMilliseconds / 1000.0;
                    // Minutes are floored and the seconds keep the remainder. For example, 125.5
                    // seconds shows as "2min, 5.50s". The &nbsp; keeps the two parts on one line,
                    // and the text is emitted as raw HTML.
                    executionTime = $"{Math.Floor(totalSeconds / 60.0):0}min,&nbsp;{totalSeconds % 60.0:0.00}s";
                }
                return new LiteralHtml(executionTime);
            }
        }

        // The placeholder cell spans three of the five header columns.
        if (rowCount == 0)
        {
            tblExecutions.AddRow(
                new AhTableRow(
                    new AhTableCell("There are no executions that match the search criteria.")
                    {
                        ColumnSpan = 3
                    }
                )
            );
        }

        pageContent.Add(new BorderBox(tblExecutions));
    }

    /// <summary>
    /// The run-state code is checked first: "X" maps to Canceling, and "P" or a null code maps to
    /// Executing. Only other run states fall through to the status code, where "E", "W" and "S" map
    /// to Error, Warning and Success and anything else to None. For example, a non-null run state
    /// other than "X" or "P" with status "W" yields Warning.
    /// </summary>
    private static InfoBlockType GetConflatedExecutionStatus(IBuildExecutionData b)
    {
        if (b.ExecutionRunState_Code == "X")
            return InfoBlockType.Canceling;
        else if (b.ExecutionRunState_Code == "P")
            return InfoBlockType.Executing;
        else if (b.ExecutionRunState_Code == null)
            return InfoBlockType.Executing;
        else if (b.ExecutionStatus_Code == "E")
            return InfoBlockType.Error;
        else if (b.ExecutionStatus_Code == "W")
            return InfoBlockType.Warning;
        else if (b.ExecutionStatus_Code == "S")
            return InfoBlockType.Success;
        else
            return InfoBlockType.None;
    }
}
