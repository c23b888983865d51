/*
 * Renders a modal confirmation page for deleting one server role, addressed by BuildUrl with the
 * role's id. It reads the role from the base page and refuses to render when none is found. It
 * then shows a warning and a red delete button. The button's postback deletes the role by id and
 * closes the modal, refreshing the page beneath it.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [ModalPage(MinimumWidth = 500)]
    [CanonicalUrl("/administration/server-roles/delete")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    internal sealed class DeleteServerRolePage : ServerRolePageBase
    {
        public static string BuildUrl(int serverRoleId) => HttpArgumentProvider.BuildUrl<DeleteServerRolePage>(Arg("ServerRoleId", serverRoleId));

        protected override void CreateChildControls()
        {
            // Throwing here stops the page before any delete button exists, so an id that matches
            // no role never reaches the delete postback.
            var serverRole = this.ServerRole ?? throw new InvalidOperationException("Server role does not exist.");
            this.Title = "Delete " + serverRole.ServerRole_Name + " Server Role";

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Delete Server Role",
                Click = () =>
                {
                    // The delete uses the base page's ServerRoleId rather than the loaded role
                    // object; the check above has already confirmed that this id resolved to a
                    // role.
                    DB.ServerRoles_DeleteServerRole(this.ServerRoleId);
                    // Refreshing the parent makes the page beneath the modal reload, so it no
                    // longer shows the deleted role.
                    this.CloseModalWindow(refreshParent: true);
                }
            };
            saveButton.Classes.Add("red");

            this.MainContent.Add(
                InfoBox.Warning("Deleting a server role is permanent and may affect plans that depend on it."),
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
