/*
 * Edits the required variable values for a pipeline stage's gate in a modal. A text area starts
 * with the stored text. Save writes the text back unchanged onto the named stage of the working
 * pipeline, then saves and closes.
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
[CanonicalUrl("/pipelines/edit-automated-checks/variables")]
[PageTitle("Edit Automated Checks For Issues")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditAutomatedChecksVariablesPage : AutomatedChecksPageBase
{
    /// <summary>
    /// Builds the link that opens this modal, passing the pipeline id and stage name as arguments
    /// named after their properties.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName)
    {
        return HttpArgumentProvider.BuildUrl<EditAutomatedChecksVariablesPage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(StageName), stageName)
        );
    }

    protected override void CreateChildControls()
    {
        // The requirements are kept as one string with its newlines. This page does not split or
        // check the key/value pairs.
        var txtVariables = new AhTextArea
        {
            Rows = 6,
            Value = this.Checks.Value.Variables,
        };

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                var stage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                // Whatever is typed replaces the stored value, and empty text clears it.
                stage.Gate.AutomatedChecks.Variables = txtVariables.Value;
                this.SaveWorkingPipelineAndClose();
            }
        );

        // The help text shows the expected layout of one $Name=value pair per line. It is display
        // only, since the Save handler stores the raw text.
        this.MainContent.Add(
            new SlimFormField("Required values:", txtVariables)
            {
                HelpText = new LiteralHtml("Variable requirements should be entered as key/value pairs separated by newlines, for example:<br/><br/><pre>$Branch=master\r\n$OterVar=other value</pre>", false),
                Category = "Variables",
            },
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
