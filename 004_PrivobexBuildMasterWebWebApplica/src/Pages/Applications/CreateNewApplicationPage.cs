/*
 * Presents the ways to start a new application and runs the template import. The main page always
 * offers blank and clone tiles. It adds either a note about the missing templates package source
 * or an Ajax-rendered template list, depending on whether a source client can be created.
 * DownloadPackageIcon proxies template icons, at most five at a time, passing on If-Modified-Since
 * and answering 404 on failure. The nested modal page collects an application name and raft and
 * queues an import execution built from its query-string package details. It then messages the
 * execution dispatcher and redirects to the progress page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [PageTitle("Create New Application")]
    [CanonicalUrl("/administration/applications/create62")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
    internal sealed partial class CreateNewApplicationPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateNewApplicationPage>();

        /// <summary>
        /// Tries to create the templates source client first; a null result selects the
        /// informational box, otherwise the template list is rendered through GetTemplates via
        /// Ajax.
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            ISimpleControl templatesControl;
            var client = await ProGetClient.TryCreateTemplatesSourceAsync();
            if (client == null)
            {
                templatesControl = new TitledContainer(
                    "Application Templates",
                    InfoBox.Info(
                        new P("You don't have a ", new A(ListSecureResourcesPage.BuildUrl(), "Templates package source"), " configured. You won't be able to create templatized applications from Privobex's freely available template library, or use your own internal templates."),
                        new P("See the ", new A("https://docs.privobex.com/docs/buildmaster/administration/applications?utm_source=buildmaster&utm_medium=product&utm_campaign=bminternal6", "application templates documentation")
                        {
                            Target = "_blank"
                        },
                        " to learn more about how reusable application templates.")
                    )
                );
            }
            else
            {
                templatesControl = new AjaxDelegateRenderer(GetTemplates);
            }

            this.MainContent.Add(
                new SimpleAdministrationBanner("Create New Application"),
                new ContentContainer(
                    new TitledContainer(
                        "Standard",
                        new Div(
                            new ApplicationTemplateBlock(
                                "Blank Application",
                                "Create a new application with no pre-built templates.",
                                CreateBlankApplicationPage.BuildUrl(),
                                "/resources/images/layout/logo.svg"
                            ),
                            new ApplicationTemplateBlock(
                                "Clone Application",
                                "Create a clone of an existing application.",
                                CloneApplicationPage.BuildUrl(),
                                "/resources/images/layout/logo-clone.png"
                            )
                        )
                        { Class = "template-container" }
                    ),
                    templatesControl
                )
            );
        }

        /// <summary>
        /// Caps concurrent icon downloads at five; further requests wait asynchronously in
        /// WaitAsync rather than failing.
        /// </summary>
        private static readonly SemaphoreSlim DownloadPackageIcon_semaphore = new SemaphoreSlim(5, 5);

        [AjaxMethod]
        private static async Task DownloadPackageIcon(AhHttpContext context)
        {
            // Acquired before the try so the finally releases only a slot that was actually taken.
            await DownloadPackageIcon_semaphore.WaitAsync();
            try
            {
                var url = context.Request.QueryString["iconUrl"];
                // Only an icon URL of a package in the templates source is fetched, as on the
                // sample page; the source itself may be on a private network.
                if (string.IsNullOrEmpty(url) || !await CreateApplicationFromSamplePage.IsPackageIconAsync(url))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                // Only reached with a URL that passed the icon check; the client's
                // If-Modified-Since value is forwarded so the remote server can answer 304.
                var req = WebRequest.CreateHttp(url);
                var cacheHeader = context.Request.Headers["If-Modified-Since"];
                // An absent or unparsable header leaves the request unconditional.
                if (DateTime.TryParse(cacheHeader, out var modifiedSinceDate))
                {
                    req.IfModifiedSince = modifiedSinceDate;
                }
                WebResponse resp;
                // HttpWebRequest reports a 304 as a WebException, so that response is taken as a
                // normal result and passed on. Every other error falls to the outer catch and
                // becomes a 404.
                try
                {
                    resp = await req.GetResponseAsync();
                }
                catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified)
                {
                    resp = ex.Response;
                }

                // The cast holds on both paths because the request was created with CreateHttp;
                // disposing the response closes it.
                using (var response = (HttpWebResponse)resp)
                {
                    context.Response.ContentType = response.ContentType;
                    // Public cacheability and the remote Last-Modified let browsers cache the icon
                    // and send If-Modified-Since next time, which leads to the 304 branch below.
                    context.Response.Cache.SetCacheability(HttpCacheability.Public);
                    context.Response.Cache.SetLastModified(response.LastModified);

                    // A 304 is relayed with no body.
                    if (response.StatusCode == HttpStatusCode.NotModified)
                    {
                        context.Response.StatusCode = 304;
                        context.Response.StatusDescription = "Not Modified";
                        return;
                    }

                    using (var stream = response.GetResponseStream())
                    using (var memory = new MemoryStream())
                    {
                        // The body is fully buffered in memory before anything is written, so a
                        // read error surfaces in the catch before any bytes reach the client.
                        stream.CopyTo(memory);
                        var bytes = memory.ToArray();
                        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
            }
            catch
            {
                // Any other exception, from the request, the buffering or the write, is turned
                // into a 404 instead of propagating.
                context.Response.StatusCode = 404;
                return;
            }
            finally
            {
                // Runs on every exit, including the early 404 and 304 returns, so each acquired
                // slot is given back.
                DownloadPackageIcon_semaphore.Release();
            }
        }

        /// <summary>
        /// The dark-mode sheet is included after the base sheet, so its rules win over equally
        /// specific base rules when dark mode is on.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/applications/createnewapplicationpage.cs.css"));

            if (this.IsDarkModeEnabled)
                this.IncludeClientResource(new StylesheetResource("/pages/applications/createnewapplicationpage.cs.darkmode.css"));
        }

        // Types

        private sealed class ApplicationTemplateBlock : ModalHyperLink
        {
            /// <summary>
            /// Builds a ModalHyperLink tile whose child controls are the icon image, an H3 title
            /// and a description div, all taken from the constructor arguments.
            /// </summary>
            public ApplicationTemplateBlock(string title, string description, string href, string iconUrl)
            {
                this.Classes.Add("application-template-block");

                this.Title = title;
                this.Description = description;
                this.Href = href;
                this.IconUrl = iconUrl;

                AhControls.Add(this.Controls,
                    new Img(this.IconUrl, this.Title)
                    {
                        Class = "package-icon"
                    },
                    new H3(this.Title),
                    new Div(this.Description) { Class = "description" }
                );
            }

            public string Title { get; }
            public string Description { get; }
            public string IconUrl { get; }
        }

        // Pages

        [ModalPage]
        [CanonicalUrl("/administration/applications/create/from-template")]
        [PageTitle("Create Application From Template")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
        private sealed class CreateApplcationFromTemplatePage : BuildMasterSimplePage
        {
            /// <summary>
            /// These four values are read from the query string that BuildUrl writes; nameof ties
            /// the argument names there to these properties.
            /// </summary>
            [QueryStringArgument]
            public string PackageName { get; set; }
            [QueryStringArgument]
            public string PackageVersion { get; set; }
            [QueryStringArgument]
            public string PackageTitle { get; set; }
            [QueryStringArgument]
            public bool IsSample { get; set; }
            public static string BuildUrl(string packageName, string packageVersion, string packageTitle, bool isSample)
            {
                return HttpArgumentProvider.BuildUrl<CreateApplcationFromTemplatePage>(
                    Arg(nameof(PackageName), packageName),
                    Arg(nameof(PackageVersion), packageVersion),
                    Arg(nameof(PackageTitle), packageTitle),
                    Arg(nameof(IsSample), isSample)
                );
            }

            protected override void CreateChildControls()
            {
                // Server validation rejects any name the application cache already resolves to an
                // application, with a message quoting that name.
                var txtApplicationName = new AhTextInput
                {
                    Required = true,
                    ServerValidate = val => ApplicationCache.GetApplication(val) != null
                        ? new ValidationResults(false, $"The application \"{val}\" already exists.")
                        : new ValidationResults(true)
                };

                // Options list every raft by name; the raft row is hidden unless there are at
                // least two, so a single raft is not offered as a choice.
                var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

                // IsSample switches the modal title and the first field label here, and turns on
                // history import in the execution below.
                if (IsSample)
                {
                    this.Title = "Import Sample Application";
                }

                // PackageTitle may be absent from the query string, so an empty string is shown in
                // place of null.
                this.MainContent.Add(
                    new SlimFormField((IsSample ? "Sample" : "Template") + " name:", PackageTitle ?? ""),
                    new SlimFormField("Package:", PackageName + " v" + PackageVersion),
                    new SlimFormField("Application name:", txtApplicationName),
                    new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1},
                    new ActionButtonContainer(
                        new PostBackButtonLink
                        {
                            InnerText = "Create Application",
                            ClickAsync = async () =>
                            {
                                // Stops when any server validation on the form fails, such as a
                                // duplicate application name.
                                if (!this.IsValid)
                                    return;
                                // The templates source is ensured before a client is created from
                                // it; the client's package source id is then stored in the
                                // execution.
                                await ProGetClient.EnsureTemplatesSourceAsync();
                                var client = await ProGetClient.TryCreateTemplatesSourceAsync();

                                // The import settings are serialized to persisted XML and stored
                                // as a manual execution; the Value of the result is the execution
                                // id used for the redirect.
                                var executionId = (await DB.Executions_CreateManualExecutionAsync(
                                    "Import Application",
                                    new ImportApplicationExecution
                                    {
                                        ApplicationName = txtApplicationName.Value.Trim(),
                                        PackageName = PackageName,
                                        PackageVersion = PackageVersion,
                                        PackageSourceId = client.PackageSourceData.ResourceInfo.Id,
                                        RaftName = ddlRafts.SelectedValue,
                                        CreateMissingEnvironments = true,
                                        ImportHistory = IsSample,
                                        CreatedByUser = this.User.UserInfo
                                    }.SerializeToPersistedObjectXml(),
                                    BuildMasterConfig.Service.HighAvailabilityMode
                                )).Value;

                                // The dispatcher is messaged only after the execution has been
                                // created, and the modal then closes toward that execution's
                                // progress page.
                                BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                                this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(executionId));
                            }
                        },
                        new CloseModalButtonLink()
                )
            );
            }
        }
    }
}
