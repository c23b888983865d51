/*
 * Modal form that creates a build variable, or edits the one named by the optional VariableName
 * argument. The IPrivilegesValidator hook is empty, so privileges are checked explicitly against
 * the build's application once the build is loaded. An existing variable, matched by name ignoring
 * case, pre-fills the name, value and sensitivity fields. On save, the name and value text are
 * parsed into a name, type code and value, written with a create-or-update call, and the modal
 * closes. A Bulk Edit link leads to JSON editing of all of the build's variables.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Extensibility.VariableTemplates;
using static Privobex.PrivobexLib;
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
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_ManageBuild)]
[CanonicalUrl("/variables/edit-build-variable")]
internal sealed class CreateOrEditBuildVariablePage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// With variableName left null, no stored variable matches, so the page opens in create mode.
    /// </summary>
    public static string BuildUrl(int buildId, string variableName = null) => HttpArgumentProvider.BuildUrl<CreateOrEditBuildVariablePage>(
        Arg(nameof(BuildId), buildId),
        Arg(nameof(VariableName), variableName)
    );

    [QueryStringArgument]
    public int BuildId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string VariableName { get; set; }

    protected override void CreateChildControls()
    {
        var build = new BuildModel(this.BuildId);
        BuildMasterSecuredTask requiredPermissions = BuildMasterSecuredTask.Builds_ManageBuild;
        // This check needs the build's application, which is known only after the build is loaded,
        // so it runs here.
        WebUserContext.ValidatePrivileges(requiredPermissions, null, build.Build.Application_Id, null, null);

        // If nothing matches, variable is null: the title reads Create and all fields start empty.
        var variable = DB.Variables_GetBuildVariables(this.BuildId).FirstOrDefault(v => string.Equals(v.Variable_Name, this.VariableName, StringComparison.OrdinalIgnoreCase));

        this.Title = variable != null ? $"Edit {variable.Variable_Name} Build Variable" : "Create Build Variable";

        // The stored value is bytes, decoded here as UTF-8 text.
        string valueString = variable != null ? UTF8Encoding.GetString(variable.Variable_Value) : "";

        var txtName = new AhTextInput
        {
            Value = variable?.Variable_Name
        };
        var txtValue = new AhTextArea
        {
            Rows = 3,
            Value = valueString
        };
        var chkSensitive = new AhCheckboxInput
        {
            LabelText = "Obscure the value of this variable from casual viewing",
            Checked = variable?.Sensitive_Indicator ?? false
        };

        var btnSave = new PostBackButtonLink(
            "Save Variable",
            () =>
            {
                // The save uses the parsed name, so renaming in the name box writes a variable
                // under the new name. This handler removes nothing stored under the old name.
                VariableInputParseResult parsed = ExtractVariableData(txtName.Value, txtValue.Value);
                DB.Variables_CreateOrUpdateBuildVariable
                (
                    this.BuildId,
                    parsed.Name.Name,
                    parsed.VariableTypeCode,
                    parsed.Value,
                    chkSensitive.Checked,
                    false
                );
                this.CloseModalWindow();
            }
        );
        this.MainContent.Add(
            InfoBox.Info("TIP: Configure Variables Prompts on a Pipeline to control what variables can be added to a build, what input type (List, Checkbox, etc.), and how they're formatted when displayed."),
            new SlimFormField("Name:", txtName),
            new SlimFormField("Value:", txtValue),
            new SlimFormField("Sensitive:", chkSensitive),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(EditJsonBuildVariablesPage.BuildUrl(this.BuildId), "Bulk Edit")
                    {
                        Color = ButtonColor.Gray,
                        Solid = false
                    }
                ),
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Left empty because the application-specific check runs in CreateChildControls.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
