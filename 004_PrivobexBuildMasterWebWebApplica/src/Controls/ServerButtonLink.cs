/*
 * Defines two button-style links, one for servers and one for server roles. Every constructor adds
 * the same pair of CSS classes for its type, so all instances look alike however they are built.
 * The overloads that take a database row link to that row's details page and use its name as the
 * text. The parameterless constructors leave the link and text to be set afterwards.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ServerRoles;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public class ServerButtonLink : ButtonLink
    {
        public ServerButtonLink()
        {
            this.Classes.Add("button");
            this.Classes.Add("hollow");
        }
        public ServerButtonLink(string href, string text)
            :base(href, text)
        {
            this.Classes.Add("button");
            this.Classes.Add("hollow");
        }
        /// <summary>
        /// Links to the server's details page by Server_Id and shows Server_Name.
        /// </summary>
        public ServerButtonLink(Privobex.BuildMaster.Data.Tables.Servers server)
        : base(ServerDetailsPage.BuildUrl(server.Server_Id), server.Server_Name)
        {
            this.Classes.Add("button");
            this.Classes.Add("hollow");
        }
    }
    public class ServerRoleButtonLink : ButtonLink
    {
        public ServerRoleButtonLink()
        {
            this.Classes.Add("orange");
            this.Classes.Add("default-hovered");
        }

        public ServerRoleButtonLink(string href, string text) : base(href, text)
        {
            this.Classes.Add("orange");
            this.Classes.Add("default-hovered");
        }

        /// <summary>
        /// Links to the role's details page by ServerRole_Id and shows ServerRole_Name.
        /// </summary>
        public ServerRoleButtonLink(Privobex.BuildMaster.Data.Tables.ServerRoles_Extended serverRole)
            : base(ServerRoleDetailsPage.BuildUrl(serverRole.ServerRole_Id), serverRole.ServerRole_Name)
        {
            this.Classes.Add("orange");
            this.Classes.Add("default-hovered");
        }
    }
}
