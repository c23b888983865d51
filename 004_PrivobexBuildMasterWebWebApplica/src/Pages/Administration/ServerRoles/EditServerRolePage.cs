/*
 * Serves one modal for both creating and editing a server role. With no ServerRoleId, or one that
 * matches no role, the form starts empty and keeps the "Create Server Role" title. Otherwise the
 * form is prefilled with the role's name and the names of its servers. The name is checked on the
 * server for a unique match that ignores case and surrounding spaces, then passed through
 * CommonNameValidator. Saving sends the trimmed name, the selected server ids as CSV and the
 * optional id to one create-or-update call, then closes the modal and refreshes its parent.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [PageTitle("Create Server Role")]
    [CanonicalUrl("/administration/server-roles/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    internal sealed class EditServerRolePage : BuildMasterSimplePage
    {
        public static string BuildUrl(int? serverRoleId = null) => HttpArgumentProvider.BuildUrl<EditServerRolePage>(Arg("ServerRoleId", serverRoleId));

        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }

        protected override void CreateChildControls()
        {
            // The id may be null; the code below treats a null result as create mode.
            var serverRole = DB.ServerRoles_GetServerRole(this.ServerRoleId);
            if (serverRole != null)
                this.Title = "Edit " + serverRole.ServerRole_Name + " Server Role";

            var txtName = new AhTextInput()
            {
                Required = true,
                Value = serverRole?.ServerRole_Name,
                ServerValidate = (value) =>
                {
                    // The role being edited is excluded by id. For example, when editing role 3
                    // named "Web", typing " web " passes because the only match is role 3 itself.
                    // When creating, serverRole is null, so every role counts and any matching
                    // name fails.
                    if (DB.ServerRoles_GetServerRoles().Any(sr => string.Equals(sr.ServerRole_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && sr.ServerRole_Id != serverRole?.ServerRole_Id))
                        return new ValidationResults(false, "Server roles must have a unique name");

                    // The name-format rules run only once the name is known to be unique.
                    return CommonNameValidator.ServerRole(value);
                }
            };

            var txtServers = new MultipleServerSelector();
            if (serverRole != null)
            {
                // The selector is prefilled by server name, using the servers currently linked to
                // this role.
                txtServers.SelectedTags.AddRange(DB.Servers_SearchServers(serverRoleId: serverRole.ServerRole_Id).Servers.Select(s => s.Server_Name));
            }

            var saveButton = new PostBackButtonLink(
                buttonText: "Save Server Role",
                postback: () =>
                {
                    var serverRoleName = txtName.Value.Trim();
                    // This stays null in create mode, and the create-or-update call receives it as
                    // such.
                    var serverRoleId = this.ServerRoleId;
                    DB.ServerRoles_CreateOrUpdateServerRole(serverRoleName, txtServers.SelectedServerIdsCsv, serverRoleId);
                    this.CloseModalWindow(refreshParent: true);
                }
            );


            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Servers:", txtServers),

                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
