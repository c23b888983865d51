/*
 * Base for server-role pages that takes the role id from the query string and lazily loads the
 * role and its environment associations from the database on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles;

internal abstract class ServerRolePageBase : BuildMasterSimplePage
{
    private readonly Lazy<ServerRoles_Extended> getServerRole;
    private readonly Lazy<IList<ServerRolesEnvironments_Merged>> getServerRoleEnvironments;

    /// <summary>
    /// The loaders read ServerRoleId when first evaluated, not here, so they see the value bound
    /// from the query string after construction; each result is then cached for the page's
    /// lifetime.
    /// </summary>
    public ServerRolePageBase()
    {
        this.getServerRole = new Lazy<ServerRoles_Extended>(() => DB.ServerRoles_GetServerRole(this.ServerRoleId));
        this.getServerRoleEnvironments = new Lazy<IList<ServerRolesEnvironments_Merged>>(() => DB.ServerRoles_GetServerRolesEnvironments(null, this.ServerRoleId));
    }

    [QueryStringArgument]
    public int ServerRoleId { get; set; }
    public ServerRoles_Extended ServerRole => this.getServerRole.Value;
    public IEnumerable<int> EnvironmentIds => this.getServerRoleEnvironments.Value.Select(e => e.Environment_Id);
}
