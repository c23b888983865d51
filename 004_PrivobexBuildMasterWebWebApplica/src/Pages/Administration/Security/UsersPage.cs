/*
 * Renders the security page's users and groups for the active user directory. Only the built-in
 * directory gets editable tables, with create, edit, delete, import and export actions that open
 * modals or call an Ajax method. A hybrid directory and any other directory get only a notice and
 * the privilege-test button. Each table is rebuilt from the database and passed as UpdateOnClose
 * to the links and buttons that change it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using static Privobex.BuildMaster.Data.DB.Outputs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    [PageTitle("Users - Security")]
    [CanonicalUrl("/administration/security/users")]
    internal sealed class UsersPage : SecurityPageBase
    {
        /// <summary>
        /// Names of the built-in anonymous and API-key pseudo-users, which stored users are
        /// compared against without regard to case.
        /// </summary>
        internal static IEnumerable<string> ReservedUserNames { get; } = new[] { UserDirectory.AnonymousUser.Name, UserDirectory.ApiKeyUser.Name };
        /// <summary>
        /// Names of the groups every directory shares; no stored user or group may take them.
        /// </summary>
        internal static IEnumerable<string> ReservedGroupNames { get; } = new[] { UserDirectory.EveryoneGroup.Name, UserDirectory.AuthenticatedGroup.Name };

        /// <summary>
        /// Exposed as an Ajax endpoint; the delete button on each user row calls it with that row's
        /// user name.
        /// </summary>
        [AjaxMethod]
        private static void DeleteUser(string userName)
        {
            Data.DB.Users_DeleteUser(userName);
        }

        /// <summary>
        /// A null directory id is passed on unchanged to BuildUrlBase, which builds the page's URL.
        /// </summary>
        public static string BuildUrl(int? userDirectoryId = null)
        {
            return BuildUrlBase<UsersPage>(userDirectoryId);
        }
        private static StyledTable CreateUsersTable()
        {
            // One query returns both the users and their group memberships, so the table is built
            // from a single consistent read.
            var data = Privobex.BuildMaster.Data.DB.Users_GetUsers();
            var users = data.Users;
            var groups = data.UserGroups;

            // The group join keeps users who have no memberships, giving them an empty Groups
            // list; users are sorted by name and each user's groups alphabetically.
            var items = from u in users
                        join g in groups on u.User_Name equals g.User_Name into userGroups
                        orderby u.User_Name
                        select new
                        {
                            User_Name = u.User_Name,
                            Display_Name = u.Display_Name,
                            Groups = userGroups.OrderBy(g => g.Group_Name).Select(g => g.Group_Name).ToList()
                        };

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Display Name", new StyledTableHeaderCell("Member Of") { Width = 350 }, new StyledTableHeaderCell() { Width = 50 })
            )
            {
                ID = "tblUsers"
            };

            foreach (var user in items)
            {
                var row = new StyledTableCell(new ModalHyperLink(CreateOrEditUserPage.BuildUrl(user.User_Name), user.User_Name) { UpdateOnClose = table });

                if (ReservedUserNames.Contains(user.User_Name, StringComparer.OrdinalIgnoreCase))
                    row.Controls.Add(InfoBox.Warning("This user name is reserved for an internal pseudo-user. The hard-coded behavior of the internal user will take precedence."));

                if (ReservedGroupNames.Contains(user.User_Name, StringComparer.OrdinalIgnoreCase))
                    row.Controls.Add(InfoBox.Error("This is a reserved group name. A user with this name may cause hard-to-diagnose issues."));

                table.Rows.Add(
                    new StyledTableRow(
                        new ModalHyperLink(CreateOrEditUserPage.BuildUrl(user.User_Name), user.User_Name) { UpdateOnClose = table },
                        user.Display_Name ?? "",
                        new InlineButtonContainer(
                            user.Groups.Count > 0 ? (object)user.Groups.Select(g => new UserGroupButtonLink(g)) : new I("none")
                        )
                        { 
                            Small = true
                        },
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<string>(DeleteUser, user.User_Name),
                                "Are you sure you want to delete the user " + user.User_Name + "?"
                            ) { UpdateOnClose = table }
                        )
                    )
                );
            }

            return table;
        }

        private static StyledTable CreateGroupsTable()
        {
            // The lookup ignores case, so membership rows whose group name differs from the group
            // record only in case are still listed; a group with no rows yields an empty sequence.
            var members = Privobex.BuildMaster.Data.DB.Users_GetUsers().UserGroups.ToLookup(g => g.Group_Name, StringComparer.OrdinalIgnoreCase);
            var table = new StyledTable(
                new StyledTableHeaderRow("Group", "Members", new StyledTableHeaderCell() { Width = 50 })
            )
            {
                ID = "tblGroups"
            };

            // Groups come from a separate query and include groups with no members; those show
            // "none".
            foreach (var group in Privobex.BuildMaster.Data.DB.Users_GetGroups().OrderBy(g => g.Group_Name))
            {
                var users = members[group.Group_Name].Select(m => m.User_Name).OrderBy(n => n).ToList();
                table.Rows.Add(
                    new StyledTableRow(
                        new UserGroupButtonLink(group.Group_Name) { UpdateOnClose = table },
                        users.Count > 0 ? string.Join(", ", users) : new I("none"),
                        new ActionButtonContainer(
                            new ModalHyperLink(Users.DeleteGroupPage.BuildUrl(group.Group_Name), "delete") { UpdateOnClose = table }
                        )
                    )
                );
            }

            return table;
        }

        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            // Users and groups can only be managed here when the active directory is the built-in
            // one.
            if (this.UserDirectory is BuiltInDirectory)
            {
                var table = CreateUsersTable();
                var groupsTable = CreateGroupsTable();
                mainContent.Add(
                    table,
                    new ActionButtonContainer(
                        this.CreateTestPrivilegesButton(),
                        new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(CreateOrEditUserPage.BuildUrl(), "Create User") { UpdateOnClose = table }
                    ),
                    groupsTable,
                    new ActionButtonContainer(
                        new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(CreateOrEditGroupPage.BuildUrl(), "Create Group") { UpdateOnClose = groupsTable },
                        new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(Users.ExportUsersAndGroupsPage.BuildUrl(), "Export"),
                        new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(Users.ImportUsersAndGroupsPage.BuildUrl(), "Import")
                    )
                );
            }
            else if (this.UserDirectory is Privobex.Extensions.UserDirectories.HybridUserDirectory)
            {
                mainContent.Add(
                    this.CreateHybridDirectoryNotice(),
                    new ActionButtonContainer(this.CreateTestPrivilegesButton())
                );
            }
            else
            {
                // Uses the directory type's DisplayName attribute when present; otherwise it uses
                // the bare class name, so a type named X with no attribute is shown as "X".
                var name = this.UserDirectory.GetType().GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName
                    ?? this.UserDirectory.GetType().Name;

                mainContent.Add(
                    this.CreateDirectoryNotice(name),
                    new ActionButtonContainer(this.CreateTestPrivilegesButton())
                );
            }
        }
    }
}
