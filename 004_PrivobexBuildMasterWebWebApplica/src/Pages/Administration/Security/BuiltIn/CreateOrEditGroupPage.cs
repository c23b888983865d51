/*
 * Serves a modal form that creates a group or edits an existing group's membership; which one
 * depends on whether the GroupName query argument is empty. On create, the name box is required
 * and is checked on the server against reserved group names, reserved user names and existing
 * users. On edit, the box is disabled and pre-filled, and current members are preselected.
 * Membership is not stored per group: the save handler rewrites the groups list of each user whose
 * membership in this group changes, passing it as XML to DB.Users_CreateOrUpdateUser. It then
 * invalidates the user context cache and closes the modal.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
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
    [CanonicalUrl("/administration/security/built-in/edit-group")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class CreateOrEditGroupPage : BuildMasterSimplePage
    {
        public static string BuildUrl(string groupName = null) => HttpArgumentProvider.BuildUrl<CreateOrEditGroupPage>(Arg("GroupName", groupName));

        [QueryStringArgument(IsOptional = true)]
        public string GroupName { get; set; }

        protected override void CreateChildControls()
        {
            // The box is required only when creating. On edit it is disabled, and the name comes
            // from the query string instead.
            var txtGroupName = new AhTextInput { Required = string.IsNullOrEmpty(this.GroupName) };
            var members = Enumerable.Empty<string>();

            if (!string.IsNullOrEmpty(this.GroupName))
            {
                this.Title = "Edit " + this.GroupName + " Group";
                members = DB.Users_GetUsersInGroup(this.GroupName).OrderBy(u => u.User_Name).Select(u => u.User_Name);
                txtGroupName.Value = this.GroupName;
                txtGroupName.Disabled = true;
            }
            else
            {
                // Groups and users share one namespace here. Ignoring case, a new group name must
                // not match any reserved group name, reserved user name or existing user name.
                txtGroupName.ServerValidate = value =>
                {
                    if (UsersPage.ReservedGroupNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "This group name is reserved.");
                    var userNames = UsersPage.ReservedUserNames.Concat(DB.Users_GetUsers().Select(u => u.User_Name));
                    if (userNames.Contains(value, StringComparer.OrdinalIgnoreCase))
                        return new ValidationResults(false, "A group cannot have the same name as a user.");
                    return true;
                };
            }

            // Offers every user as a tag, sorted by name, with current members preselected. On
            // create the members sequence is empty, so nothing starts out selected.
            var ctlUsers = new TagTextBox(
                DB.Users_GetUsers().OrderBy(u => u.User_Name).Select(u => u.User_Name),
                members
            );
            var ctlSaveButton = new PostBackButtonLink
            {
                InnerText = "Save",
                Click = () =>
                {
                    if (!this.IsValid)
                        return;

                    // On edit the query-string name is used; on create the typed name is used. In
                    // the create case the group row is written before any user is updated.
                    var groupName = AH.CoalesceString(this.GroupName, txtGroupName.Value);

                    if (string.IsNullOrEmpty(this.GroupName))
                        DB.Users_CreateGroup(groupName);

                    var users = DB.Users_GetUsers();
                    var userGroups = DB.Users_GetUserGroups();
                    // Maps each user name to its record and to a query of that user's current
                    // group names. The query is evaluated when read, so it sees the group created
                    // just above.
                    var usersToGroups = users.ToDictionary(
                        u => u.User_Name,
                        u => new { User = u, Groups = from ug in userGroups where ug.User_Name == u.User_Name select ug.Group_Name }
                    );

                    // Selected names are matched without regard to case.
                    var selectedUsers = ctlUsers.SelectedTags.ToHashSet(StringComparer.OrdinalIgnoreCase);

                    foreach (var u in ctlUsers.Tags)
                    {
                        var user = usersToGroups[u];

                        // Only users whose membership changes are written. For example, a user in
                        // Dev and QA newly selected for Ops is saved with Dev, QA and Ops. A user
                        // in Dev and Ops who is deselected from Ops is saved with just Dev. Users
                        // already in the right state are skipped.
                        if (!user.Groups.Contains(groupName) && selectedUsers.Contains(u))
                        {
                            DB.Users_CreateOrUpdateUser(
                                user.User.User_Name,
                                user.User.Display_Name,
                                user.User.Email_Address,
                                new XElement("groups", (user.Groups.Concat(new[] { groupName })).Select(g => new XElement("group", g)).ToArray()).ToString()
                            );
                        }
                        else if (!selectedUsers.Contains(u) && user.Groups.Contains(groupName))
                        {
                            DB.Users_CreateOrUpdateUser(
                                user.User.User_Name,
                                user.User.Display_Name,
                                user.User.Email_Address,
                                new XElement("groups", (from g in user.Groups where g != groupName select new XElement("group", g)).ToArray()).ToString()
                            );
                        }
                    }

                    // Memberships have changed in the database, so the cached user context is
                    // invalidated before the modal closes.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(true);
                }
            };
            AhControls.Add(
                this.MainContent,
                new SlimFormField("Group name:", txtGroupName),
                new SlimFormField("Group members:", ctlUsers),
                new ActionButtonContainer(ctlSaveButton, new CloseModalButtonLink())
            );
        }
    }
}
