/*
 * Modal information page that explains, in numbered steps, how to go back to an older extension
 * version through the Change Version button; its only action is closing.
 */
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[PageTitle("Restore Old Extension Versions")]
[CanonicalUrl("/administration/extensions/restore")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class RestoreOldVersionsPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<RestoreOldVersionsPage>();

    /// <summary>
    /// Reads no arguments and keeps no state; the content is fixed text inside an information box.
    /// </summary>
    protected override void CreateChildControls() => this.MainContent.Add(
        new InfoBox(
            InfoBoxType.Information,
            new object[]
            {
                new P(new B("For debugging purposes only: "), "It is recommended to use the latest version of an extension, but when an older version of an extension is needed it can be restored by:"),
                new Element("ol", new Li("Click the Extension name"), new Li("Click the \"Change Version\" button in the upper right corner"), new Li("Select the version you would like to restore"), new Li("Click \"Install\""))
            }
        ),
        new ActionButtonContainer(new CloseModalButtonLink())
    );
}
