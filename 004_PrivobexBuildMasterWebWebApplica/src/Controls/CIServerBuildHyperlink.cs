/*
 * Renders a link to the page for one CI server build, showing the connection's service icon at 16
 * pixels followed by the build's scope and number.
 */
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.CI;
using Privobex.Web.Controls.SimpleHtml;
using System.Web;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Agents;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class CIServerBuildHyperlink : A
    {
        public CIServerBuildHyperlink(CIServerBuilds_Extended b, CIServerConnection connection)
        {
            // The leading space separates the caption from the icon, e.g. " main #42".
            var buildCaption = " " + b.Scope_Text + " #" + b.CIBuild_Number;
            this.Href = ViewCIServerBuildPage.BuildUrl((ApplicationId)b.Application_Id, b.SecureResource_Id, b.CIBuild_Id);
            this.Controls.Add(
                new Img(connection.GetIconUrl(), connection.Service.ServiceName) { Style = "height:16px;" },
                buildCaption
            );
        }
    }
}
