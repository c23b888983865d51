/*
 * Shows a modal form for setting a server's roles and saves the choice in one transaction. On
 * creation it reads the server, its current roles and every defined role, then fills a tag box
 * whose options are all role names and whose initial selection is the server's current roles. On
 * postback each selected name becomes a role id, with missing roles created first, and the server
 * is rewritten with that id list before the modal closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [ModalPage(MinimumWidth = 640, MinimumHeight = 300)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    [CanonicalUrl("/administration/environments/servers/assign-roles")]

    internal sealed class AssignServerRolesPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int ServerId { get; set; }
        
        public static string BuildUrl(int serverId) =>
            HttpArgumentProvider.BuildUrl<AssignServerRolesPage>(
                Arg(nameof(ServerId), serverId));

        protected async override Task CreateChildControlsAsync()
        {
            var info = await DB.Servers_GetServerAsync(this.ServerId);
            var server = info.Servers.FirstOrDefault();

            this.Title = "Assign " + server.Server_Name + " Server Roles";

            var serverRoles = await DB.ServerRoles_GetServerRolesAsync();

            var txtServerRoles = new TagTextBox(
                serverRoles.Select(r => r.ServerRole_Name),
                info.ServerRoles_Extended.Select(r => r.ServerRole_Name))
            {
                AllowTagCreation = true,
                ServerValidate = v => v.Split(',').Select(CommonNameValidator.ServerRole).Aggregate((a, b) => a.IsValid ? b : a)
            };

            var btnAssign = new PostBackButtonLink
            {
                InnerText = "Assign Server Roles",
                ClickAsync = async () =>
                {
                    using (var db = new DB.Context())
                    {
                        // The role creations and the server update are committed together; an
                        // exception before the commit skips it.
                        db.BeginTransaction();

                        var roleIds = new List<int>();
                        foreach (var name in txtServerRoles.SelectedTags)
                        {
                            // Names are matched by exact string equality against the roles loaded
                            // when the page was built. A name with no match is created and its new
                            // id is used, so "web" (id 3) plus a new "db" that gets 9 yields ids 3
                            // and 9.
                            var role = serverRoles.FirstOrDefault(r => r.ServerRole_Name == name);
                            if (role == null)
                                roleIds.Add((await db.ServerRoles_CreateOrUpdateServerRoleAsync(name, null, null)).Value);
                            else
                                roleIds.Add(role.ServerRole_Id);
                        }

                        // The ids are joined into a CSV such as "3,9". Only the name, that list
                        // and ServerId are given; the other arguments are null.
                        await db.Servers_CreateOrUpdateServerAsync(server.Server_Name, null, null, null, null, string.Join(",", roleIds), null, this.ServerId);

                        db.CommitTransaction();
                    }

                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new SlimFormField("Roles:", txtServerRoles),
                new ActionButtonContainer([btnAssign, new CloseModalButtonLink()])
            );
        }
    }
}
