/*
 * Shows a modal that warns a database export is not a backup and offers an Export Database button.
 * The button targets the AJAX handler ExportDatabaseAsync. That handler names the download with a
 * UTC timestamp and streams the exporter's output straight into the HTTP response.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database
{
    [Privobex.Web.PageFree.ModalPage]
    [Privobex.Web.PageFree.PageTitle("Export Database")]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/database/export")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class ExportDatabasePage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ExportDatabasePage>();
        }

        /// <summary>
        /// The button's URL comes from Ajax.GetUrl for the handler below, so clicking it requests
        /// the handler directly. The browser receives the file only when the export finishes, with
        /// no progress shown.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new H2("A Database Export File is Not a Backup"),
                    new P("A database export file is only intended to migrate this BuildMaster instance to server that's running the exact same version of BuildMaster. See our ", PrivobexDocsLink.BackupAndRestore("Backup & Restore"), " documentation to learn how to properly Backup your instance."),
                    new P("Note that exporting may take a substantial amount of time (at least several minutes) and the web UI does not provide any feedback on the \nprogress of the export - the file will simply be downloaded to through browser once the export has finished; if you have a large database, \nyou may wish to use ", new Element("code", "buildmaster database export --file={export file}"), " from the command line instead.")
                ),
                new ActionButtonContainer(
                    new ButtonLink(Ajax.GetUrl(ExportDatabaseAsync), "Export Database"),
                    new CloseModalButtonLink()
                )
            );
        }

        [Privobex.Web.Handlers.AjaxMethod]
        private static async Task ExportDatabaseAsync(AhHttpContext context)
        {
            // A single timestamp is captured so the date and time parts of the filename come from
            // the same instant. For example, a clock reading of 14:05:09 gives the HHmmss part
            // 140509.
            var now = DateTime.UtcNow;
            // The header is appended before the exporter writes anything, since headers have to go
            // out ahead of the body. The attachment disposition makes the browser save the
            // response as a file.
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"BuildMasterDatabaseExport_{now:yyyyMMdd}_{now:HHmmss}.ahdbexp\"");
            // The export is written directly to the response output stream. The request's
            // cancellation token is passed along so the exporter can observe the request being
            // aborted.
            await Privobex.BuildMaster.Data.DatabaseExporter.ExportDatabaseAsync(context.Response.OutputStream, context.CancellationToken);
        }
    }
}
