/*
 * Shows a modal note for a prompted variable that a common-scripts pipeline declares but the
 * application has no value for, and offers a link to create that value. CreateChildControls loads
 * the pipeline named by ItemId from PipelineCache and uses FindVariable to confirm it declares
 * VariableName. If the item is not a common-scripts pipeline or the variable is not found, the
 * modal closes with nothing rendered; otherwise it adds the info box, the title and the action
 * buttons.
 */
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;

[ModalPage(Height = 300)]
[CanonicalUrl("/variables/prompt-info")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class PromptedVariableInfoPage : BuildMasterSimplePage, IApplicationHandler
{
    public ApplicationId ApplicationId { get; set; }

    [RaftItemIdQueryStringArgument]
    public RaftItemId ItemId { get; set; }

    [QueryStringArgument]
    public string VariableName { get; set; }

    /// <summary>
    /// ItemId and VariableName are passed under their property names via nameof, so the
    /// query-string keys stay matched to the bound properties if these are renamed.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, RaftItemId itemId, string variableName) => BuildUrlBase<PromptedVariableInfoPage>(applicationId, Arg(nameof(ItemId), itemId), Arg(nameof(VariableName), variableName));

    protected override void CreateChildControls()
    {
        // Any other raft item type falls to the else branch and closes the modal.
        if (this.ItemId.ItemType == Privobex.Extensibility.RaftRepositories.RaftItemType.CommonScriptsPipeline)
        {
            var result = PipelineCache.GetPipeline(this.ItemId);
            // Null here covers a missing pipeline, a blank name, or a variable the pipeline does
            // not declare.
            var existing = FindVariable(result.Pipeline, this.VariableName);
            if (existing is null)
            {
                // Returning right after closing keeps the title and buttons from being added for
                // an unknown variable.
                this.CloseModalWindow();
                return;
            }

            this.MainContent.Add(
                InfoBox.Info(
                    new SimpleHtml.P(
                        "The ",
                        this.VariableName,
                        " variable is specified in the ",
                        new SimpleHtml.A(PipelineOverviewPage.BuildUrl(this.ItemId, this.ApplicationId), result.Pipeline?.Name) { Target = "_parent" },
                        " pipeline,",
                        " but a variable value does not exist at the application scope. "
                    )
                )
            );
        }
        else
        {
            this.CloseModalWindow();
            return;
        }

        this.Title = this.VariableName + " Variable Prompt";
        this.MainContent.Add(
            new ActionButtonContainer(
                new ButtonLink(
                    Pages.Variables.CreateOrEditVariablePage.BuildUrl(this.VariableName, this.ApplicationId),
                    "Create Application Variable"
                ),
                new CloseModalButtonLink()
            )
        );
    }

    private static TemplateVariable FindVariable(Pipeline template, string variableName)
    {
        if (template is null || string.IsNullOrWhiteSpace(variableName))
            return null;

        // TrimStart strips every leading prefix character, so "$%Foo" becomes "Foo" before the
        // case-insensitive match against declared names.
        var unprefixedName = variableName.TrimStart('$', '%', '@');
        return template.TemplateVariables.FirstOrDefault(v => string.Equals(v.Name, unprefixedName, System.StringComparison.OrdinalIgnoreCase));
    }
}
