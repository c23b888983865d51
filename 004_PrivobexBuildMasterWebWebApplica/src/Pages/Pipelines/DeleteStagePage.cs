/*
 * A modal confirmation page that removes one named stage from the working copy of a pipeline. The
 * stage is looked up by the StageName query argument, and the modal closes if either the working
 * pipeline or that stage is missing. The red button's postback removes the found stage object from
 * the stage list, then saves the working pipeline and closes the modal.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[CanonicalUrl("/pipelines/delete-stage")]
[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class DeleteStagePage : PipelineEditorPage
{
    public static string BuildUrl(RaftItemId pipelineId, string? stageName = null) => BuildUrl<DeleteStagePage>(Arg(nameof(PipelineId), pipelineId), Arg(nameof(StageName), stageName));

    [QueryStringArgument]
    public string? StageName { get; set; }

    protected override void CreateChildControls()
    {
        // The null-conditional makes a missing working pipeline yield null as well, so the single
        // check below covers both a missing pipeline and an unknown stage name.
        var stage = this.WorkingPipeline?.Stages.TryGetStage(this.StageName!);
        if (stage == null)
        {
            this.CloseModalWindow();
            return;
        }

        this.Title = $"Delete {this.WorkingPipeline!.Name} Pipeline {stage.Name} Stage";

        var lkDelete = new PostBackButtonLink("Delete Stage", () =>
        {
            // The lambda captures the stage instance found during render, so the postback removes
            // exactly that object from the list.
            this.WorkingPipeline.Stages.Remove(stage);
            this.SaveWorkingPipelineAndClose();
        })
        {
            Class = "button solid red"
        };

        AhControls.Add(
            this.MainContent,
            InfoBox.Warning(new Privobex.Web.Controls.SimpleHtml.P("Deleting a pipeline stage may cause deployment failures, are you sure you want to delete the " + stage.Name + " stage?")),
            new ActionButtonContainer(
                lkDelete,
                new CloseModalButtonLink { InnerText = "Cancel" }
           )
        );
    }
}
