/*
 * Renders a modal admin page that shows one of three states for PostgreSQL logging and offers the
 * matching actions. If logging is on, it offers Disable and Download. If logging is off, the
 * logging_collector is off and the embedded database is not in use, it only explains how to turn
 * the collector on. Otherwise it warns about cost and offers Enable and Download. Enable and
 * Disable post back, call DatabaseMan.ConfigurePostgresLogging, then close the modal and refresh
 * the parent. Download points at an Ajax URL for DownloadLogsAsync, which zips the embedded
 * database's log files into a temporary stream and sends it to the browser.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Embedded;
using Privobex.IO;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using ButtonColor = Privobex.Web.Controls.ButtonLinks.ButtonColor;
using ButtonLink = Privobex.Web.Controls.ButtonLinks.ButtonLink;
using CloseModalButtonLink = Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink;
using InfoBox = Privobex.Web.Controls.InfoBox;
using InfoBoxType = Privobex.Web.Controls.InfoBoxType;
using P = Privobex.Web.Controls.SimpleHtml.P;
using PageTitleAttribute = Privobex.Web.PageFree.PageTitleAttribute;
using PostBackButtonLink = Privobex.Web.Controls.ButtonLinks.PostBackButtonLink;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database
{
    [ModalPage]
    [PageTitle("Configure Database Logging")]
    [CanonicalUrl("/administration/database/logging")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class ConfigureDatabaseLoggingPage : BuildMasterSimplePage
    {
        protected override void CreateChildControls()
        {
            // The enabled check comes first, so the collector and embedded-database checks below
            // are evaluated only when logging is currently off.
            if (DatabaseMan.IsPostgresLoggingEnabled())
            {
                this.MainContent.Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P("Database logging is currently enabled.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Disable Logging",
                            () =>
                            {
                                // The page is not rebuilt after the change; closing with
                                // refreshParent makes the calling page redraw with the new state.
                                DatabaseMan.ConfigurePostgresLogging(false);
                                this.CloseModalWindow(refreshParent: true);
                            }
                        ),
                        new ButtonLink(
                            Ajax.GetUrl(DownloadLogsAsync),
                            "Download Logs"
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
            else if (!DatabaseMan.IsPostgresLoggingCollectorEnabled() && !SharedConfig.EmbeddedDatabaseEnabled)
            {
                // This branch has no Enable button, so the user must turn on logging_collector in
                // PostgreSQL before this page will offer one.
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information,
                        new P("Before database logging can be enabled, you must enable the logging_collector in your PostgreSQL configuration. This is\n" +
                            "typically done by adding \"logging_collector = on\" to your postgresql.conf file and restarting the database. Once this is enabled, you can then enable and disable\n" +
                            "logging here as needed without further database restarts.")
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            }
            else
            {
                // Reached when logging is off and either the collector is already on or the
                // embedded database is enabled; the embedded case skips the collector requirement
                // entirely.
                this.MainContent.Add(
                    new InfoBox(InfoBoxType.Information,
                        new P("Database logging is resource intensive and can consume a large amount of disk space very quickly. You should only \n" +
                            "enable it for short periods to diagnose specific problems or as directed by Privobex support.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Enable Logging",
                            () =>
                            {
                                DatabaseMan.ConfigurePostgresLogging(true);
                                this.CloseModalWindow(refreshParent: true);
                            }
                        )
                        {
                            // Enabling is styled as the risky action, in line with the disk-space
                            // warning above it.
                            Color = ButtonColor.Error
                        },
                        new ButtonLink(
                            Ajax.GetUrl(DownloadLogsAsync),
                            "Download Logs"
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ConfigureDatabaseLoggingPage>();
        }

        /// <summary>
        /// Static and marked AjaxMethod, so it runs per request from the URL built by Ajax.GetUrl
        /// and shares no state with a page instance. If the log folder does not exist, the response
        /// is still a valid zip with no entries.
        /// </summary>
        [AjaxMethod]
        private static async Task DownloadLogsAsync(AhHttpContext context)
        {
            using var zipStream = new TemporaryStream();
            // leaveOpen keeps zipStream usable after the archive is disposed. The archive must be
            // disposed (end of this block) before rewinding, because disposal writes the zip's
            // closing directory; sending earlier would produce an incomplete file.
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                string logs = Path.Combine(EmbeddedDatabaseMan.DataDirectory, "log");
                if (Directory.Exists(logs))
                {
                    // EnumerateFiles is not recursive, so only files directly in the log folder
                    // are archived and subfolders are ignored.
                    foreach (var filePath in Directory.EnumerateFiles(logs))
                    {
                        // FileShare.ReadWrite lets the file be opened while another process still
                        // holds it open for writing, as a running database may do with its current
                        // log.
                        using (var fileStream = new FileStream(filePath, new FileStreamOptions { Access = FileAccess.Read, Mode = FileMode.Open, Share = FileShare.ReadWrite }))
                        {
                            // Each entry is named by file name only, so the archive is flat.
                            var zipEntry = zip.CreateEntry(Path.GetFileName(filePath));
                            using (var entryStream = zipEntry.Open())
                                fileStream.CopyTo(entryStream);
                        }
                    }
                }
            }
            // Rewinds to the start; after writing, the position sits at the end, and transmitting
            // from there would send nothing.
            zipStream.Position = 0;

            await context.Response.TransmitStreamAsync(zipStream, "buildmaster_embedded_db_logs.zip", "application/zip");
        }
    }
}
