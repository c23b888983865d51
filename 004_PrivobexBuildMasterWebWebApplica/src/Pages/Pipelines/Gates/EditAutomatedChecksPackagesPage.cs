/*
 * Edits two on/off package checks on a pipeline stage's gate in a modal. Two checkboxes start from
 * this.Checks.Value. Save copies their states onto the named stage of the working pipeline, then
 * saves the pipeline and closes the modal.
 */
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
[CanonicalUrl("/pipelines/edit-automated-checks/packages")]
[PageTitle("Edit Automated Checks For Package & Dependency Issues")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditAutomatedChecksPackagesPage : AutomatedChecksPageBase
{
    /// <summary>
    /// Builds the link that opens this modal, passing the pipeline id and stage name as arguments
    /// named after the PipelineId and StageName properties.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName)
    {
        return HttpArgumentProvider.BuildUrl<EditAutomatedChecksPackagesPage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(StageName), stageName)
        );
    }

    protected override void CreateChildControls()
    {
        // Each checkbox mirrors one flag, so unchecking a box and saving sets that flag to false.
        var chkPackageOpenIssues = new AhCheckboxInput("No noncompliant packages on Packages & Dependencies")
        {
            Checked = this.Checks.Value.PackageOpenIssues
        };
        var chkPackageUnstable = new AhCheckboxInput("No unstable (pre-release) dependencies")
        {
            Checked = this.Checks.Value.PackageUnstable
        };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                // Both flags are written on every save, whether or not they changed.
                var stage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                stage.Gate.AutomatedChecks.PackageOpenIssues = chkPackageOpenIssues.Checked;
                stage.Gate.AutomatedChecks.PackageUnstable = chkPackageUnstable.Checked;
                // Runs after both assignments so the saved pipeline contains the new values.
                this.SaveWorkingPipelineAndClose();
            }
        );

        // Both checkboxes sit under one form field, above the Save and close buttons.
        this.MainContent.Add(
            new SlimFormField("Packages requirements:", new Div(chkPackageOpenIssues), new Div(chkPackageUnstable)),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
