/*
 * Confirms and performs deletion of the group named in the query string, inside a modal. The
 * confirm button's postback deletes the group, clears the web security cache and closes the modal,
 * in that order, while the close link leaves without changes.
 */
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Users
{
    [ModalPage(Width = 600, Height = 450)]
    [CanonicalUrl("/administration/security/users/delete-group")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class DeleteGroupPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public string GroupName { get; set; }

        public static string BuildUrl(string groupName) => HttpArgumentProvider.BuildUrl<DeleteGroupPage>(Arg(nameof(GroupName), groupName));

        protected override void CreateChildControls()
        {
            this.Title = "Delete Group " + this.GroupName;

            var link = new PostBackButtonLink("Yes, Delete Group",
                () =>
                {
                    // The name comes straight from the query string property, so the value shown
                    // in the title and warning is the one deleted.
                    DB.Users_DeleteGroup(this.GroupName);
                    WebSecurity.ClearCache();
                    this.CloseModalWindow();
                });

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, new P("Are you sure you want to delete the " + GroupName + " group? This will not delete the users which are members of this group.")),
                new ActionButtonContainer(
                    link,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
