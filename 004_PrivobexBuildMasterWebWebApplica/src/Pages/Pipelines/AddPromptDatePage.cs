/*
 * Adds or edits one named release-date prompt on the pipeline being edited, in a modal window. The
 * optional Name query argument picks the mode: when it is absent the form starts empty and Save
 * appends a prompt, and when it is present the form is filled from the prompt with that name and
 * Save replaces it. Save writes the whole pipeline back through SaveWorkingPipeline and then
 * redirects to the prompt list page for the same PipelineId.
 */
using System.Linq;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[ModalPage]
[CanonicalUrl("/pipelines/edit-release-prompt-date")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class AddPromptDatePage : PipelineEditorPage
{
    [QueryStringArgument(IsOptional = true)]
    public string? Name { get; set; }

    /// <summary>
    /// Name is left out of the URL's meaning when null, which opens the page in add mode.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string? name = null) => BuildUrl<AddPromptDatePage>(Arg("PipelineId", pipelineId), Arg("Name", name));

    protected override void CreateChildControls()
    {
        // With no pipeline to edit there is nothing to show or change, so the modal closes before
        // any control is built.
        if (this.WorkingPipeline == null)
        {
            this.CloseModalWindow();
            return;
        }

        this.Title = this.Name == null ? "Add Prompt Release Date" : "Edit Prompt Release Date";

        // The match is by exact name. If no prompt has that name, promptDate is null, the fields
        // start empty, and Save behaves as an add.
        var promptDate = (this.Name == null ? null : this.WorkingPipeline.ReleaseDatePrompts.FirstOrDefault(p => p.Name == this.Name));

        var txtName = new AhTextInput 
        { 
            Value = promptDate?.Name,
            Required = true 
        };
        var txtDefaultDuration = new AhTextInput
        {
            Value = promptDate?.DefaultDuration?.ToString(),
            Placeholder = "1"
        };

        var txtDefaultStartDays = new AhTextInput { Value = promptDate?.DefaultStartDays?.ToString() };

        AhControls.Add(
            this.MainContent,
            new SlimFormField("Name:", txtName),
            new SlimFormField("Days After Target:", txtDefaultStartDays),
            new SlimFormField("Duration Days:", txtDefaultDuration),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // The old entry is removed first so an edit replaces it instead of leaving
                        // two copies. The edited prompt then ends up last in the array, because
                        // the new one is always appended.
                        if (this.Name != null)
                        {
                            //Modification
                            this.WorkingPipeline.ReleaseDatePrompts = this.WorkingPipeline.ReleaseDatePrompts.Where(p => p.Name != this.Name).ToArray();
                        }
                        //Adding
                        this.WorkingPipeline.ReleaseDatePrompts = 
                        [
                            .. this.WorkingPipeline.ReleaseDatePrompts,
                            new ReleaseDatePrompt()
                            {
                                Name = txtName.Value,
                                DefaultStartDays = AH.ParseInt(txtDefaultStartDays.Value),
                                DefaultDuration = AH.ParseInt(txtDefaultDuration.Value)
                            }
                        ];

                        // The pipeline is saved before the redirect, because the redirect leaves
                        // this request.
                        SaveWorkingPipeline(PipelineId, this.WorkingPipeline);
                        this.Context.Response.Redirect(EditReleaseDatePrompts.BuildUrl(this.PipelineId));
                    }
                )
            )
        );
    }
}
