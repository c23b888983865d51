/*
 * Shows a modal that asks the user to confirm deleting the role whose id is taken from the query
 * string. Rendering reads that role to build the title and the prompt. The postback handler runs
 * only when the button is pressed. It refuses when just one role exists, and otherwise deletes the
 * role, clears the WebSecurity cache and closes the modal.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;

[CanonicalUrl("/administration/security/roles/delete")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 200)]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class DeleteRolePage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public int RoleId { get; set; }

    public static string BuildUrl(int roleId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteRolePage>(
            Arg(nameof(RoleId), roleId)
        );
    }

    protected override void CreateChildControls()
    {
        // This lambda runs later, on the postback, and it uses RoleId as bound from the query
        // string at that time.
        var button = new PostBackButtonLink("Delete Task", () =>
        {
            // The check counts all roles, so the delete is blocked only when exactly one role
            // exists. The exception is thrown before any change is made.
            if (DB.Security_GetRoles().Count() == 1)
                throw new InvalidOperationException("Cannot delete the last task.");

            DB.Security_DeleteRole(RoleId);
            // The cache is cleared after the delete, so later security checks do not use data read
            // before it.
            WebSecurity.ClearCache();
            this.CloseModalWindow(true);
        });

        // First() throws when no role matches RoleId, so a bad id fails here before any markup is
        // added.
        var role = DB.Security_GetRoles(RoleId).First();

        Title = "Delete " + role.Role_Name + " Task";

        this.MainContent.Add(
            new InfoBox
            {
                BoxType = InfoBoxType.Question,
                Controls =
                {
                    new P("Are you sure you want to delete the " + role.Role_Name + " task? Deleting a task may result in users becoming locked out of BuildMaster."),
                    new ActionButtonContainer(
                        button,
                        new CloseModalButtonLink()
                    )
                }
            }
        );
    }
}
