/*
 * Edits one pipeline stage's gate rule on issue statuses in a modal. A three-way select and a
 * status text area are filled from this.Checks.Value. The Save postback builds a new Issues value
 * from them, stores it on the named stage of the working pipeline, then saves and closes. The text
 * area is shown only while option "2" is selected.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;

[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[CanonicalUrl("/pipelines/edit-automated-checks/issues")]
[PageTitle("Edit Automated Checks For Issues")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditAutomatedChecksIssuesPage : AutomatedChecksPageBase
{
    /// <summary>
    /// Builds the link that opens this modal. The pipeline id and stage name are passed as
    /// arguments named after the PipelineId and StageName properties.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName)
    {
        return HttpArgumentProvider.BuildUrl<EditAutomatedChecksIssuesPage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(StageName), stageName)
        );
    }

    protected override void CreateChildControls()
    {
        var ddlIssues = new Select(
            new Option("No issue status restrictions to enter this stage", "0"),
            new Option("All issues must be closed to enter this stage", "1"),
            new Option("All open issues must be in one of the following statuses...", "2")
        );

        // Statuses win over Closed: a check that has statuses and also has Closed set to true
        // shows option "2". When there are no statuses and Closed is false, no value is set here.
        if (this.Checks.Value.Issues.Statuses.Count > 0)
            ddlIssues.SelectedValue = "2";
        else if (this.Checks.Value.Issues.Closed)
            ddlIssues.SelectedValue = "1";

        // Holds the saved statuses one per line, so the statuses Open and Resolved are shown as
        // "Open", a newline, then "Resolved".
        var txtIssueStatuses = new AhTextArea
        {
            Rows = 3,
            Value = string.Join(Environment.NewLine, this.Checks.Value.Issues.Statuses),
            Placeholder = "enter issue status names (one per line)"
        };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // The stage is looked up by name in the working pipeline when Save runs. The edit
                // therefore goes into the pipeline that SaveWorkingPipelineAndClose then saves.
                var stage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                var stageChecks = stage.Gate.AutomatedChecks;

                // Closed is true only for option "1". Statuses are taken from the text area only
                // for option "2", so text left hidden there with option "0" or "1" is not saved.
                var issues = new BuildMaster.Pipelines.Issues
                {
                    Closed = ddlIssues.SelectedValue == "1",
                    Statuses = ddlIssues.SelectedValue == "2" ? txtIssueStatuses.Value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries) : []
                };

                // Replaces the whole Issues object, so the previous Closed flag and statuses are
                // not kept. Splitting on both '\r' and '\n' with empty entries removed turns
                // "A\r\n\r\nB" into just A and B, while spaces inside a line are kept.
                stageChecks.Issues = issues;
                this.SaveWorkingPipelineAndClose();
            }
        );

        // The Hideable shows the text area only while the select holds "2", which is the same
        // value the Save handler checks before reading statuses.
        this.MainContent.Add(
            new SlimFormField("Issues:",
                new Div(ddlIssues),
                new Hideable(new Div(txtIssueStatuses))
                    .Add(Hideable.ShowIf(ddlIssues, "2"))
            ),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
