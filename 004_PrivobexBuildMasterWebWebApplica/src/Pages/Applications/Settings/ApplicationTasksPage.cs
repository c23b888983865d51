/*
 * Renders the permissions page for one application: a table of application-scopeable roles, with
 * one row for each distinct scope of that role's privileges and a delete button for each
 * principal. CreateChildControls builds the navigation banner and body, then CreateContentControls
 * adds the info boxes, the table and two modal links. Both links and every delete button name the
 * table as UpdateOnClose, so the table is redrawn after an add or a removal. Removal goes through
 * the RemovePrivilege ajax method, which reloads privileges, checks rights against the privilege's
 * own application, deletes it and invalidates the user-context cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Handlers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [CanonicalUrl("/privileges")]
    [PageTitle("Permissions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class ApplicationTasksPage : BuildMasterSimplePage, IApplicationHandler
    {
        public ApplicationId ApplicationId { get; set; }
        public static new string BuildUrl(int applicationId) => BuildUrlBase<ApplicationTasksPage>(applicationId);

        /// <summary>
        /// The permission check is done inside the method, against the application the privilege
        /// belongs to rather than any page argument.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static async Task RemovePrivilege(int privilegeId)
        {
            using (var db = new BuildMaster.Data.DB.Context())
            {
                var privileges = await db.Security_GetPrivilegesAsync();
                // The lookup is over all privileges. An unknown id, such as one already deleted
                // elsewhere, gives a 404 asking the user to refresh.
                var privilege = privileges.FirstOrDefault(p => p.Privilege_Id == privilegeId) ?? throw new Privobex.Web.HttpException(404, "Privilege does not exist, it may have been deleted. Please refresh the page.");

                // System- or group-level privileges carry no application id, so they cannot be
                // removed through this page.
                if (privilege.Application_Id == null)
                    throw new SecurityException($"Specified privilege (ID={privilege.Privilege_Id}) not associated with an application.");

                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, 
                    applicationId: privilege.Application_Id.Value
                );
                // The delete runs only after ValidatePrivileges has returned without throwing.
                await db.Security_RemovePrivilegeAsync(privilegeId);
            }

            // Runs after the context is disposed, so later permission checks reload and see the
            // removed privilege.
            WebUserContext.InvalidateCache();
        }

        /// <summary>
        /// Builds one principal badge: the name plus a small delete button bound to RemovePrivilege
        /// with this privilege's id. The button redraws updateOnClose, the tasks table, when done.
        /// </summary>
        private static Element CreatePrivilegeControl(Element updateOnClose, BuildMaster.Data.Tables.Privileges_Extended privilege)
        {
            var span = new Span(
                privilege.Principal_Name,
                new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync<int>(RemovePrivilege, privilege.Privilege_Id)) { UpdateOnClose = updateOnClose }
            );

            // Type code "U" gets grey user styling, and every other type code gets purple group
            // styling.
            if (privilege.PrincipalType_Code == "U")
                span.Classes.AddRange(new[] { "button", "solid", "grey", "user", "default-hovered" });
            else
                span.Classes.AddRange(new[] { "button", "solid", "purple", "group", "default-hovered" });

            // Deny privileges ("D") get an extra class on top of the colour classes.
            if (privilege.PrivilegeType_Code == "D")
                span.Classes.Add("deny");

            return span;
        }

        private StyledTable CreateTasksTable()
        {
            // Keeps only privileges whose Application_Id cast to ApplicationId equals this page's
            // application. Each role below filters this same sequence.
            var allAppPrivileges = BuildMaster.Data.DB.Context.Default.Security_GetPrivileges().Where(p => (ApplicationId)p.Application_Id == this.ApplicationId);

            // Only application-scopeable roles are listed. Each role's privileges are grouped by
            // "group application environment" names joined with spaces, giving one group per
            // distinct scope. A missing role name falls back to "(ID=n)".
            var taskItems = from role in BuildMaster.Data.DB.Security_GetRoles(null)
                            where role.Application_Scopeable_Indicator == true
                            let rolePrivs = from scopedPrivs in (from p in allAppPrivileges where p.Role_Id == role.Role_Id select p).GroupBy(p => $"{p.ApplicationGroup_Name} {p.Application_Name} {p.Environment_Name}")
                                            select scopedPrivs
                            select new { role.Role_Id, Role_Name = role.Role_Name ?? $"(ID={role.Role_Id})", Scopes = rolePrivs };

            var tasks = new StyledTable(new StyledTableHeaderRow("Task", "Environment", "Users & Groups"))
            {
                ID = "tblTasks"
            };

            foreach (var item in taskItems)
            {
                // Materialized so the scope count can drive both the empty case and the rowspan.
                var scopes = item.Scopes.ToList();

                var taskCell = new StyledTableCell(item.Role_Name);
                if (scopes.Count == 0)
                {
                    // With no scopes, one row holds the task name and a message spanning the
                    // Environment and Users columns.
                    tasks.Rows.Add(new StyledTableRow(taskCell, new StyledTableCell(new I("No principals have application-level permissions or restrictions for this task."))
                    {
                        ColumnSpan = 2
                    }));
                    continue;
                }
                else if (scopes.Count > 1)
                {
                    // The task cell spans all scope rows. For example, 3 scopes give rowspan "3",
                    // and only the first row contains the cell.
                    taskCell.Attributes.Add("rowspan", scopes.Count.ToString());
                }

                // Stays true until the first scope row has received the task cell, so later rows
                // omit it and the rowspan lines up.
                var scopeItems = true;
                foreach (var scope in scopes)
                {

                    var taskRow = new StyledTableRow();
                    tasks.Rows.Add(taskRow);

                    if (scopeItems)
                    {
                        if (scopes.Count > 1)
                        {
                            taskRow.Class = "multi-scoped";
                        }
                        taskRow.Controls.Add(taskCell);
                        scopeItems = false;
                    }



                    // When all three names are null or empty the key is only spaces, and it is
                    // shown as "system".
                    if (string.IsNullOrWhiteSpace(scope.Key))
                        taskRow.Controls.Add(new StyledTableCell(new I("system")));
                    else
                        taskRow.Controls.Add(new StyledTableCell(scope.Key));

                    var controlsCell = new InlineButtonContainer { Small = true };
                    taskRow.Controls.Add(new StyledTableCell(controlsCell));

                    // Within a scope, principals are ordered by type code, then by name.
                    foreach (var privilege in scope.OrderBy(p => p.PrincipalType_Code).ThenBy(p => p.Principal_Name))
                    {
                        controlsCell.Controls.Add(CreatePrivilegeControl(tasks, privilege));
                    }
                }
            }

            return tasks;
        }

        private void CreateContentControls(SimplePageControl container)
        {
            var tasks = CreateTasksTable();

            // The first box shows only for the OpenSource license type. The System Tasks link
            // shows only to users who can view applications. Restriction and permission links
            // differ only in the boolean passed to ApplicationAddPrivilegePage.BuildUrl (true and
            // false).
            AhControls.Add(container.Controls,
                new InfoBox(new P("All authenticated users in BuildMaster Free Edition always have full administrator access regardless of any permissions restricted or granted below."))
                {
                    BoxType = InfoBoxType.Blue,
                    Visible = (BuildMaster.Licensing.LicensingInformation.Current.LicenseKey.LicenseType == Privobex.Licensing.BuildMasterLicenseType.OpenSource)
                },
                InfoBox.Info(
                    new P($"The following table displays privileges scoped directly to the ", ApplicationCache.GetApplication(ApplicationId).Application_Name, " application only. "),
                    new P("To test, view, or modify permissions at the system or application group level, visit the ", new A(TasksPage.BuildUrl(), "System Tasks"), " page.") { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Applications_ViewApplication) }
                ),
            tasks,
            new ActionButtonContainer(
                new OpenModalButtonLink(ApplicationAddPrivilegePage.BuildUrl(this.ApplicationId.Id, true), "Add Restriction") { Class = "button solid red", UpdateOnClose = tasks },
                new OpenModalButtonLink(ApplicationAddPrivilegePage.BuildUrl(this.ApplicationId.Id, false), "Add Permission") { Class = "button solid blue", UpdateOnClose = tasks })
            );
        }

        protected override void CreateChildControls()
        {
            var pageBody = new ContentContainer();

            // The title becomes "<application name> Permissions". The banner below reads this
            // prefixed Title, so this assignment must come first.
            Title = ApplicationCache.GetApplication(this.ApplicationId).Application_Name + " " + Title;

            AhControls.Add(this.MainContent,
                new ApplicationNavigationBanner(this.ApplicationId, Title)
                {
                    { "Settings", ApplicationAllSettingsPage.BuildUrl(this.ApplicationId) }
                },
                pageBody
            );

            this.CreateContentControls(pageBody);
        }
        /// <summary>
        /// Adds the page's own stylesheet alongside the page.
        /// </summary>
        protected override void AddSideBySideResources() => IncludeClientResource(new StylesheetResource("~/pages/applications/settings/applicationtaskspage.cs.css"));
    }
}
