/*
 * Chooses the unit-test requirement for a pipeline stage's gate in a modal. The select starts on
 * the current UnitTestRequirements value. Save parses the chosen option back into the enum, sets
 * it on the named stage of the working pipeline, then saves and closes.
 */
using System;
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
[CanonicalUrl("/pipelines/edit-automated-checks/tests")]
[PageTitle("Edit Automated Checks For Unit Tests")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditAutomatedChecksTestsPage : AutomatedChecksPageBase
{
    /// <summary>
    /// Builds the link that opens this modal, with the pipeline id and stage name passed as
    /// arguments named after their properties.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, string stageName)
    {
        return HttpArgumentProvider.BuildUrl<EditAutomatedChecksTestsPage>(
            Arg(nameof(PipelineId), pipelineId),
            Arg(nameof(StageName), stageName)
        );
    }

    protected override void CreateChildControls()
    {
        // The option values are enum member names taken with nameof. This lets them match ToString
        // when loading and Enum.Parse when saving. An enum member with no option here has no entry
        // to pick.
        var ddlTests = new Select(
            new Option("Unit tests not required to enter this stage", nameof(UnitTestRequirements.Ignore)),
            new Option("All unit tests must strictly pass to enter this stage", nameof(UnitTestRequirements.Pass)),
            new Option("No unit tests must fail (allows inconclusive)", nameof(UnitTestRequirements.NoneMustFail))
        );
        // An enum's ToString gives its member name, so NoneMustFail selects the third option.
        ddlTests.SelectedValue = this.Checks.Value.Tests.ToString();

        var btnSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                var stage = this.WorkingPipeline.Stages.TryGetStage(this.StageName);
                // Enum.Parse turns the posted name back into the enum, so "Pass" becomes
                // UnitTestRequirements.Pass. A string that is not a member name makes it throw.
                stage.Gate.AutomatedChecks.Tests = (UnitTestRequirements)Enum.Parse(typeof(UnitTestRequirements), ddlTests.SelectedValue);

                this.SaveWorkingPipelineAndClose();
            }
        );

        // Only the select is laid out in the form field, above the Save and close buttons.
        this.MainContent.Add(
            new SlimFormField("Tests:", ddlTests),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
