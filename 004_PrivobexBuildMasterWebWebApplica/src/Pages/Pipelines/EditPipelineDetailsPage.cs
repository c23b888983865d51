/*
 * A modal form for editing a pipeline's working copy: its description, color, active flag,
 * stage-order enforcement and target iteration days. Each control is seeded from the working
 * pipeline, and the save postback copies the values back, turning blank text into null, before
 * saving and closing. The name is shown read-only with a rename link. Side buttons open the delete
 * confirmation page and the date-prompts page for the same pipeline id.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/edit-details")]
[PageTitle("Edit Pipeline Details")]
[ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditPipelineDetailsPage : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId) => BuildUrl<EditPipelineDetailsPage>(Arg(nameof(PipelineId), pipelineId));

    protected override void CreateChildControls()
    {
        // Without a working pipeline there is nothing to edit, so the modal closes before any
        // control is created.
        if (this.WorkingPipeline == null)
        {
            this.CloseModalWindow();
            return;
        }

        var txtDescription = new AhTextArea
        {
            Rows = 5,
            Value = this.WorkingPipeline.Description
        };

        var txtColor = new ColorPicker
        {
            Width = 200,
            Color = this.WorkingPipeline.Color
        };

        var chkActive = new AhCheckboxInput
        {
            LabelText = "This pipeline is active, i.e. allowed to be assigned to releases",
            Checked = this.WorkingPipeline.Active
        };

        var chkEnforceStageSequence = new AhCheckboxInput
        {
            LabelText = "Enforce pipeline stage order for deployments",
            Checked = this.WorkingPipeline.EnforceStageSequence
        };

        var txtIterationDays = new AhTextInput
        {
            Value = this.WorkingPipeline.ReleaseIterationDays?.ToString(),
            Placeholder = "Do not generate a default Target date"
        };

        var lkOK = new PostBackButtonLink
        {
            InnerText = "Save Details",
            Click = () =>
            {
                // An empty color from the picker is stored as null, not as an empty string.
                this.WorkingPipeline.Color = !string.IsNullOrEmpty(txtColor.Color) ? txtColor.Color : null;
                // The text is trimmed before comparing, so whitespace-only input such as "   "
                // becomes null.
                this.WorkingPipeline.Description = AH.NullIf(txtDescription.Value.Trim(), string.Empty);

                this.WorkingPipeline.EnforceStageSequence = chkEnforceStageSequence.Checked;
                // The checkbox states are copied directly, so an unchecked Active box marks the
                // pipeline inactive on save.
                this.WorkingPipeline.Active = chkActive.Checked;

                this.WorkingPipeline.ReleaseIterationDays = AH.ParseInt(txtIterationDays.Value);

                this.SaveWorkingPipelineAndClose();
            }
        };

        AhControls.Add(
            this.MainContent,
            new SlimFormField("Name:", this.WorkingPipeline.Name, new A(RenamePipelinePage.BuildUrl(this.PipelineId), "[rename]")),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Target Iteration Days:", txtIterationDays)
            {
                HelpText = "The number of days that will be used to generate the default Target date based on the last Target.  This will also be used to show predicted Target dates on the calendar."
            },
            new SlimFormField("Color:", txtColor),
            new SlimFormField("Deployment eligibility:", chkEnforceStageSequence),
            new SlimFormField("Active:", chkActive),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeletePipelinePage.BuildUrl(this.PipelineId), "Delete Pipeline") { Class = "button solid red extra-margin", Visible = this.PipelineId != null },
                    new ButtonLink(EditReleaseDatePrompts.BuildUrl(this.PipelineId), "Manage Date Prompts") { Color = ButtonColor.Gray, Solid = false }
                ),
                lkOK,
                new CloseModalButtonLink()
           )
        );
    }
}
