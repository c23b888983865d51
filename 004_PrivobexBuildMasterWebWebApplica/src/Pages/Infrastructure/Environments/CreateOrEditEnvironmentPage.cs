/*
 * Shows a modal form that creates an environment or, when an EnvironmentId is in the query string,
 * edits that one. The existing row, if any, pre-fills the name and parent picker and becomes the
 * reference point for the unique-name check. Save runs only after validation passes, writes
 * through Environments_CreateOrUpdateEnvironment, clears the WebUserContext cache, then closes the
 * modal.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;

[ModalPage]
[PageTitle("Add Environment")]
[CanonicalUrl("/administration/environments/edit")]
[AlternateUrl("/administration/environments/rename-environment")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class CreateOrEditEnvironmentPage : BuildMasterSimplePage, ISecuredByEnvironment
{
    [QueryStringArgument(IsOptional = true)]
    public int? EnvironmentId { get; set; }
    /// <summary>
    /// Exposes the optional query-string id through the interface; it is null on the create path.
    /// </summary>
    int? ISecuredByEnvironment.EnvironmentId => this.EnvironmentId;

    public static string BuildUrl(int? environmentId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditEnvironmentPage>(Arg("EnvironmentId", environmentId));

    protected override void CreateChildControls()
    {
        // When no row comes back, environment stays null and every later use of it (title,
        // defaults, validation) falls into the create path.
        var environment = DB.Environments_GetEnvironment(this.EnvironmentId).Environments_Extended.FirstOrDefault();
        if (environment != null)
        {
            // Replaces the "Add Environment" title from the attribute only when an existing row
            // was found.
            this.Title = "Edit " + environment.Environment_Name + " Environment";
        }

        var txtEnvironmentName = new AhTextInput
        {
            Required = true,
            Value = environment?.Environment_Name,
            ServerValidate = value =>
            {
                // Names are compared trimmed and case-insensitively, so "Prod " clashes with
                // "prod". The row being edited is excluded by id. On create,
                // environment?.Environment_Id is null, so every existing environment counts as a
                // clash candidate.
                if (DB.Environments_GetEnvironments().Any(e => string.Equals(e.Environment_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && (e.Environment_Id != environment?.Environment_Id)))
                {
                    return new ValidationResults(false, "Environments must have a unique name");
                }

                // The general environment-name rules run only after the uniqueness check passes.
                return CommonNameValidator.Environment(value);
            }
        };

        var ddlParentEnvironment = new EnvironmentPicker()
        {
            SelectedEnvironmentId = environment?.Parent_Environment_Id
        };

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save Environment",
            Click = () =>
            {
                // Returns when any validator, including ServerValidate above, has failed, so
                // nothing is written.
                if (!this.IsValid)
                {
                    return;
                }

                // Passes the query-string id unchanged, so it is null when creating. Code and
                // sequence are always sent as null.
                DB.Environments_CreateOrUpdateEnvironment(
                    Environment_Name: txtEnvironmentName.Value,
                    Environment_Code: null,
                    ParentEnvironment_ID: ddlParentEnvironment.SelectedEnvironmentId,
                    Environment_Sequence: null,
                    Environment_Id: this.EnvironmentId
                );

                // Runs only after the write returns; if the database call throws, the cache is not
                // cleared and the modal stays open.
                WebUserContext.InvalidateCache();

                CloseModalWindow();
            }
        };

        // The rename warning depends only on the query string holding an id, not on whether a row
        // was found.
        this.MainContent.Add(
            new InfoBox(InfoBoxType.Warning, [new B("Renaming an environment may break pipelines. "), "Pipeline targets reference environments by name, so renaming an environment without editing your pipelines may cause errors."]) { Visible = this.EnvironmentId != null },
            new SlimFormField("Environment name:", txtEnvironmentName),
            new SlimFormField("Parent environment:", ddlParentEnvironment),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
