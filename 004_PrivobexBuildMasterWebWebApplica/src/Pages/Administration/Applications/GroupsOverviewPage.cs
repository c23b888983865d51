/*
 * Lists every application group with its parent and the applications it contains, with links to
 * edit, create or delete groups. CreateChildControls left-outer-joins the group list to itself to
 * find each group's parent. It then builds, for each row, links to that group's applications from
 * the application cache. Deleting calls the AJAX Delete method after a confirmation that warns
 * when the group still holds applications, and the page refreshes once the action finishes.
 * Creating and editing both open EditGroupPage as a modal.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [CanonicalUrl("/administration/applications/groups")]
    [PageTitle("Manage Application Groups")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class GroupsOverviewPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<GroupsOverviewPage>();

        protected override void CreateChildControls()
        {
            // Fetched once; the join below uses the same list on both sides.
            var groups = DB.ApplicationGroups_GetApplicationGroups();
            // A group join with DefaultIfEmpty keeps groups that have no matching parent and gives
            // them a null Parent. For example, a root group A yields (A, null), shown as "-", and
            // a group B whose parent is A yields (B, A).
            var findParentsOfGroups =
                from g in groups
                join pg in groups on g.Parent_ApplicationGroup_Id equals pg.ApplicationGroup_Id into groupsWithParents
                from item in groupsWithParents.DefaultIfEmpty()
                select new { g, Parent = item };

            // Four columns, with a blank header over the delete action.
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Parent Group", "Applications", " "));
            // An empty group list gets a single message row spanning all four columns instead of
            // data rows.
            if (findParentsOfGroups.Any())
            {
                foreach (var group in findParentsOfGroups)
                {
                    // Computed once per row because the result fills the Applications cell and
                    // also decides the wording of the delete confirmation.
                    var groupApps = GetApplicationsInGroup(group.g.ApplicationGroup_Id);
                    table.Rows.Add(
                        new StyledTableRow(
                            new ModalHyperLink(EditGroupPage.BuildUrl(group.g.ApplicationGroup_Id), group.g.ApplicationGroup_Name),
                            group.Parent?.ApplicationGroup_Name ?? "-",
                            new StyledTableCell(groupApps),
                            new ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(Delete, group.g.ApplicationGroup_Id))
                            {
                                RefreshOnClose = true,
                                ConfirmationMessage = $"Are you sure you want to delete the \"{group.g.ApplicationGroup_Name}\" application group?" + (
                                    groupApps.Length > 0 ? " The applications in this group will become ungrouped." : ""
                                )
                            })
                        )
                    );
                }
            }
            else
            {
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no Application Groups to display.") { ColumnSpan = 4 }));
            }


            this.MainContent.Add(
                new BreadcrumbBanner
                {
                    { "Admin", AdministrationOverviewPage.BuildUrl() },
                    "Application Groups"
                },
                new ContentContainer(
                    new BorderBox(table),
                    new ActionButtonContainer(
                        new OpenModalButtonLink { Href = EditGroupPage.BuildUrl(), InnerText = "Create New Application Group" }
                    )
                )
            );
        }

        /// <summary>
        /// Invoked through the AJAX directive built for each row; the id comes from that directive.
        /// </summary>
        [AjaxMethod]
        private static void Delete(int id) => DB.ApplicationGroups_DeleteApplicationGroup(id);

        /// <summary>
        /// Returns an array of controls so it can be used directly as the contents of a table cell.
        /// </summary>
        private static object[] GetApplicationsInGroup(int groupId)
        {
            // Filters the cached application list by group id instead of querying the database for
            // each row.
            var appLinks = from a in ApplicationCache.GetApplications(false)
                           where a.ApplicationGroup_Id == groupId
                           select new SecuredLink
                           {
                               // Each link carries its own application id together with the manage
                               // task, so SecuredLink can check the permission for that specific
                               // application.
                               InnerText = a.Application_Name,
                               Href = ApplicationOverviewPage.BuildUrl(a.Application_Id),
                               ApplicationId = a.Application_Id,
                               Tasks = [BuildMasterSecuredTask.Applications_ManageApplication]
                           };

            // Interleave puts ", " literals among the links so the cell reads as a comma-separated
            // list.
            return appLinks.Interleave(() => new LiteralHtml(", ")).ToArray();
        }
    }
}
