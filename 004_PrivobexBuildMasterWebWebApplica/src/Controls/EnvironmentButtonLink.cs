/*
 * Grey button link, built either from an explicit URL and text or from one of two environment
 * record types, in which case it points to that environment's page and shows its name.
 */
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public class EnvironmentButtonLink : ButtonLink
    {
        public EnvironmentButtonLink()
        {
            this.Classes.Add("grey");
        }

        public EnvironmentButtonLink(string href, string text) : base(href, text)
        {
            this.Classes.Add("grey");
        }

        /// <summary>
        /// The record constructors chain to the base URL-and-text constructor, so each one adds the
        /// grey class itself.
        /// </summary>
        public EnvironmentButtonLink(Environments_Extended environment)
            : base(EnvironmentPage.BuildUrl(environment.Environment_Id), environment.Environment_Name)
        {
            this.Classes.Add("grey");
        }

        public EnvironmentButtonLink(ServerRolesEnvironments_Merged environment)
            : base(EnvironmentPage.BuildUrl(environment.Environment_Id), environment.Environment_Name)
        {
            this.Classes.Add("grey");
        }
    }
}
