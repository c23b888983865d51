/*
 * Confirms and performs deletion of the user named in the query string, inside a modal. It refuses
 * when the built-in directory is active and the name matches the signed-in user, showing only an
 * error and a close link. Otherwise the confirm postback deletes the user, clears the web security
 * cache and closes the modal.
 */
using System;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Users
{
    [ModalPage(Width = 600, Height = 450)]
    [CanonicalUrl("/administration/security/users/delete-user")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class DeleteUserPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public string UserName { get; set; }

        public static string BuildUrl(string userName) => HttpArgumentProvider.BuildUrl<DeleteUserPage>(Arg(nameof(UserName), userName));

        protected override void CreateChildControls()
        {
            this.Title = "Delete User " + this.UserName;

            // The name match ignores case, so "Admin" and "admin" count as the same account. The
            // current user info is cast to a directory principal to read its name.
            if (WebSecurity.BuiltInActive && string.Equals(((IUserDirectoryPrincipal)WebUserContext.UserInfo).Name, this.UserName, StringComparison.OrdinalIgnoreCase))
            {
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Error, new P("You cannot delete the user that you are currently logged in as.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                // Returning here means no delete button is built for the signed-in account.
                return;
            }

            var link = new PostBackButtonLink("Yes, Delete User",
                () =>
                {
                    DB.Users_DeleteUser(this.UserName);
                    WebSecurity.ClearCache();
                    this.CloseModalWindow();
                });

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to delete the " + this.UserName + " user?")), 
                new ActionButtonContainer(
                    link,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
