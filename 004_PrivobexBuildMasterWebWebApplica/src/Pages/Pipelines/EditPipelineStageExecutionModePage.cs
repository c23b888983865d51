/*
 * Shows a modal form for switching one stage of the pipeline being edited between parallel and
 * sequential target execution. The stage named in the query string is read from the working
 * pipeline to preselect the dropdown, then looked up again in the save callback before the chosen
 * mode is written and the base page's save-and-close runs. A missing working pipeline closes the
 * window when the page renders; a missing stage closes it at save time without saving.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [CanonicalUrl("/pipelines/edit-stage-execution-mode")]
    [ModalPage(MinimumHeight = 450, MinimumWidth = 650)]
    [PageTitle("Edit Pipeline Stage Execution Mode")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    internal sealed class EditPipelineStageExecutionModePage : PipelineEditorPage
    {
        public static string BuildUrl(
            RaftItemId pipelineId,
            string stageName = null)
        {
            return HttpArgumentProvider.BuildUrl<EditPipelineStageExecutionModePage>(
                Arg("PipelineId", pipelineId),
                Arg("StageName", stageName)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public string StageName { get; set; }

        protected override void CreateChildControls()
        {
            if (this.WorkingPipeline == null)
            {
                this.CloseModalWindow();
                return;
            }

            // When no stage matches the name, neither option is marked selected.
            var stage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
            var ddlTargetExecutionMode = new SelectList(
                new SelectListItem(
                    "Parallel - execute all targets at the same time",
                    TargetExecutionMode.Parallel.ToString(),
                    stage != null && stage.TargetExecutionMode == TargetExecutionMode.Parallel
                ),
                new SelectListItem(
                    "Sequential - execute targets in order",
                    TargetExecutionMode.Sequential.ToString(),
                    stage != null && stage.TargetExecutionMode == TargetExecutionMode.Sequential
                )
            );

            var btnSave = new PostBackButtonLink("Save Stage", () =>
            {
                // The parse result is discarded, so if the posted value does not parse, mode keeps
                // the enum's default value.
                _ = Enum.TryParse(ddlTargetExecutionMode.SelectedValue, out TargetExecutionMode mode);

                // The stage is looked up again on postback rather than captured at render, so the
                // edit lands on the current working pipeline.
                var stageToEdit = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                if (stageToEdit == null)
                {
                    this.CloseModalWindow();
                    return;
                }
                // The mode must be set before saving, since the save persists the working pipeline
                // as it stands.
                stageToEdit.TargetExecutionMode = mode;

                this.SaveWorkingPipelineAndClose();
            });
            this.MainContent.Add(
                new SlimFormField("Execution mode:", ddlTargetExecutionMode),
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
