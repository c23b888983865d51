/*
 * Shows the confirmation step for new web server bindings and, on confirm, saves them. The
 * query-string arguments become one listener URL for each enabled protocol. With no URL, the page
 * shows only an error and a way back. Otherwise the same URL list is shown, and it is captured by
 * the Confirm postback. That postback writes the list to the shared config file, sets HTTPS
 * redirection and closes the modal so the parent page refreshes.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.WebServer
{
    /// <summary>
    /// Shows the bindings chosen on <see cref="EditHttpBindingsPage"/> and, once confirmed, writes them to the settings
    /// file; a binding that is off comes with a null host and port. The web server listens on them after its restart.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/web-server/edit-bindings/confirm")]
    [PageTitle("Confirm HTTP/HTTPS Bindings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class ConfirmHttpBindingsPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public bool EnableHttp { get; set; }
        [QueryStringArgument]
        public bool EnableHttps { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string HttpHostName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? HttpPort { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string HttpsHostName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? HttpsPort { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool? UseHttpsRedirection { get; set; }

        /// <summary>
        /// Builds this page's URL with one argument for each query-string property, under that
        /// property's name.
        /// </summary>
        public static string BuildUrl(bool enableHttp, bool enableHttps, string httpHostName, int? httpPort, string httpsHostName, int? httpsPort, bool? useHttpsRedirection)
            => HttpArgumentProvider.BuildUrl<ConfirmHttpBindingsPage>(
                Arg(nameof(EnableHttp), enableHttp), Arg(nameof(EnableHttps), enableHttps),
                Arg(nameof(HttpHostName), httpHostName), Arg(nameof(HttpPort), httpPort),
                Arg(nameof(HttpsHostName), httpsHostName), Arg(nameof(HttpsPort), httpsPort),
                Arg(nameof(UseHttpsRedirection), useHttpsRedirection));

        protected override void CreateChildControls()
        {
            var urls = new List<string>();
            if (this.EnableHttp)
                urls.Add($"http://{this.HttpHostName ?? "*"}:{this.HttpPort ?? 8624}/");
            if (this.EnableHttps)
                urls.Add($"https://{this.HttpsHostName ?? "*"}:{this.HttpsPort ?? 8625}/");

            // Both protocols are off here, so nothing may be saved. Saving would leave the server
            // with no URL to listen on.
            if (urls.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Error("At least one of HTTP and HTTPS must be enabled."),
                    new ActionButtonContainer(new ButtonLink(EditHttpBindingsPage.BuildUrl(), "Back"))
                );
                return;
            }

            this.MainContent.Add(
                InfoBox.Warning("The web server will listen on these URLs after it restarts; make sure you can reach one of them."),
                new Ul(urls.Select(u => new Li(u))),
                new ActionButtonContainer(
                    new PostBackButtonLink("Confirm", () =>
                    {
                        // Saves the list built for this request, so the file gets exactly the URLs
                        // shown above.
                        SharedConfig.UpdateConfigFile(file => file.WebServerUrls = urls.ToArray());
                        // Redirection stays on only when HTTPS is enabled and the argument is
                        // true. An absent (null) argument counts as off, and so does any request
                        // made while HTTPS is disabled.
                        BuildMasterConfig.Web.UseHttpsRedirection = this.EnableHttps && this.UseHttpsRedirection == true;
                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new ButtonLink(EditHttpBindingsPage.BuildUrl(), "Back")
                )
            );
        }
    }
}
