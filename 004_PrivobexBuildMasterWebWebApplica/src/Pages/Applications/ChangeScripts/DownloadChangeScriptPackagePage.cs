/*
 * Shows a modal for one application that explains the offline change script deployment tool and
 * offers a Download button. The application comes from the ApplicationId property, which BuildUrl
 * encodes through the base page's URL builder. This page does not produce the file: the Download
 * postback redirects the browser to ExportChangeScriptsHandler with the application's numeric id.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    /// <summary>
    /// Modal that offers the offline deployment tool for one application; needs
    /// DatabaseChangeScripts_ViewChangeScripts.
    /// </summary>
    [ModalPage(Width = 625, Height = 400)]
    [CanonicalUrl("/change-scripts/download-deployment-tool")]
    [SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts)]
    internal sealed class DownloadChangeScriptPackagePage : BuildMasterSimplePage, IApplicationHandler, IHttpAsyncHandler
    {
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(int applicationId)
        {
            return BuildMasterSimplePage.BuildUrlBase<DownloadChangeScriptPackagePage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            // The application record is used only to build the title.
            var application = DB.Applications_GetApplication(this.ApplicationId);

            this.Title = "Download " + application.Application_Name + " Change Script Deployment Tool";

            // The redirect runs on postback, so the handler URL is built only after the user
            // clicks Download.
            var btnDownload = new PostBackButtonLink(
                "Download",
                () => this.Context.Response.Redirect(ExportChangeScriptsHandler.BuildUrl(this.ApplicationId.Id))
            );

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new SimpleHtml.P("The change script deployment tool is a self-contained program that you may use to execute change scripts without BuildMaster."))
                ,
                new ActionButtonContainer(
                    btnDownload,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
