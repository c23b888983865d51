/*
 * Modal page that lists the feed's versions of one extension and starts installing the version the
 * administrator picks. It asks the feed for all non-preview versions whose name or title matches
 * the Extension argument, leaves out the InstalledVersion, and sorts the rest newest first. On
 * Install it stores a new ExtensionUpdater in ExtensionUpdater.Current and starts UpdateAsync on
 * the thread pool without awaiting it. It then redirects to the status page, which polls that
 * updater.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Den;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install/version")]
internal sealed class InstallExtensionVersionPage : BuildMasterSimplePage
{
    /// <summary>
    /// Matched against both the feed's name and its title, ignoring case.
    /// </summary>
    [QueryStringArgument]
    public string? Extension { get; set; }
    /// <summary>
    /// When given, this version is left out of the list and the Upload a Version button becomes
    /// visible.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? InstalledVersion { get; set; }

    public static string BuildUrl(string extension, string? installedVersion = null) => HttpArgumentProvider.BuildUrl<InstallExtensionVersionPage>(
        Arg(nameof(InstallExtensionVersionPage.Extension), extension),
        Arg(nameof(InstallExtensionVersionPage.InstalledVersion), installedVersion)
    );

    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Install " + this.Extension;

        var divSummary = new Div(
            InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P("Select the version of " + this.Extension + " you would like to install then click ", new B("Install"), " below.")
        );

        var client = new PrivobexDenClient(BuildMasterConfig.Extensions.UpdateFeedUrl);
        IOrderedEnumerable<PrivobexDenExtension>? extensions = null;
        // Any exception from the feed is swallowed and leaves extensions null, which the check
        // below treats the same as no matches.
        try
        {
            extensions = (await client.GetExtensionsAsync(includePreviewVersions: false, latestVersionOnly: false).ConfigureAwait(false))
                .Where(e => (e.Name.Equals(this.Extension, StringComparison.OrdinalIgnoreCase) || e.Title.Equals(this.Extension, StringComparison.OrdinalIgnoreCase))
                    && (this.InstalledVersion == null || e.Version != ExtensionVersion.TryParse(this.InstalledVersion))
                )
                .OrderByDescending(e => e.Version);
        }
        catch { }
        // A null result from a failed query and an empty result both count as 0 here, so the page
        // shows the warning and no form.
        if ((extensions?.Count() ?? 0) <= 0)
        {
            this.MainContent.Add(new InfoBox(InfoBoxType.Warning, "Could not find any versions of this extension in the extension source."));
            return;
        }

        // The value "latest" is a marker that the Install handler checks before any parsing; every
        // other option posts the version's own string.
        var ddVersion = new Select(new Option("Latest", "latest"));
        ddVersion.Controls.AddRange(extensions!.Select(e => new Option(e.Version.ToString(), e.Version.ToString())));

        var button = new PostBackButtonLink("Install", () =>
          {
              // The name comes from the first, newest entry, so an extension matched by title
              // still installs under its feed name. Choosing Latest builds the name-only updater,
              // and its null version makes UpdateAsync ask the feed for its latest entry.
              if (ddVersion.SelectedValue == "latest")
                  ExtensionUpdater.Current = new ExtensionUpdater(new List<string>() { extensions!.First().Name });
              else
                  ExtensionUpdater.Current = new ExtensionUpdater(new Dictionary<string, ExtensionVersion>() { { extensions!.First().Name, ExtensionVersion.TryParse(ddVersion.SelectedValue) } });
              // The request does not wait for the install: it redirects at once, and the status
              // page follows progress through Current.
              Task.Run(ExtensionUpdater.Current.UpdateAsync);
              Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
          });


        this.MainContent.Add(
            divSummary,
            new SlimFormField("Version", ddVersion),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(UploadExtensionPage.BuildUrl(), "Upload a Version") { Hollow = true, Solid = false, Color = ButtonColor.Blue }) { Visible = !string.IsNullOrWhiteSpace(this.InstalledVersion) },
                button,
                new CloseModalButtonLink()
            )
        );
    }
}
