/*
 * Modal page that sets a build's variables through the prompts defined on its pipeline. After
 * checking privileges against the build's application, it takes the pipeline's template variables
 * and seeds each one with the build's current value of the same name. VariablePrompts renders
 * them. Saving parses every prompt value and writes them all in one database transaction, keeping
 * each template's sensitivity flag, before closing the modal. An Override link, visible to users
 * who can manage the build, opens JSON editing.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.BuildMaster.Util.Variables;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables;

[ModalPage]
[CanonicalUrl("/builds/variables/edit-by-template")]
internal sealed class EditBuildVariablesFromTemplatePage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int BuildId { get; set; }

    public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<EditBuildVariablesFromTemplatePage>(
        Arg(nameof(BuildId), buildId)
    );

    protected override void CreateChildControls()
    {
        this.Title = "Set Build Variables";

        var build = new BuildModel(this.BuildId);
        var requiredPermissions = BuildMasterSecuredTask.Builds_ManageBuild;
        WebUserContext.ValidatePrivileges(requiredPermissions, null, build.Build.Application_Id, null, null);

        // Lookup ignores case. Two stored variables whose names differ only by case would make
        // ToDictionary throw.
        var variables = build.BuildVariables.ToDictionary(v => v.Variable_Name, StringComparer.OrdinalIgnoreCase);

        var templates = new List<TemplateVariable>();
        // Without a pipeline, or with no template variables, the list stays empty and no prompts
        // are shown.
        if (build.Pipeline != null && build.Pipeline.TemplateVariables.Count > 0)
        {
            templates.AddRange(build.Pipeline.GetBuildVariables());
        }

        foreach (var template in templates)
        {
            if (variables.ContainsKey(template.Name))
            {
                // Only templates with a stored value get an initial value. It is the unprocessed
                // value, so the prompt shows the text as entered.
                template.InitialValue = new BuildMasterVariable(variables[template.Name]).UnprocessedValue;
            }
        }

        // A build with no release passes release id 0 to the template context.
        var ctlVariablePrompts = new VariablePrompts(templates, new VariableTemplateContext(build.Build.Application_Id, build.Build.Release_Id ?? 0));

        var btnSaveVariables = new PostBackButtonLink(
            "Save Variables",
            () =>
            {
                // All writes share one transaction, and CommitTransaction is reached only after
                // every write has succeeded.
                using (var context = new DB.Context())
                {
                    context.BeginTransaction();

                    var inputs = ctlVariablePrompts.GetVariableValues();

                    foreach (var item in inputs)
                    {
                        var variable = ExtractVariableData(item.Key, item.Value);

                        // Sensitivity comes from the template with the same name. A name matching
                        // no template is saved as not sensitive.
                        var existingVariable = templates.FirstOrDefault(r => r.Name.Equals(variable.Name.Name, StringComparison.OrdinalIgnoreCase));

                        context.Variables_CreateOrUpdateBuildVariable(
                            this.BuildId,
                            variable.Name.Name,
                            variable.VariableTypeCode,
                            variable.Value,
                            existingVariable?.Sensitive ?? false,
                            false
                        );
                    }

                    context.CommitTransaction();
                    this.CloseModalWindow();
                }
            }
        );

        this.MainContent.Add
        (
            ctlVariablePrompts,
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(EditJsonBuildVariablesPage.BuildUrl(this.BuildId), "Override...")
                    {
                        Color = ButtonColor.Blue,
                        Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, null, build.Build.Application_Id, null, null)
                    }
                ),
                btnSaveVariables,
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Left empty because the application-specific check runs in CreateChildControls.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
