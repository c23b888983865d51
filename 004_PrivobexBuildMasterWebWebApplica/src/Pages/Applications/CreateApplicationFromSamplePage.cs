/*
 * Shows the application templates found in the global "Templates" universal package source and
 * lets a user import one as a new application. The template list is rendered later by the
 * GetSamples Ajax callback: it reads every package version from the feed, keeps the newest
 * compatible template of each package, and builds a block per package that opens the
 * CreateFromSampleTemplatePage modal. That modal queues an "Import Application" manual execution
 * and wakes the dispatcher. Package icons on http addresses are proxied through
 * DownloadPackageIcon, which fetches only URLs recorded in the shared PackageIconUrls set and runs
 * at most five downloads at once.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

[PageTitle("Create Application from Template")]
[CanonicalUrl("/administration/applications/new/from-sample")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
internal sealed class CreateApplicationFromSamplePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateApplicationFromSamplePage>();

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new SimpleAdministrationBanner("Create New Application"),
            new ContentContainer(new AjaxDelegateRenderer(GetSamples))
        );
    }

    /// <summary>
    /// Builds the template list as HTML and writes it straight to the Ajax response. Any failure,
    /// including a missing Templates source, becomes an error box instead of the list.
    /// </summary>
    [AjaxMethod]
    private static async Task GetSamples(AhHttpContext context) 
    {
        var container = new SimplePageControl();

        try
        {
            var client = await CreateFeedClientAsync();
            var versions = await client.ListPackageVersionsAsync(new UniversalPackageId("*", string.Empty), default, null, default);
            // && binds tighter than ||, so each of the three tag alternatives carries its own
            // major and minor version check. Only the "template" check passes a case-insensitive
            // comparer. Sorting by version before grouping puts each package's newest matching
            // version first in its group, e.g. with 1.0.0 and 1.2.0 both passing, 1.2.0 leads.
            var grouped = 
                from packageVersion in versions
                let a = (packageVersion, tags: packageVersion.Tags)
                where a.tags != null
                where a.tags.Contains("template", StringComparer.OrdinalIgnoreCase)
                    && a.packageVersion.Version.Major == ExportTemplatePage.AppTemplatCompatVersionMaj // limit to templates we know work
                    && a.packageVersion.Version.Minor <= ExportTemplatePage.AppTemplatCompatVersionMin // limit to templates we know work
                    || a.tags.Contains("sample")
                    && a.packageVersion.Version.Major == ExportTemplatePage.AppTemplatCompatVersionMaj // limit to templates we know work
                    && a.packageVersion.Version.Minor <= ExportTemplatePage.AppTemplatCompatVersionMin // limit to templates we know work
                    || a.tags.Contains("sample2022")
                    && a.packageVersion.Version.Major == ExportTemplatePage.AppTemplatCompatVersionMaj // limit to templates we know work
                    && a.packageVersion.Version.Minor <= ExportTemplatePage.AppTemplatCompatVersionMin // limit to templates we know work
                orderby a.packageVersion.Version descending
                group a.packageVersion by a.packageVersion.FullName;
            
            // Groups are ordered by full name, and FirstOrDefault takes the newest version; a
            // group is never empty, so this is never null.
            var filtered =
                from packages in grouped
                orderby packages.Key
                select packages.FirstOrDefault();

            var iconContainer = new SimpleHtml.Div { Class = "template-container" };

            foreach (var package in filtered)
            {
                var tags = package.Tags;
                if (tags == null)
                    continue;

                // Gray logo used unless the package has an icon whose URL starts with "http".
                var imagePath = "/resources/images/layout/logo-gray.svg";
                if (package.Icon?.StartsWith("http") == true)
                {
                    // Recording the URL lets DownloadPackageIcon accept it later without listing
                    // the feed again; the byte value is unused and the dictionary acts as a set.
                    PackageIconUrls.TryAdd(package.Icon, 0);
                    // The icon URL is URL-encoded so it survives as a single query value.
                    imagePath = Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + System.Web.HttpUtility.UrlEncode(package.Icon);
                }

                // Title falls back to the package name; the link carries name, version and title
                // to the import modal.
                var control = new ApplicationTemplateBlock(package.Title ?? package.Name, package.Description, CreateFromSampleTemplatePage.BuildUrl(package.Name, package.Version.ToString(), package.Title), imagePath);

                // Only packages tagged both "privobex" and "sample2022" are shown; other matching
                // templates are built into a control but never added to the page.
                if (tags.Contains("privobex", StringComparer.OrdinalIgnoreCase) &&
                    tags.Contains("sample2022", StringComparer.OrdinalIgnoreCase))
                {
                    iconContainer.Controls.Add(control);
                }
            }

            // The section appears only when at least one block qualified; otherwise the response
            // holds no markup.
            if (iconContainer.Controls.Count > 0)
                container.Controls.Add(new TitledContainer("Privobex's Sample Applications", iconContainer));
        }
        catch (Exception ex)
        {
            container.Controls.Add(new TitledContainer("Application Templates", InfoBox.Error(["There was an error connecting to the \"Templates\" ", new A(ListSecureResourcesPage.BuildUrl(), "package source"), $": {ex.Message}"])));
        }

        ((ISimpleControl)container).WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
    }

    /// <summary>
    /// Modal link shown as a card of icon, heading and description; Href opens the import modal.
    /// </summary>
    private sealed class ApplicationTemplateBlock : ModalHyperLink
    {
        public ApplicationTemplateBlock(string title, string description, string href, string iconUrl)
        {
            this.Classes.Add("application-template-block");
            this.Title = title;
            this.Description = description;
            this.Href = href;
            this.IconUrl = iconUrl;

            this.Controls.Add(
                new Img(this.IconUrl, this.Title) { Class = "package-icon"},
                new H3(this.Title),
                new Div(this.Description) { Class = "description" }
            );
        }

        public string Title { get; }
        public string Description { get; }
        public string IconUrl { get; }
    }

    /// <summary>
    /// Page for a user to create an application from a Universal Package template.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/applications/create/from-template")]
    [PageTitle("Import Sample Application")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_CreateApplication)]
    public sealed class CreateFromSampleTemplatePage : BuildMasterSimplePage
    {
        /// <summary>
        /// Filled from the query string written by BuildUrl below.
        /// </summary>
        [QueryStringArgument]
        public string? PackageName { get; set; }
        [QueryStringArgument]
        public string? PackageVersion { get; set; }
        [QueryStringArgument]
        public string? PackageTitle { get; set; }

        public static string BuildUrl(string? packageName, string? packageVersion, string? packageTitle)
        {
            return HttpArgumentProvider.BuildUrl<CreateApplicationFromSamplePage.CreateFromSampleTemplatePage>(
                Arg(nameof(PackageName), packageName),
                Arg(nameof(PackageVersion), packageVersion),
                Arg(nameof(PackageTitle),packageTitle)
            );
        }

        protected override void CreateChildControls()
        {
            // Server-side check rejects a name the application cache already holds.
            var txtApplicationName = new AhTextInput
            {
                Required = true,
                ServerValidate = val => BuildMaster.ApplicationCache.GetApplication(val) == null
                    ? new ValidationResults(true)
                    : new ValidationResults(false, "The application \"" + val + "\" already exists.")
            };
            // Lists every raft by name; the field is shown only when there is more than one raft
            // to pick.
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

            this.MainContent.Add(
                new SlimFormField("Sample name:", PackageTitle ?? string.Empty),
                new SlimFormField("Package:", PackageName + " v" + PackageVersion),
                new SlimFormField("Application name:", txtApplicationName),
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 },
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Create Application",
                        ClickAsync = async () =>
                        {
                            // Stops here if any validator, such as the duplicate-name check,
                            // failed.
                            if (!this.IsValid)
                                return;

                            // Import settings for the chosen package and version. PackageSourceId
                            // is null when no Templates source exists.
                            var execution = new BuildMaster.Applications.ImportExport.ImportApplicationExecution()
                            {
                                ApplicationName = txtApplicationName.Value.Trim(),
                                PackageSourceId = (await ProGetClient.TryCreateTemplatesSourceAsync())?.PackageSourceData.ResourceInfo.Id,
                                PackageName = this.PackageName,
                                PackageVersion = this.PackageVersion,
                                RaftName = ddlRafts.SelectedValue,
                                CreatedByUser = this.User.UserInfo,
                                CreateMissingEnvironments = true,
                                ImportHistory = true
                            };

                            // The execution is stored as persisted XML, then the dispatcher is
                            // woken so it runs without waiting for its next cycle; the modal
                            // closes onto the progress page for the new execution id.
                            var id = await DB.Executions_CreateManualExecutionAsync("Import Application", execution.SerializeToPersistedObjectXml(), BuildMaster.BuildMasterConfig.Service.HighAvailabilityMode);
                            BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");

                            this.CloseModalWindow(Pages.Executions.ExecutionInProgressPage.BuildUrl(id.Value));
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Shared across all requests: caps concurrent icon proxy downloads at five.
    /// </summary>
    private static readonly SemaphoreSlim DownloadPackageIcon_semaphore = new SemaphoreSlim(5, 5);
    /// <summary>
    /// Icon URLs seen in the feed, compared ordinally; DownloadPackageIcon fetches only URLs found
    /// here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> PackageIconUrls = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws InvalidOperationException when no Templates source exists; GetSamples catches it and
    /// shows the error box.
    /// </summary>
    private static async Task<UniversalFeedClient> CreateFeedClientAsync()
    {
        return (await ProGetClient.TryCreateTemplatesSourceAsync())?.UpackFeed
            ?? throw new InvalidOperationException("there is no global \"Templates\" source of universal packages.");
    }

    /// <summary>
    /// Fast path returns true for a URL already recorded. On a miss, the whole feed is listed again
    /// and every http icon is recorded, not only template icons, so each unknown URL costs one feed
    /// listing.
    /// </summary>
    internal static async Task<bool> IsPackageIconAsync(string iconUrl)
    {
        if (PackageIconUrls.ContainsKey(iconUrl))
            return true;

        var versions = await (await CreateFeedClientAsync()).ListPackageVersionsAsync(new UniversalPackageId("*", string.Empty), default, null, default);
        foreach (var packageVersion in versions)
        {
            if (packageVersion.Icon?.StartsWith("http") == true)
                PackageIconUrls.TryAdd(packageVersion.Icon, 0);
        }

        return PackageIconUrls.ContainsKey(iconUrl);
    }

    [AjaxMethod]
    private static async Task DownloadPackageIcon(AhHttpContext context)
    {
        // Waiting observes request abort; a cancelled wait throws before the try, so no unacquired
        // slot is released.
        await DownloadPackageIcon_semaphore.WaitAsync(context.NativeContext.RequestAborted);
        try
        {
            var iconUrl = context.Request.QueryString["iconUrl"];
            // An empty URL, or one not known from the feed, gets 404 without any outgoing request.
            if (string.IsNullOrEmpty(iconUrl) || !await IsPackageIconAsync(iconUrl))
            {
                context.Response.StatusCode = 404;
                return;
            }

            var httpClient = SDK.CreateHttpClient();

            using var message = new HttpRequestMessage(HttpMethod.Get, iconUrl);
            // Forwards the browser's If-Modified-Since so the upstream server can answer 304.
            if (DateTimeOffset.TryParse(context.Request.Headers["If-Modified-Since"], out var since))
                message.Headers.IfModifiedSince = since;

            using var response = await httpClient.SendAsync(message, context.NativeContext.RequestAborted);
            if (response.Content.Headers.ContentType != null)
                context.Response.ContentType = response.Content.Headers.ContentType.ToString();
            // Public cacheability plus the upstream Last-Modified let browsers and proxies cache
            // the icon and revalidate it.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            if (response.Content.Headers.LastModified != null)
                context.Response.Cache.SetLastModified(response.Content.Headers.LastModified.Value.UtcDateTime);

            // An upstream 304 is passed through with no body.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                context.Response.StatusCode = 304;
                context.Response.StatusDescription = "Not Modified";
            }
            else
            {
                await response.Content.CopyToAsync(context.Response.OutputStream, context.NativeContext.RequestAborted);
            }
        }
        catch
        {
            // Any failure while fetching or copying is reported to the browser as 404.
            context.Response.StatusCode = 404;
        }
        finally
        {
            // Releasing in finally returns the slot on every path once it was acquired.
            DownloadPackageIcon_semaphore.Release();
        }
    }

    /// <summary>
    /// Adds the page stylesheet, plus its dark-mode variant when dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        base.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/applications/createapplicationfromtemplatepage.cs.css"));
        if (this.IsDarkModeEnabled)
        {
            base.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/applications/createapplicationfromtemplatepage.cs.darkmode.css"));
        }
    }
}
