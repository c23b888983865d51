/*
 * Serves a modal form that creates a built-in user or edits one; which one depends on whether the
 * UserName query argument is empty. Edit mode loads the record and its groups, disables the name
 * box and makes the password optional. Create mode requires a name and a password and checks the
 * name against reserved user names, existing users and group names. Saving writes the user with
 * the selected groups as XML, sets the password only if one was entered, invalidates the user
 * context cache and closes the modal.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn
{
    [ModalPage]
    [CanonicalUrl("/administration/security/built-in/create-user")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal class CreateOrEditUserPage : BuildMasterSimplePage
    {
        public static string BuildUrl(string username = null) => HttpArgumentProvider.BuildUrl<CreateOrEditUserPage>(Arg("UserName", username));

        [QueryStringArgument(IsOptional = true)]
        public string UserName { get; set; }

        protected override void CreateChildControls()
        {
            // The name is capped at 255 characters. It is required only when creating, since on
            // edit the box is disabled and the name comes from the query string.
            var txtUserName = new AhTextInput { Required = string.IsNullOrEmpty(this.UserName), MaxLength = 255 };
            var txtDisplayName = new AhTextInput { Required = true };
            var txtEmailAddress = new AhTextInput { };
            // A password is required only for a new user. On edit the placeholder reads unchanged,
            // and an empty box keeps the current password.
            var txtPassword = new AhPasswordInput { ID = "txtPassword", Required = string.IsNullOrEmpty(this.UserName) };
            var groups = Enumerable.Empty<string>();

            if (!string.IsNullOrEmpty(this.UserName))
            {
                // First throws if no user matches the query-string name, so editing an unknown
                // user fails while the page is being built.
                var user = DB.Users_GetUsers(UserName).First();
                groups = DB.Users_GetUserGroups(this.UserName).Select(g => g.Group_Name);
                this.Title = "Edit User " + user.User_Name;
                txtUserName.Disabled = true;
                txtUserName.Value = user.User_Name;
                txtDisplayName.Value = user.Display_Name;
                txtEmailAddress.Value = user.Email_Address;
                txtPassword.Placeholder = "unchanged";
            }
            else
            {
                // Mirrors the group page's check from the other side. Ignoring case, a new user
                // name must not match any reserved user name, existing user, reserved group name
                // or existing group.
                txtUserName.ServerValidate = value =>
                {
                    if (UsersPage.ReservedUserNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name is reserved.");
                    var userNames = DB.Users_GetUsers().Select(g => g.User_Name);
                    if (userNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This user name already exists.");
                    var reservedGroupNames = UsersPage.ReservedGroupNames.Concat(DB.Users_GetGroups().Select(g => g.Group_Name));
                    if (reservedGroupNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A user cannot have the same name as a group.");
                    return true;
                };
            }

            // Lists every group, sorted by name, with the user's current groups preselected on
            // edit.
            var ctlGroupMembers = new TagTextBox(
                DB.Users_GetGroups().OrderBy(g => g.Group_Name).Select(g => g.Group_Name),
                groups
            );
            var ctlSaveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    if (!this.IsValid)
                        return;

                    // The selection replaces the user's whole group list. Selecting Dev and Ops
                    // gives a groups element holding one group element for Dev and one for Ops,
                    // written on a single line because formatting is disabled.
                    var groupsXml = new XElement("groups", from g in ctlGroupMembers.SelectedTags select new XElement("group", g)).ToString(SaveOptions.DisableFormatting);

                    // The user record is written before the password, so a new user's row is
                    // already stored when BuiltInDirectory.SetPassword runs.
                    DB.Users_CreateOrUpdateUser(AH.CoalesceString(UserName, txtUserName.Value), txtDisplayName.Value, txtEmailAddress.Value, groupsXml);

                    var password = AH.Unprotect(txtPassword.Password);
                    // An empty entry skips the password write, which is how an edit leaves the
                    // existing password unchanged.
                    if (!string.IsNullOrEmpty(password))
                        BuiltInDirectory.SetPassword(AH.CoalesceString(UserName, txtUserName.Value), password, null);

                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(false);
                }
            };
            AhControls.Add(
                this.MainContent,
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                new SlimFormField("Display name:", txtDisplayName),
                new SlimFormField("Email address:", txtEmailAddress),
                new SlimFormField("Group membership:", ctlGroupMembers),
                new ActionButtonContainer(ctlSaveButton, new CloseModalButtonLink())
            );
        }
    }
}
