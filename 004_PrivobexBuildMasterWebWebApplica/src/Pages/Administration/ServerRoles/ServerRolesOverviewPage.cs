/*
 * Renders the server roles administration list, which the EnvironmentId query argument can narrow
 * to one environment. CreateChildControls builds an environment drop-down and passes it, with the
 * table from BuildTable, to a SimpleFilter, so the drop-down drives the EnvironmentId argument.
 * BuildTable loads environments, roles and role-environment links through one DB.Context and keeps
 * only roles whose environments the user may view. It then emits one row per role, plus an
 * empty-state row. Create and delete controls appear only when the user can manage infrastructure
 * and infrastructure sync is disabled.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles
{
    [PageTitle("Server Roles")]
    [CanonicalUrl("/administration/server-roles")]
    internal sealed class ServerRolesOverviewPage : BuildMasterSimplePage, Privobex.BuildMaster.Web.Security.IPrivilegesValidator
    {
        /// <summary>
        /// Null means no environment filter. The value is passed unchanged to both role queries in
        /// BuildTable.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Status { get; set; }

        /// <summary>
        /// Both arguments are optional and are handed as named Arg values to HttpArgumentProvider.
        /// For example, BuildUrl(3) targets this page filtered to environment 3.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, string status = null)
        {
            return HttpArgumentProvider.BuildUrl<ServerRolesOverviewPage>(
                Arg("EnvironmentId", environmentId),
                Arg("Status", status)
            );
        }

        protected override void CreateChildControls()
        {
            var canManage = Web.Security.WebUserContext.CanPerformTask(
                BuildMasterSecuredTask.Infrastructure_ManageInfrastructure
            );

            // The first option has an empty value, standing for all environments. Every other
            // option's value is an environment id as a string, which matches the int EnvironmentId
            // argument.
            var ddlEnvironment = new Select(
                new Option("all environments", "") {  },
                from e in DB.Environments_GetEnvironments()
                select new Option(e.Environment_Name, e.Environment_Id.ToString()) { }
            );

            var table = this.BuildTable();

            // The filter binds the drop-down to the table under the key EnvironmentId, the same
            // name as the query argument.
            this.HeadContent.Add(
                new SimpleFilter(table)
                {
                    { "EnvironmentId", ddlEnvironment },
                }
            );

            // The create button follows the same rule as the delete buttons in BuildTable: the
            // user needs the manage task and infrastructure sync must be off.
            this.MainContent.Add(
                new SimpleAdministrationBanner(
                    "Server Roles",
                    new BannerSection(
                        "Environment:",
                        ddlEnvironment
                    )
                ),
                new ContentContainer(
                    new InfrastructureSyncWarningBox() { },
                    table,
                    new ActionButtonContainer(
                        new OpenModalButtonLink(EditServerRolePage.BuildUrl(), "Create Server Role")
                        {
                            Visible = canManage && !BuildMasterConfig.InfrastructureSync.Enabled
                        }
                    )
                )
            );
        }

        private Element BuildTable()
        {
            // Delete buttons are hidden when infrastructure sync is enabled, even for users who
            // hold the Infrastructure_ManageInfrastructure task.
            var canManage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)
                && !BuildMasterConfig.InfrastructureSync.Enabled;

            // All three queries share this context, which is disposed once the table is built.
            // Each query result is copied with ToList, so the deferred rows query below works over
            // in-memory lists and can be enumerated more than once, such as by rows.Any(), without
            // querying again.
            using (var context = new DB.Context())
            {
                var environments = context.Environments_GetEnvironments().ToList();
                // Holds the ids of the environments where the user holds
                // Infrastructure_ViewInfrastructure, checked one environment at a time.
                var privilegedEnvironmentIds = environments.Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ViewInfrastructure, environmentId: e.Environment_Id)).Select(e => e.Environment_Id).ToHashSet();

                // The group join gives each role its environment links as envs, which may be
                // empty. A role is kept only if all its linked environments are privileged. A role
                // with no environments has an empty set, which is a subset of any set, so it is
                // always shown. For example, with privileged {1,2}, a role linked to {1,3} is
                // hidden.
                var rows =
                    from r in context.ServerRoles_SearchServerRoles(this.EnvironmentId).ToList()
                    join re in context.ServerRoles_GetServerRolesEnvironments(this.EnvironmentId, null).ToList() on r.ServerRole_Id equals re.ServerRole_Id into envs
                    let envIdSet = envs.Select(e => e.Environment_Id).ToHashSet()
                    where envIdSet.IsSubsetOf(privilegedEnvironmentIds)
                    select new { r, envs } into r
                    select new StyledTableRow(
                        new InlineButtonContainer(
                            new ServerRoleButtonLink(r.r)
                        )
                        {
                            Small = true
                        },
                        new A(ServerOverviewPage.BuildUrl(serverRoleId: r.r.ServerRole_Id), r.r.Servers_Count.ToString()),
                        new InlineButtonContainer(
                            from e in r.envs
                            select new EnvironmentButtonLink(e)
                        )
                        {
                            Small = true
                        },
                        new ActionButtonContainer(
                            new SmallDeleteButton
                            {
                                Href = DeleteServerRolePage.BuildUrl(r.r.ServerRole_Id),
                                Visible = canManage
                            }
                        )
                    );

                // The empty-state row is always added but is visible only when no role passed the
                // privilege filter.
                return new StyledTable(
                    new StyledTableHeaderRow("Name", "Servers", "Environments", ""),
                    rows,
                    new StyledTableRow(
                        new StyledTableCell("There are no server roles that match the specified criteria.") { ColumnSpan = 4 }
                    )
                    {
                        Visible = !rows.Any()
                    }
                )
                {
                    ID = "tblServerRoles"
                };
            }
        }

        /// <summary>
        /// This explicit implementation performs no checks. Visibility is limited per environment
        /// inside BuildTable instead.
        /// </summary>
        void Privobex.BuildMaster.Web.Security.IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
