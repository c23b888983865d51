/*
 * Builds the extensions administration page by joining three sources: the gallery list from the
 * configured update feed, packages in the local extensions path, and the extensions the runtime
 * has loaded. From these it renders a status banner and tables of installed, unloaded and
 * available extensions. Installed names and gallery titles are matched through a comparer that
 * ignores spaces and case. The BulkInstall query flag makes the available table selectable and
 * hides most other sections. Two AJAX endpoints serve the same installed/available data as JSON
 * and proxy extension icons, fetching an icon only when some known extension lists that exact URL.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using Privobex.BuildMaster.Den;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Extensibility;
using Privobex.IO;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[PageTitle("Extensions (Plug-ins)")]
[CanonicalUrl("/administration/extensions")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ExtensionsOverviewPage : BuildMasterSimplePage
{
    /// <summary>
    /// Names left out of the installed listings; Contains here uses the default exact,
    /// case-sensitive comparison, not the space-ignoring comparer.
    /// </summary>
    private static readonly string[] CoreExtensionNames = ["BuildMaster Core Extensions", "BuildMasterCoreEx", "BuildMaster"];
    /// <summary>
    /// Expression-bodied, so the configured feed URL is read on each access rather than captured
    /// once.
    /// </summary>
    private static string ExtensionsUrl => BuildMasterConfig.Extensions.UpdateFeedUrl;

    /// <summary>
    /// BuildUrl(true) gives the bulk installation view; BuildUrl() is the normal view, which the
    /// exit button uses.
    /// </summary>
    public static string BuildUrl(bool? bulkInstall = null) => HttpArgumentProvider.BuildUrl<ExtensionsOverviewPage>(Arg(nameof(BulkInstall), bulkInstall));

    [QueryStringArgument(IsOptional = true)]
    public bool BulkInstall { get; set; }

    protected override async Task CreateChildControlsAsync()
    {
        // Starts empty, so a failed gallery call leaves the page working from installed and cached
        // data, with every gallery lookup missing.
        var availableExtensions = new Dictionary<string, PrivobexDenExtension>();
        try
        {
            var denClient = new PrivobexDenClient(ExtensionsUrl);
            var availableExtensionsList = await denClient.GetExtensionsAsync(false, true, CancellationToken.None);
            // Keyed by title with the space-ignoring comparer, so an installed "Foo Bar" finds
            // gallery title "FooBar". Two titles equal under that comparer make ToDictionary
            // throw, and the catch then leaves the dictionary empty.
            availableExtensions = availableExtensionsList.ToDictionary(e => e.Title, ExtensionNameComparer.IgnoreSpaces);
        }
        catch
        {
        }

        var allExtensions = Privobex.BuildMaster.Extensibility.ExtensionsManager.GetExtensions();
        // Pairs each non-core installed extension with its gallery entry, if any, so
        // ExtensionJsonData can compare versions; sorting by name fixes the table order.
        var installedExtensions = allExtensions
            .Where(e => !CoreExtensionNames.Contains(e.Name))
            .OrderBy(e => e.Name)
            .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e))
            .ToList();
        // Holds ExtensionJsonData.name values, which prefer the installed name; used below to drop
        // gallery entries that are already installed.
        var installedExtensionTitles = installedExtensions.Select(e => e.name).ToHashSet(ExtensionNameComparer.IgnoreSpaces);
        var unloadedExtensions = new List<PrivobexDenExtension>();

        try
        {
            // Any failure while enumerating keeps whatever unloaded packages were gathered before
            // it.
            var feedClient = new UniversalFeedClient(BuildMasterConfig.Extensions.ExtensionsPath);
            await foreach (var package in feedClient.EnumeratePackageVersionsAsync())
            {
                // A cached package counts as unloaded when it parses as an extension and no
                // installed entry has its package name as denName; this match is exact, unlike the
                // title matching.
                if (PrivobexDenExtension.TryCreate(package, out var extension) && !installedExtensions.Any(a => a.denName == extension.Name))
                    unloadedExtensions.Add(extension);
            }
        }
        catch
        {
        }

        // Gallery entries that are not installed and whose major version equals the host SDK
        // major; with SdkMajorVersion 3, a gallery 2.5 entry is hidden. The query is deferred, so
        // the table and the Count check below each re-run it.
        var newExtensions = availableExtensions.Values
            .Where(e => !installedExtensionTitles.Contains(e.Title))
            .Where(e => e.Version.Major == ExtensionsManager.SdkMajorVersion)
            .OrderBy(e => e.Title)
            .Select(e => new ExtensionJsonData(e, null));

        // Materialized once because the banner uses it for both its text and its update link.
        var updates = installedExtensions.Where(e => e.updateAvailable).ToArray();

        // Icons go through DownloadPackageIcon with the URL-encoded icon address, or fall back to
        // the logo; the update link shows only when the gallery version is newer.
        var installedExtensionsTable = new AhTable(
            headerRow: new AhTableHeaderRow("Name", "Installed Version", "Latest Version", "Description", new AhTableHeaderCell()),
            rows: installedExtensions.Select(e =>
                new AhTableRow(
                    new AhTableCell(new Img(e.icon != null ? Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + HttpUtility.UrlEncode(e.icon) : "/resources/images/layout/logo.svg", e.name), new A(ExtensionDetailsPage.BuildUrl(e.name), e.name)) { Class = "name" },
                    RowForStatus(e),
                    e.latestVersion ?? "",
                    new Span(e.description ?? "") { Class = "description" },
                    new AhTableCell(new A(InstallExtensionsPage.BuildUrl(e.denName ?? ""), "update") { Visible = e.updateAvailable }.ToModalLink(true)) { }
                )
            ).ToArray()
        );
        // A single placeholder row spanning the header's five columns when nothing beyond the core
        // entries is installed.
        if (installedExtensions.Count() <= 0)
            installedExtensionsTable.AddRow(new AhTableRow(new AhTableCell("There are no extensions currently installed.") { ColumnSpan = 5 }));


        // Rows skip gallery entries whose package already sits in the cache as unloaded, since
        // those appear in the unloaded table. DataId carries the package name for row selection.
        // In bulk mode the name is plain text instead of an install link.
        var availableExtensionsTable = new AhTable(
            headerRow: new AhTableHeaderRow("Name", "Latest Version", "Description"),
            rows: newExtensions.Where(e => !unloadedExtensions.Any(u => u.Name == e.denName)).Select(e =>
                new AhTableRow(
                    new AhTableCell(new Img(e.icon != null ? Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + HttpUtility.UrlEncode(e.icon) : "/resources/images/layout/logo.svg", e.name),
                        new A(InstallExtensionVersionPage.BuildUrl(e.denName,null), e.name) { Visible = !BulkInstall }.ToModalLink(true),
                        new Span(e.name) { Visible = BulkInstall }
                    ) { Class = "name" },
                    e.latestVersion,
                    new Span(e.description) { Class = "description" }
                )
                { DataId = e.denName}
            ).ToArray()
        )
        {
            // In bulk mode rows become selectable; the "Install selected" button is bound to this
            // table with ValuesPropertyName "Extensions".
            AllowSelecting = BulkInstall,
            ID = "available-extensions"
        };
        // Counts newExtensions before the unloaded filter above, so the placeholder appears only
        // when the gallery offers nothing new at all.
        if (newExtensions.Count() <= 0)
            availableExtensionsTable.AddRow(new AhTableRow(new AhTableCell("There are no new extensions to install.") { ColumnSpan = 3 }));

        // Built from all extensions, core entries included, because it checks that certain
        // built-in extensions loaded.
        var banner = CreateBanner(allExtensions, updates);
        banner.Visible = !BulkInstall;

        // Target of the "#bulk-install" fragment on the bulk install link; it sits inside the bulk
        // mode box so the browser scrolls there.
        var bulkInstallAnchor = new A();
        bulkInstallAnchor.Attributes.Add("name", "bulk-install");

        // Restore and bulk install modals re-render both tables when closed. "Update all" names
        // only unloaded packages whose gallery entry matches the SDK major: with SDK 3, unloaded A
        // (gallery 3.1) and B (gallery 2.0) produce just "A".
        this.MainContent.Add(new SimpleAdministrationBanner(this.Title), new ContentContainer(
            banner,
            new TitledContainer(new TitledContainerHeading("Installed Extensions", new A(RestoreOldVersionsPage.BuildUrl(), "restore old versions").ToModalLink(new PartialRenderDirective(installedExtensionsTable, availableExtensionsTable))), installedExtensionsTable)
            {
                Visible = !BulkInstall
            },
            new TitledContainer(new TitledContainerHeading("Unloaded Extensions", new A(InstallExtensionsPage.BuildUrl(string.Join(',', unloadedExtensions
                .Select(a => new { e = a, newVersion = availableExtensions.TryGetValue(a.Title, out var aa) ? aa : null })
                .Where(a => a.newVersion?.Version.Major == ExtensionsManager.SdkMajorVersion)
                .Select(a => a.e.Name)))   , "update all").ToModalLink(true)), GetUnloadedExtensionsTable())
            {
                // Hidden when the local cache held no unloaded packages, even outside bulk mode.
                Visible = !BulkInstall && unloadedExtensions.Count > 0
            },
            new InfoBox(InfoBoxType.Success, bulkInstallAnchor, new P("Bulk Installation Mode is currently enabled, which allows you to install multiple extensions by selecting them and using one of the buttons below"), new ActionButtonContainer(new BulkEditButtonLink(InstallExtensionsPage.BuildUrl(null), "Install selected", availableExtensionsTable)
            {
                UpdateOnClose = new PartialRenderDirective(installedExtensionsTable, availableExtensionsTable),
                Color = ButtonColor.Blue,
                Solid = true,
                ValuesPropertyName = "Extensions"
            }, new ButtonLink(BuildUrl(), "Exit bulk installation")
            {
                Solid = false,
                Color = ButtonColor.Red
            }))
            {
                // Shown only in bulk mode, where the banner, installed and unloaded sections are
                // hidden.
                Visible = BulkInstall
            },
            new TitledContainer(
                new TitledContainerHeading("Available Extensions", new A(BuildUrl(true) + "#bulk-install", "bulk install") { Visible = !BulkInstall }),
                availableExtensionsTable
            ),
            new TitledContainer("Create Your Own Extension", new P("Check out the ", PrivobexDocsLink.Extensions("Extending BuildMaster"), " documentation to learn how to extend BuildMaster and add your own Operations, Variable Functions, and more.") { Style = "margin-bottom: 25px;" }, new ActionButtonContainer(new ButtonLink(UploadExtensionPage.BuildUrl(), "Upload Custom Extension").ToModalLink(true)))
            {
                Visible = !BulkInstall
            }
        ));

        // Local function that captures unloadedExtensions and availableExtensions, so it runs only
        // after both are filled, when the content tree above is built.
        AhTable GetUnloadedExtensionsTable()
        {
            var brokenExtensionsTable = new AhTable(headerRow: new AhTableHeaderRow("Name", "Current Version", "Latest Version", "Description", new AhTableHeaderCell()));
            foreach (var extension in unloadedExtensions)
            {
                // The cached package is passed as the gallery side with no installed side, so name
                // is its title, latestVersion is the cached package version and installedVersion
                // stays null.
                var denExt = new ExtensionJsonData(extension, null);
                // Typed object so the branch below can swap the linked cell for plain text.
                object col1 = new AhTableCell(new Img(denExt.icon != null ? Ajax.GetUrl(DownloadPackageIcon) + "?iconUrl=" + HttpUtility.UrlEncode(denExt.icon) : "/resources/images/layout/logo.svg", denExt.name), new A(InstallExtensionVersionPage.BuildUrl(denExt.denName, null), denExt.name).ToModalLink(true)) { Class = "name" };
                // Fills the "Latest Version" column with the gallery version when the gallery has
                // this title, else an N/A warning. val stays null on a miss, which the check below
                // relies on.
                object col2 = availableExtensions.TryGetValue(denExt.name, out var val) ? val.Version : new InfoBlock(InfoBlockType.Warning, "N/A") { Solid= false };
                object col5 = new AhTableCell(new A(InstallExtensionsPage.BuildUrl(denExt.denName ?? ""), "update").ToModalLink(true));

                // The gallery's newest version targets another SDK major, so nothing installable
                // exists. Latest shows N/A with a tooltip, the update cell is dropped and the name
                // loses its link. With SDK 3 and gallery 2.1.0, the tooltip reads "2.1.0 is
                // outdated".
                if (val != null && val.Version.Major != ExtensionsManager.SdkMajorVersion)
                {
                    col2 = new InfoBlock(InfoBlockType.Warning, "N/A") { Solid = false, Title = $"{col2} is outdated" };
                    col5 = null;
                    col1 = denExt.name;
                }
                // The cached package version goes under "Current Version" in warning style.
                var r = new AhTableRow(col1, new InfoBlock(InfoBlockType.Warning, denExt.latestVersion) { Solid = false }, col2, new Span(denExt.description) { Class = "description" }, col5);
                brokenExtensionsTable.AddRow(r);
            }
            return brokenExtensionsTable;
        }
    }

    /// <summary>
    /// Compares the configured feed URL against the two known feeds, ignoring trailing slashes and
    /// case; any other URL is reported as a custom feed.
    /// </summary>
    internal static string GetInstallationDescription()
    {
        if (BuildMasterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://extensions.example/upack/Extensions", StringComparison.OrdinalIgnoreCase))
            return "Privobex's Production Feed";
        if (BuildMasterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://extensions.example/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase))
            return "Privobex's Prerelease Feed";
        return "Custom Feed";
    }

    /// <summary>
    /// A load failure takes priority, so an unloaded extension that also has an update shows in
    /// warning style, not error style. loaded is also false when no load result exists.
    /// </summary>
    private static object RowForStatus(ExtensionJsonData e)
    {
        if (!e.loaded)
            return new InfoBlock(e.installedVersion ?? string.Empty) { BlockType = InfoBlockType.Warning, Solid = false };
        if (e.updateAvailable)
            return new InfoBlock(e.installedVersion ?? string.Empty) { BlockType = InfoBlockType.Error, Solid = false };
        return new Span(e.installedVersion ?? string.Empty);
    }

    /// <summary>
    /// JSON form of the page data: installed entries paired with gallery data, and every gallery
    /// entry not installed whatever its version, with no unloaded list. Any exception returns an
    /// object that has only an errors message.
    /// </summary>
    [AjaxMethod]
    public static async Task<object> GetExtensionsAsync()
    {
        try
        {
            var denClient = new PrivobexDenClient(ExtensionsUrl);
            // Installed names go in a space-ignoring set, used only to exclude gallery titles
            // below.
            var installedExtensions = ExtensionsManager.GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .Select(e => e.Name)
                .ToHashSet(ExtensionNameComparer.IgnoreSpaces);
            var availableExtensionsList = await denClient.GetExtensionsAsync(false, true, CancellationToken.None);
            var availableExtensions = availableExtensionsList.ToDictionary(e => e.Title, ExtensionNameComparer.IgnoreSpaces);

            var installed = Privobex.BuildMaster.Extensibility.ExtensionsManager.GetExtensions()
                .Where(e => !CoreExtensionNames.Contains(e.Name))
                .OrderBy(e => e.Name)
                .Select(e => new ExtensionJsonData(availableExtensions.GetValueOrDefault(e.Name), e));

            var newExtensions = availableExtensions.Values
                .Where(e => !installedExtensions.Contains(e.Title))
                .OrderBy(e => e.Title)
                .Select(e => new ExtensionJsonData(e, null));

            // errors is null on success, so both result shapes carry that field.
            return new { installed = installed, available = newExtensions, errors = (string)null };
        }
        catch (Exception ex)
        {
            return new { errors = "There was an error contacting the extension gallery: " + ex.Message };
        }
    }

    [AjaxMethod]
    private static async Task DownloadPackageIcon(AhHttpContext context)
    {
        try
        {
            // Read from the query string as DownloadPackageIcon URLs built above, which URL-encode
            // the icon address.
            string iconUrl = context.Request.QueryString["iconUrl"];
            // Fetches only URLs that an installed, gallery or cached extension declares as its
            // icon; a missing or unlisted URL gets 404 without any outbound request.
            if (!await IsListedIconUrlAsync(iconUrl, context.NativeContext.RequestAborted))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var httpClient = SDK.CreateHttpClient();
            using var requestMessage = new HttpRequestMessage(HttpMethod.Get, iconUrl);
            // Forwards the browser's If-Modified-Since so the remote server can answer 304 instead
            // of resending the image.
            if (DateTimeOffset.TryParse(context.Request.Headers["If-Modified-Since"], out DateTimeOffset ifModifiedSince))
                requestMessage.Headers.IfModifiedSince = ifModifiedSince;
            using var response = await httpClient.SendAsync(requestMessage, context.NativeContext.RequestAborted);

            if (response.Content.Headers.ContentType != null)
                context.Response.ContentType = response.Content.Headers.ContentType.ToString();
            // Public caching and Last-Modified are set before the status check, so a 304 answer
            // carries them too.
            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            if (response.Content.Headers.LastModified.HasValue)
                context.Response.Cache.SetLastModified(response.Content.Headers.LastModified.Value.UtcDateTime);

            // A 304 ends here without copying a body.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                context.Response.StatusCode = 304;
                context.Response.StatusDescription = "Not Modified";
                return;
            }

            await response.Content.CopyToAsync(context.Response.OutputStream, context.NativeContext.RequestAborted);
        }
        catch
        {
            // Any failure, such as an aborted request, ends as a 404. The image then falls back to
            // a broken icon instead of an error page.
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>
    /// Checks sources from cheapest to costliest: loaded extensions in memory, then the gallery,
    /// then the local package cache. Every match is exact ordinal. A failure in one source falls
    /// through to the next, and a URL found nowhere yields false.
    /// </summary>
    private static async Task<bool> IsListedIconUrlAsync(string iconUrl, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(iconUrl))
            return false;

        if (ExtensionsManager.GetExtensions().Any(e => string.Equals(e.IconUrl, iconUrl, StringComparison.Ordinal)))
            return true;

        try
        {
            var denClient = new PrivobexDenClient(ExtensionsUrl);
            var availableExtensionsList = await denClient.GetExtensionsAsync(false, false, cancellationToken);
            if (availableExtensionsList.Any(e => string.Equals(e.IconUrl, iconUrl, StringComparison.Ordinal)))
                return true;
        }
        catch
        {
        }

        try
        {
            var feedClient = new UniversalFeedClient(BuildMasterConfig.Extensions.ExtensionsPath);
            await foreach (var package in feedClient.EnumeratePackageVersionsAsync())
            {
                if (PrivobexDenExtension.TryCreate(package, out var extension) && string.Equals(extension.IconUrl, iconUrl, StringComparison.Ordinal))
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Adds the page's stylesheet next to the page markup.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/administration/extensions/extensionsoverviewpage.cs.css"));
    }

    /// <summary>
    /// Picks one of three banners in priority order: missing built-in extensions, then available
    /// updates, then all current. Only the latter two include the download source and path details.
    /// </summary>
    private InfoBox CreateBanner(IEnumerable<PrivobexExtension> allExtensions, ExtensionJsonData[] updates)
    {
        var aboutExtensions = new SimplePageControl(
            new P("A lot of BuildMaster's functionality is delivered through extensions (plug-ins) that are shared across our products; many of these extensions will be updated when you upgrade BuildMaster, but you can also install new extensions or upgrade extensions without upgrading BuildMaster itself."),
            new Ul(
                new Li()
                {
                    "Extension download source: ",
                    new I(GetInstallationDescription())
                },
                new Li()
                {
                    "Extension download path: ",
                    new I(BuildMasterConfig.Extensions.ExtensionsPath)
                }
                )
            );

        // Deferred, so it is evaluated by Any and again by Join below. A built-in counts as
        // missing when no extension has that exact name or its load did not succeed.
        var missingExtensions = new[] { "PrivobexCore", "Windows", "Scripting" }.Where(name =>
        {
            var extension = allExtensions.FirstOrDefault(e => e.Name == name);
            return extension == null || !extension.LoadResult.Loaded;
        });

        if (missingExtensions.Any())
        {
            return InfoBox.Warning(
                new H2("Required Extensions Missing"),
                new P("The following built-in extensions are not loaded: ", string.Join(", ", missingExtensions),
                    ". This usually means that there was an error while loading extensions, such as an invalid cache path, but it may also be ",
                    "resolved by reloading the extensions."),
                new P("See the ", new A(DiagnosticCenterPage.BuildUrl("Extension Loader"),"diagnostic center"), " for more details."),
                new ActionButtonContainer(new MultiButtonLink(new A(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink(true))));
        } 
        else if (updates.Any())
        {
            // Joins names into an English list: ["A"] gives "A", ["A","B"] gives "A and B", and
            // ["A","B","C"] gives "A, B, and C", with a comma before "and" only when there are
            // three or more.
            var updateNames = string.Empty;
            if (updates.Length >1)
            {
                for (int i=0; i< updates.Length; i++)
                {
                    if (i==0)
                    {
                        updateNames += updates[i].name;
                    }
                    else if (i == updates.Length - 1)
                    {
                        if (i!=1)
                            updateNames += ",";
                        updateNames += " and " + updates[i].name;
                    }
                    else
                    {
                        updateNames += ", " + updates[i].name;
                    }
                }
            }
            else
            {
                // Reached only with exactly one update, because this branch requires
                // updates.Any().
                updateNames = updates?.FirstOrDefault()?.name ?? string.Empty;
            }

            return InfoBox.Info(
                new H2("BuildMaster Extension Updates Are Available"),
                new P($"There are updates available for {updateNames}."),
                aboutExtensions,
                new ActionButtonContainer(new MultiButtonLink(new A(InstallExtensionsPage.BuildUrl(string.Join(',', updates.Select(e => e.denName))), "Update Installed Extensions").ToModalLink(true),
                    new A(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink(true))));
        }
        else
        {
            return InfoBox.Success(
                new H2("BuildMaster's Extensions Are All Current"),
                aboutExtensions,
                new ActionButtonContainer(new ActionButtonContainer(new ButtonLink(ChangeExtensionSettingsPage.BuildUrl(), "Change Settings").ToModalLink(true))));
        }
    }

    /// <summary>
    /// Its lowercase property names appear as they are in the JSON that GetExtensionsAsync returns.
    /// </summary>
    private sealed class ExtensionJsonData
    {
        public ExtensionJsonData(PrivobexDenExtension? available, PrivobexExtension? installed)
        {
            // Prefers the installed name, then the gallery title; the file-name fallback applies
            // only when both are missing.
            this.name = installed?.Name ?? available?.Title ?? PathEx.GetFileName(installed?.Path ?? "(unknown)");
            // Uses the gallery package name if known, else the installed name with spaces removed,
            // so "Foo Bar" becomes "FooBar".
            this.denName = available?.Name ?? installed?.Name?.Replace(" ", "");
            // The installed extension's icon wins over the gallery one.
            this.icon = installed?.IconUrl ?? available?.IconUrl;
            this.latestVersion = available?.Version?.ToString();
            this.description = AH.CoalesceString(installed?.Description, available?.Description, installed?.LoadResult?.LoadExceptions?.FirstOrDefault()?.Message);
            if (installed != null)
            {
                // Without a loaded assembly, installedVersion stays null and updateAvailable stays
                // false even when a gallery entry exists.
                if (installed.Assembly != null)
                {
                    this.installedVersion = installed.Version.ToString();
                    if (available != null)
                        this.updateAvailable = available.Version > installed.Version;
                }
                if (installed.LoadResult != null)
                    this.loaded = installed.LoadResult.Loaded;
            }
        }

        public string name { get; }
        public string denName { get; }
        public string icon { get; }
        public string installedVersion { get; }
        public string latestVersion { get; }
        public bool updateAvailable { get; }
        public bool loaded { get; }
        public string description { get; }
    }

    /// <summary>
    /// Strips spaces and then compares ordinally ignoring case, so "Foo Bar" equals "foobar".
    /// GetHashCode applies the same normalization so equal names land in the same dictionary or set
    /// bucket.
    /// </summary>
    private sealed class ExtensionNameComparer : IEqualityComparer<string>
    {
        public static IEqualityComparer<string> IgnoreSpaces = new ExtensionNameComparer();
        public bool Equals(string x, string y) => StringComparer.OrdinalIgnoreCase.Equals(x?.Replace(" ", ""), y?.Replace(" ", ""));
        public int GetHashCode([DisallowNull] string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Replace(" ", ""));
    }
}
