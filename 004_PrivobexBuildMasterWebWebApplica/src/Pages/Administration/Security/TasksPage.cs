/*
 * Lists every privilege as a grid of task and scope rows, on a page that requires the
 * manage-security task. AddMainContent loads all privileges, groups them by role name and a built
 * scope string, and splits each group into permitted and restricted principals drawn by ToSpan.
 * Each principal badge has a delete button that calls RemovePrivilege and then refreshes the
 * table. The add buttons open a modal and refresh the same table when it closes. Removing a
 * privilege and the Clear Cache link both clear the web security cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [CanonicalUrl("/administration/security/tasks")]
    [PageTitle(PageTitle)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class TasksPage : SecurityPageBase
    {
        public const string PageTitle = "Tasks / Permissions";

        /// <summary>
        /// Hands the optional user directory id to the base class's shared URL builder.
        /// </summary>
        public static string BuildUrl(int? userDirectoryId = null) => BuildUrlBase<TasksPage>(userDirectoryId);

        protected override MultiButtonLink GetTopRightMultiButtonLink()
        {
            return new MultiButtonLink(
                new A(EffectivePrivilegesPage.BuildUrl(null), "Test Privileges").ToModalLink(),
                new ActionHyperLink(ActionHandlerDirective.Create(ClearUserCache), "Clear Cache") { RefreshOnClose = true },
                new A(CustomizeTasksPage.BuildUrl(), "Customize Tasks"),
                new ModalHyperLink(ExportPrivilegesPage.BuildUrl(), "Export Tasks"),
                new ModalHyperLink(ImportPrivilegesPage.BuildUrl(), "Import Tasks")
            );
        }

        [AjaxMethod]
        public static void ClearUserCache() => WebSecurity.ClearCache();

        [AjaxMethod, SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
        private static async Task RemovePrivilege(int privilegeId)
        {
            await DB.Security_RemovePrivilegeAsync(privilegeId);
            WebSecurity.ClearCache();
        }

        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            var table = new StyledTable(new StyledTableHeaderRow("Task", "Scope", "Permitted", "Restricted")) { ID = "tblPrivileges" };

            // One row per task and scope; the grants and the restrictions of that scope sit side by side.
            var rows = DB.Security_GetPrivileges()
                .GroupBy(p => (p.Role_Name, Scope: $"{p.ApplicationGroup_Name ?? p.Application_Name ?? "(all applications)"} / {p.Environment_Name ?? "(all environments)"}"))
                .OrderBy(g => g.Key.Role_Name).ThenBy(g => g.Key.Scope);
            // Scope text prefers the application group name over the application name. A privilege
            // with no group, application "Web" and no environment gets "Web / (all environments)".
            // Rows sort by role name, then by that text.
            foreach (var row in rows)
            {
                // Privileges with type code "D" fill the Restricted column and every other code
                // fills Permitted. Passing the table to ToSpan lets each delete button refresh it.
                table.Rows.Add(new StyledTableRow(
                    row.Key.Role_Name,
                    row.Key.Scope,
                    new Div(row.Where(p => p.PrivilegeType_Code != "D").Select(p => ToSpan(table, p))),
                    new Div(row.Where(p => p.PrivilegeType_Code == "D").Select(p => ToSpan(table, p)))
                ));
            }

            mainContent.Add(
                table,
                new ActionButtonContainer(
                    new OpenModalButtonLink(AddPrivilegePage.BuildUrl(), "Add Permission") { UpdateOnClose = table },
                    new OpenModalButtonLink(AddPrivilegePage.BuildUrl(true), "Add Restriction") { UpdateOnClose = table }
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource("/pages/administration/security/taskspage.css");
        }

        /// <summary>
        /// Builds a principal badge with its own delete button. Principal type "U" is styled as a
        /// grey user and any other code as a purple group. Type "D" also adds the deny class.
        /// </summary>
        internal static Element ToSpan(Element updateOnClose, Privileges_Extended privilege)
        {
            var span = new Span(privilege.Principal_Name, 
                new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id))
                {
                    UpdateOnClose = updateOnClose
                }
            );
            if (privilege.PrincipalType_Code == "U")
                span.Classes.AddRange(new[] { "button", "solid", "grey", "default-hovered", "user" });
            else
                span.Classes.AddRange(new[] { "button", "solid", "purple", "default-hovered", "group" });

            if (privilege.PrivilegeType_Code == "D")
                span.Classes.Add("deny");

            return span;
        }
    }
}
