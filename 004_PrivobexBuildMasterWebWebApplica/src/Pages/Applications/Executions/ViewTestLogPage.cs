/*
 * Shows the stored result text of a single test in a popup window, looked up by execution id,
 * optional group name and test sequence. The execution record is loaded lazily once and shared by
 * the application and environment checks and by the title and heading. A missing execution gives a
 * 404, while a missing test result closes the popup instead of rendering. The test status is shown
 * as a solid block above the text.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;

[ModalPage]
[CanonicalUrl("/executions/view-test-log")]
[Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Builds_ViewBuild)]
internal sealed class ViewTestLogPage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
{
    [QueryStringArgument]
    public int ExecutionId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string GroupName { get; set; }
    [QueryStringArgument]
    public int TestSequence { get; set; }

    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    /// <summary>
    /// Holds null when no execution matches ExecutionId; both security members read it before
    /// CreateChildControls does.
    /// </summary>
    private readonly Lazy<Data.Tables.PipelineStageTargetExecutions_Extended> getExecution;

    public ViewTestLogPage()
    {
        getExecution = new Lazy<Data.Tables.PipelineStageTargetExecutions_Extended>(()=> DB.Builds_GetPipelineStageTargetExecution(this.ExecutionId));
    }

    int? ISecuredByApplicationShim.ApplicationId => this.getExecution.Value?.Application_Id;
    int? ISecuredByEnvironment.EnvironmentId => this.getExecution.Value?.Environment_Id;

    public static string BuildUrl(int executionId, string groupName, int testSequence)
    {
        return HttpArgumentProvider.BuildUrl<ViewTestLogPage>(
            Arg("ExecutionId", executionId),
            Arg("GroupName", groupName),
            Arg("TestSequence", testSequence)
        );
    }

    protected override void CreateChildControls()
    {
        var e = this.getExecution.Value ?? throw new HttpException(404, "Execution not found.");
        this.Title = $"Log for build {e.Build_Number} for {e.Application_Name} {e.Release_Name}";

        // Only the first matching log row is shown.
        var testResult = DB.BuildTestResults_GetTestLog(this.ExecutionId, this.GroupName, this.TestSequence).FirstOrDefault();
        if (testResult == null)
        {
            // No page content is added here; the popup is closed instead.
            this.CloseModalWindow();
            return;
        }

        var testStatusBlock = new InfoBlock(TestStatusCodes.GetName(testResult.TestStatus_Code))
        {
            Solid = true
        };

        // Pass maps to success and Inconclusive to warning; every other status, Fail included,
        // maps to error.
        if (testResult.TestStatus_Code == TestStatusCodes.Pass)
        {
            testStatusBlock.BlockType = InfoBlockType.Success;
        }
        else if (testResult.TestStatus_Code == TestStatusCodes.Inconclusive)
        {
            testStatusBlock.BlockType = InfoBlockType.Warning;
        }
        else
        {
            testStatusBlock.BlockType = InfoBlockType.Error;
        }

        this.MainContent.Add(

            new Div(
                new TitledContainer(
                    new TitledContainerHeading(
                        $"{testResult.Group_Name} - {e.Application_Name} {e.Release_Number} Build {e.Build_Number}",
                        new Div(testStatusBlock) { Class = "block-container" }
                    ),
                    new Pre(testResult.TestResult_Text) { Class = "result-text" }
                ),
                new ActionButtonContainer(new CloseModalButtonLink())
            )
            { Class = "view-test-log-page" }
        );
    }

    protected override void AddSideBySideResources()
    {
        // Adds the page's own stylesheet, which the "view-test-log-page", "block-container" and
        // "result-text" classes set above are meant to use.
        this.IncludeClientResource(new StylesheetResource("~/Pages/Executions/ViewTestLogPage.cs.css"));
    }
}
