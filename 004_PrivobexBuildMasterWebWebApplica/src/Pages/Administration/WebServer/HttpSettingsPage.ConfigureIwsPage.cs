/*
 * Shows a modal form for the web server's HTTP request logging settings and saves them to the
 * shared configuration file. On Linux the checkbox and the directory field are hidden, and a note
 * points to an environment variable instead. Saving writes both values, asks for a process
 * restart, pauses briefly and then closes the modal.
 */
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.WebServer;

partial class HttpSettingsPage
{
    [CanonicalUrl("/administration/web-server/http-settings/configure")]
    [PageTitle("Web Server Settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [ModalPage]
    internal sealed class ConfigureWebServerPage : BuildMasterSimplePage
    {
        /// <summary>
        /// The parent settings page links here from the "edit" link in its "Web Server
        /// Configuration" heading, which opens this page as a modal.
        /// </summary>
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ConfigureWebServerPage>();

        protected override void CreateChildControls()
        {
            // A null stored setting shows as unchecked.
            var chkHttpRequestLogging = new AhCheckboxInput("Enable HTTP request logging") { Checked = SharedConfig.EnableRequestLogging ?? false, Visible = !OperatingSystem.IsLinux() };
            // The box starts with the stored directory, which may be null. The placeholder shows
            // an OS-specific path: a fixed path on Linux, and a "BuildMaster\Logs" folder under
            // common application data elsewhere.
            var txtHttpRequestLogsDirectory = new AhTextInput { Value = SharedConfig.RequestLoggingDirectory, Placeholder = OperatingSystem.IsLinux() ? "/var/buildmaster/logs" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BuildMaster", "Logs") };

            this.MainContent.Add(new InfoBox(InfoBoxType.Information, new P("Saving this configuration will cause the web server to automatically restart. "), new P(new B("Are you sure you want to save this configuration?"))));

            // The Hideable shows the path field only while the checkbox is checked. Separately,
            // the field itself is never visible on Linux.
            this.MainContent.Add(
                new SlimFormField("HTTP Request Logging", chkHttpRequestLogging,
                    new InfoBox(InfoBoxType.Information, "HTTP Request logging must be set using the ", new Element("code", "ENABLE_REQUEST_LOGGING"), " environment variable in Docker.") { Visible = OperatingSystem.IsLinux() },
                    new Div("See our ", PrivobexDocsLink.HttpRequestLogging("HTTP Request Logging"), " documentation for more information.") { Class = "note", Style = "margin-top: 5px;" }),
                new Hideable(new SlimFormField("HTTP Log File Path", txtHttpRequestLogsDirectory) { Visible = !OperatingSystem.IsLinux() }) { Hideable.ShowIfChecked(chkHttpRequestLogging) }
            );

            // The Save postback captures these same control instances, so SaveAsync reads their
            // posted values.
            this.MainContent.Add(
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () => SaveAsync(chkHttpRequestLogging, txtHttpRequestLogsDirectory)),
                    new CloseModalButtonLink()
                )
            );
        }

        private async Task SaveAsync(AhCheckboxInput chkHttpRequestLogging, AhTextInput txtHttpRequestLogsDirectory)
        {
            SharedConfig.UpdateConfigFile(config =>
            {
                config.EnableRequestLogging = chkHttpRequestLogging.Checked;
                // An emptied text box stores null rather than an empty string, so clearing the
                // field removes the directory setting.
                config.RequestLoggingDirectory = txtHttpRequestLogsDirectory.Value.NullIf(string.Empty);
            });

            // The file is updated before the restart is requested, so the new settings are already
            // on disk when the process restarts.
            RestartMan.RestartProcess();

            // This waits one second after requesting the restart before closing the modal.
            await Task.Delay(1000);

            this.CloseModalWindow();
        }
    }
}
