/*
 * Modal confirmation page that takes a comma-separated list of extension names and displays them.
 * On Install it starts an ExtensionUpdater for all the names in the background and then redirects
 * to the status page. Every name is installed at its latest feed version, because only names are
 * passed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Install Extensions")]
[ModalPage(MinimumWidth = 640, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/install")]
internal sealed class InstallExtensionsPage : BuildMasterSimplePage
{
    [QueryStringArgument(IsOptional = true)]
    public string? Extensions { get; set; }

    public static string BuildUrl(string extensions) => HttpArgumentProvider.BuildUrl<InstallExtensionsPage>(Arg(nameof(InstallExtensionsPage.Extensions), extensions));

    protected override void CreateChildControls()
    {
        // The argument is optional for binding, but the page has nothing to show without it, so a
        // missing value throws.
        if (this.Extensions == null)
            throw new ArgumentNullException(nameof(this.Extensions));

        // Split keeps empty entries and does no trimming, so "a,,b" yields three names, one of
        // them empty.
        var extensionsToInstall = this.Extensions.Split(',');
        var divSummary = new Div(
            InfoBox.Info("Installing or updating extensions will require a service and website restart, causing a short outage."),
            new P("Click ", new B("Install"), " below to install or update the following extensions:"),
            new Ul(extensionsToInstall.Select(e => new Li(e)))
        );

        var button = new PostBackButtonLink("Install", () =>
        {
            // Replaces any earlier updater in Current, and the status page then polls this new
            // one.
            ExtensionUpdater.Current = new ExtensionUpdater(extensionsToInstall);
            Task.Run(ExtensionUpdater.Current.UpdateAsync);
            Context.Response.Redirect(InstallExtensionsStatusPage.BuildUrl());
        });

        this.MainContent.Add(divSummary, new ActionButtonContainer(button, new CloseModalButtonLink()));
    }
}
