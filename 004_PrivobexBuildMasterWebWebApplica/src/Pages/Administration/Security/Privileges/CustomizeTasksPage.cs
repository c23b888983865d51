/*
 * Lists every role, which the page labels a task, in a three-column table sorted by role name.
 * Roles and role-task rows are each read once and matched in memory by Role_Id. Each row has three
 * parts: the role name as a link to the create-or-edit modal, text built from the description and
 * the role's task names, and a delete icon that opens DeleteRolePage. A last row holds an "Add
 * Task" button that opens the same create-or-edit modal with no id. The table sits below a banner
 * with breadcrumbs.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.Privileges;

[CanonicalUrl("/administration/security/customize-tasks")]
[PageTitle("Customize Tasks")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
internal sealed class CustomizeTasksPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CustomizeTasksPage>();

    protected override void CreateChildControls()
    {
        // The third header cell is fixed at width 75 and sits above the right-aligned delete icon
        // in each row.
        var table = new StyledTable(new StyledTableHeaderRow("Task", "Authorized Tasks", new StyledTableHeaderCell { Width = 75 }));

        var roles = DB.Security_GetRoles();
        // All role-task rows are loaded in one call, so the page makes two queries whatever the
        // number of roles.
        var roleTasks = DB.Security_GetRoleTasks();

        // GroupJoin keeps roles that have no matching role-task rows, giving them an empty Tasks
        // list. For example, a role with tasks B and A yields "A, B", and a role with none yields
        // an empty string for the join.
        var view = roles
            .GroupJoin(roleTasks, r => r.Role_Id, t => t.Role_Id, (r, roleTasks) => new { Role = r, Tasks = roleTasks })
            .Select(a => new
            {
                a.Role.Role_Id,
                a.Role.Role_Name,
                a.Role.Role_Description,
                Tasks = a.Tasks.OrderBy(t => t.Task_Name).Select(t => t.Task_Name).ToList()
            })
            .OrderBy(a => a.Role_Name);

        foreach (var r in view)
        {
            // The second cell passes the description and the joined task names to
            // AH.CoalesceString.
            table.Rows.Add(new StyledTableRow(
                new ModalHyperLink(CreateOrEditTaskPage.BuildUrl(r.Role_Id), r.Role_Name),
                AH.CoalesceString(r.Role_Description, string.Join(", ", r.Tasks)),
                new Div(new ModalHyperLink { Href = DeleteRolePage.BuildUrl(r.Role_Id), Class = "icon delete" }) { Style = "text-align: right;" }
            ));
        }

        // ColumnSpan 3 lets the button cell span all three header columns.
        table.Rows.Add(new StyledTableRow(
            new StyledTableCell(new ActionButtonContainer(new OpenModalButtonLink { InnerText = "Add Task", Href = CreateOrEditTaskPage.BuildUrl() })) { ColumnSpan = 3 }
        ));

        this.MainContent.Add(
            new Banner(
                new BannerSection(
                    new Breadcrumb()
                    {
                        { "Administration", AdministrationOverviewPage.BuildUrl() },
                        { "Security", TasksPage.BuildUrl() },
                    },
                    new H1(Title)
                )
            ),
            new ContentContainer(table)
        );
    }
}
