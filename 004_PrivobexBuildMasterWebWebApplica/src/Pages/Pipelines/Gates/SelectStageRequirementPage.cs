/*
 * Shows a modal pick list of the requirement kinds a pipeline stage can get. Each item links to
 * the page that adds or edits that kind for the same pipeline and stage. Manual approval comes
 * first, then each installed PromotionRequirement extension sorted by name, then fixed links to
 * the test, issue, package, variable and deployment-window editors.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;

[ModalPage(MinimumWidth = 750, MinimumHeight = 500)]
[CanonicalUrl("/pipelines/select-automated-check")]
[PageTitle("Select Stage Requirement Check")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class SelectStageRequirementPage : AutomatedChecksPageBase
{
    public static string BuildUrl(RaftItemId pipelineId, string stageName)
        => HttpArgumentProvider.BuildUrl<SelectStageRequirementPage>(Arg(nameof(PipelineId), pipelineId), Arg(nameof(StageName), stageName));

    protected override void CreateChildControls()
    {
        // The manual approval link carries no index, so EditManualApprovalPage opens in create
        // mode.
        var pickList = new PickList2([
            new PickListItem2(EditManualApprovalPage.BuildUrl(this.PipelineId, this.StageName), "Add Manual Approval", "Requires a user or member of a group to approve and enter a comment.")
        ]);

        // Each extension link passes a null index and the component's type, so
        // EditPromotionRequirementPage creates a new requirement of that type instead of editing
        // an existing one.
        pickList.Controls.AddRange(
            ExtensionsManager.GetComponentsByBaseClass<PromotionRequirement>().OrderBy(c => c.Name)
            .Select(p => new PickListItem2(EditPromotionRequirementPage.BuildUrl(this.PipelineId, this.StageName, null, p.ComponentType), "Add \"" + p.Name + "\" Requirement", p.Description))
        );

        // These items link to separate editor pages that take only the pipeline and stage, so they
        // edit that stage's settings for their kind rather than picking a list entry.
        pickList.Controls.Add(
            new PickListItem2(EditAutomatedChecksTestsPage.BuildUrl(this.PipelineId, this.StageName), "Edit Testing Requirements", "Validates that tests recorded in the previous pipeline stage either all passed or none failed."),
            new PickListItem2(EditAutomatedChecksIssuesPage.BuildUrl(this.PipelineId, this.StageName), "Edit Issues Status Requirements", "Prevent builds from being deployed to a particular stage unless all issues are closed."),
            new PickListItem2(EditAutomatedChecksPackagesPage.BuildUrl(this.PipelineId, this.StageName), "Edit Packages / Dependencies", "Prevent builds from being deployed when there are open issues or unstable (pre-release) versions on Packages & Dependencies."),
            new PickListItem2(EditAutomatedChecksVariablesPage.BuildUrl(this.PipelineId, this.StageName), "Edit Required Variable Values", "Ensures a specified variable value is set before promotion to the pipeline stage."),
            new PickListItem2(EditDeploymentWindowPage.BuildUrl(this.PipelineId, this.StageName), "Add Deployment Window", "Restrict to a specific days of the weeks and times.")
        );

        MainContent.Add(
            new Privobex.Web.Controls.SimpleHtml.Div(pickList) { Class = "check-types" },
            new ActionButtonContainer(
                new CloseModalButtonLink { InnerText = "Cancel" }
            )
        );
    }

    /// <summary>
    /// Adds this page's own stylesheet to the client resources it loads.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/pipelines/gates/selectstagerequirementpage.cs.css"));
    }
}
