/*
 * Lists server roles, optionally filtered by environment through a select that SimpleFilter binds
 * to the table. BuildTable loads roles and role–environment links within one DB context and groups
 * the links per role. It keeps only roles whose environments all allow the user to view
 * infrastructure. The Create and Delete controls appear only to users who may manage
 * infrastructure, and only while infrastructure sync is disabled.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{

    [CanonicalUrl("/administration/server-roles")]
    [PageTitle("Server Roles")]
    internal sealed class ListServerRolesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int? environmentId = null, string status = null) => HttpArgumentProvider.BuildUrl<ListServerRolesPage>(
            Arg("EnvironmentId", environmentId),
            Arg("Status", status)
        );

        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        protected override void CreateChildControls()
        {
            // This value gates only the Create button; the sync condition is added in that
            // button's Visible expression.
            var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure);

            // The empty value on the first option stands for no environment filter.
            var envFilter = new Select(
                new Option("all environments", ""),
                DB.Environments_GetEnvironments().Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
            );

            var table = this.BuildTable();

            // The "EnvironmentId" key ties the select to the EnvironmentId query argument that
            // BuildTable filters on.
            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "EnvironmentId", envFilter }
                }
            );

            this.MainContent.Add(
                new SimpleAdministrationBanner("Server Roles", new BannerSection("Environment:", envFilter)),
                new ContentContainer(
                    new InfrastructureSyncWarningBox(),
                    new TabsAndButtonContainer(
                        new InfrastructureTabs(),
                        new MultiButtonLink(new A(EditServerRolePage.BuildUrl(), "Create Server Role").ToModalLink(true)) { Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled }
                    ),
                    new BorderBox(table)
                )
            );
        }

        private Element BuildTable()
        {
            // This combines the task check with the sync flag, so the Delete buttons follow the
            // same rule as the Create button.
            var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure) && !BuildMasterConfig.InfrastructureSync.Enabled;
            using (var context = new DB.Context())
            {
                // Only environments where the user may view infrastructure count as visible; roles
                // tied to any other environment are dropped below.
                var privilegedEnvironments = context.Environments_GetEnvironments().Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ViewInfrastructure, environmentId: e.Environment_Id)).ToList();
                // A hash set makes the per-role subset test below cheap.
                var privilegedEnvironmentIds = privilegedEnvironments.Select(e => e.Environment_Id).ToHashSet();

                // The group join keeps every role, giving an empty envs list to roles with no
                // links. An empty set is a subset of any set, so such roles always show. For
                // example, if the user may view environments 1 and 2, a role linked to {1,2}
                // shows, a role linked to {1,3} is hidden, and a role linked to {} shows. Both
                // lists are materialized with ToList while the context is open.
                var rows =
                    from r in context.ServerRoles_SearchServerRoles(environmentId: this.EnvironmentId).ToList()
                    join re in context.ServerRoles_GetServerRolesEnvironments(environmentId: this.EnvironmentId, serverId: null).ToList()
                        on r.ServerRole_Id equals re.ServerRole_Id into envs
                    select (r, envs) into a
                    let envIdSet = a.envs.Select(e => e.Environment_Id).ToHashSet()
                    where envIdSet.IsSubsetOf(privilegedEnvironmentIds)
                    select (Role: a.r, Environments: a.envs);

                // rows is a deferred query over in-memory lists, so enumerating it here and again
                // in rows.Any() does not touch the database.
                return new StyledTable(
                    new StyledTableHeaderRow("Name", "Servers", "Environments", ""),
                    from r in rows
                    select new StyledTableRow(
                        new InlineButtonContainer(new ServerRoleButtonLink(r.Role)) { Small = true },
                        new A(ListServersPage.BuildUrl(serverRoleId: r.Role.ServerRole_Id), r.Role.Servers_Count.ToString()),
                        new InlineButtonContainer(r.Environments.Select(e => new EnvironmentButtonLink(e))) { Small = true },
                        new ActionButtonContainer
                        {
                            new SmallDeleteButton
                            {
                                Href = DeleteServerRolePage.BuildUrl(r.Role.ServerRole_Id),
                                Visible = canManage
                            }
                        }
                    ),
                    new StyledTableRow(new StyledTableCell("There are no server roles that match the specified criteria.") { ColumnSpan = 4 }) { Visible = !rows.Any() }
                )
                { ID = "tblServerRoles" };
            }
        }

        /// <summary>
        /// The body is empty; row-level privilege filtering happens in BuildTable.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
