/*
 * Renders a modal form that creates a deployable when no DeployableId is given, or edits one of
 * the application's deployables when it is. The form has a name, dependencies chosen as tags from
 * the application's other deployables, and deployable-scoped variables typed as name=value lines.
 * Saving first writes the deployable to get its ID, then replaces its dependency list, upserts
 * each variable line, deletes variables no longer listed, and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AutomaticBuildTriggers;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables;

[ModalPage]
[PageTitle("Edit Deployable")]
[CanonicalUrl("/deployables/edit")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class EditDeployablePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public int? DeployableId { get; set; }

    /// <summary>
    /// The security shim reads the application ID through this nullable view of the same property.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

    public static string BuildUrl(ApplicationId applicationId, int? deployableId)
    {
        return HttpArgumentProvider.BuildUrl<EditDeployablePage>(
            Arg(nameof(ApplicationId), applicationId),
            Arg(nameof(DeployableId), deployableId)
        );
    }

    protected override void CreateChildControls()
    {
        var applicationDeployables = DB.Applications_GetDeployables(this.ApplicationId);
        // When DeployableId is null, no int ID compares equal to it, so deployable stays null and
        // the form starts blank.
        var deployable = applicationDeployables.FirstOrDefault(d => d.Deployable_Id == this.DeployableId);

        // A new deployable has no variables yet; without an ID the scope query would give the
        // global ones.
        var variables = this.DeployableId == null ? new List<Data.Tables.Variables>() : DB.Variables_GetVariablesForScope(
            null,
            null,
            null,
            null,
            null,
            this.DeployableId
        );

        // An ID that matches no deployable of this application closes the modal without rendering
        // the form.
        if (this.DeployableId != null && (deployable == null || deployable.Application_Id != this.ApplicationId))
        {
            this.CloseModalWindow();
            return;
        }

        var txtDeployableName = new AhTextInput
        {
            Required = true,
            MaxLength = 50,
            Value = deployable?.Deployable_Name
        };

        // The deployable being edited is excluded from its own dependency choices. For a new
        // deployable, every deployable of the application is offered.
        var ctlDependencies = new TagTextBox2(
            applicationDeployables
                .Where(d => d.Deployable_Id != this.DeployableId)
                .Select(d => d.Deployable_Name)
        );
        if (deployable != null)
        {
            // Stored dependencies are preselected by name. A dependency whose target is not among
            // this application's deployables is skipped.
            foreach (var dependency in DB.Applications_GetDeployableDependencies(deployable.Application_Id, this.DeployableId))
            {
                var dependsOn = applicationDeployables.FirstOrDefault(d => d.Deployable_Id == dependency.DependsOn_Deployable_Id);
                if (dependsOn != null)
                    ctlDependencies.SelectedTags.Add(dependsOn.Deployable_Name);
            }
        }

        // Values are stored as bytes and decoded as UTF-8, one "name=value" per line, so the text
        // round-trips through the parser in the save handler.
        var txtVariables = new AhTextArea
        {
            Rows = 5,
            Value = string.Join(Environment.NewLine, variables.Select(v => v.Variable_Name + "=" + PrivobexLib.UTF8Encoding.GetString(v.Variable_Value)))
        };

        var ButtonLink = new PostBackButtonLink("Save Deployable", () =>
        {
            // The pre-save ID (null for a new deployable) goes to the save call. The property then
            // holds the returned ID, which the dependency and variable steps below use.
            int? originalDeployableId = this.DeployableId;
            this.DeployableId = DB.Applications_CreateOrUpdateDeployable(
                this.ApplicationId,
                txtDeployableName.Value,
                sourceControlPath: null,
                repositoryDateModified: null,
                repositoryUsername: null,
                repositoryDateChecked: null,
                originalDeployableId: originalDeployableId
            );

            // Selected tag names are mapped back to IDs in list order and joined with commas. For
            // example, tags "Web" and "Db" with IDs 4 and 7 give "4,7".
            DB.Applications_SetDeployableDependencies(
                DeployableId: this.DeployableId,
                DependsOn_Deployable_Ids_Xml: string.Join(",", applicationDeployables.Where(d => ctlDependencies.SelectedTags.Contains(d.Deployable_Name)).Select(d => d.Deployable_Id.ToString()))
            );

            // Names collected here, compared case-insensitively, decide which existing variables
            // survive the deletion pass below.
            var newVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Splitting only on '\n' leaves a trailing '\r' on Windows line endings; the Trim
            // calls below remove it. Blank lines are dropped.
            foreach (string line in txtVariables.Value.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines with no '=' are ignored; only the first '=' separates name and value, so
                // "a=b=c" stores variable "a" with value "b=c".
                string[] parts = line.Split(new[] { '=' }, 2);
                if (parts.Length != 2)
                    continue;

                // A leading '$' is stripped from the name, so "$Path = out" is saved as name
                // "Path" with value "out".
                parts[0] = parts[0].Trim().TrimStart('$');
                parts[1] = parts[1].Trim();
                newVariables.Add(parts[0]);

                // A case-insensitive match reuses the existing variable's ID, so typing "PATH" for
                // a stored "path" updates that variable. A new name passes a null ID.
                var existing = variables.FirstOrDefault(v => v.Variable_Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));

                DB.Variables_CreateOrUpdateVariable(
                    Variable_Name: parts[0],
                    ValueType_Code: "S",
                    Variable_Value: PrivobexLib.UTF8Encoding.GetBytes(parts[1]),
                    Deployable_Id: this.DeployableId,
                    Variable_Id: existing?.Variable_Id
                );
            }

            // remove other variables
            foreach (var deleted in variables.Where(v => !newVariables.Contains(v.Variable_Name)))
            {
                // Any variable loaded for this deployable whose name was not typed again is
                // deleted, so clearing the text box removes every variable.
                DB.Variables_DeleteVariable(deleted.Variable_Id);
            }

            // The modal closes only after the deployable, dependency and variable writes have all
            // run.
            this.CloseModalWindow();
        });

        this.MainContent.Add(
            new SlimFormField("Deployable name:", txtDeployableName),
            new SlimFormField("Dependencies:", ctlDependencies),
            new SlimFormField("Variables:", txtVariables) { HelpText = "Enter one per line, \"myVariable=Value\"" },
            new ActionButtonContainer(
                ButtonLink,
                new CloseModalButtonLink())
        );
    }
}
