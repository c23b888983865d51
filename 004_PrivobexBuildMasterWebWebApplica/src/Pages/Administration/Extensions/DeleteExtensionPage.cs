/*
 * Shows a modal that confirms deletion of one extension, named by a query-string argument. On
 * confirmation, the first extension whose name matches (ignoring case) has its file deleted, and
 * reloading is triggered. The modal closes whether or not a match was found.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[ModalPage(MinimumWidth = 500, MinimumHeight = 250)]
[CanonicalUrl("/administration/extensions/delete")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class DeleteExtensionPage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public string? ExtensionName { get; set; }

    public static string BuildUrl(string? extensionName) => HttpArgumentProvider.BuildUrl<DeleteExtensionPage>(
        Arg(nameof(ExtensionName), extensionName)
    );

    protected override void CreateChildControls()
    {
        // If the argument is missing, the null concatenates as empty text, which gives "Delete
        // Extension".
        this.Title = "Delete " + this.ExtensionName + " Extension";

        var btnDelete = new PostBackButtonLink("Delete Extension", this.DeleteExtension)
        {
            Classes =
            {
                "button",
                "solid",
                "red"
            }
        };

        this.MainContent.AddRange(
            InfoBox.Warning(
                new P("Deleting an extension may break functionality; in addition, this will restart the site, causing a brief outage of the system.")
            ),
            new ActionButtonContainer(
                btnDelete,
                new CloseModalButtonLink()
            )
        );
    }

    private void DeleteExtension()
    {
        // This searches the extension list again at the time of the click rather than reusing
        // anything from when the page was built. An unknown or null name yields no match, and
        // nothing is deleted.
        var extension = ExtensionsManager.GetExtensions().FirstOrDefault(e => e.Name.Equals(this.ExtensionName, StringComparison.OrdinalIgnoreCase));
        if (extension != null)
        {
            File.Delete(extension.Path);
            // A service in another process keeps the old extensions until it is told, as Reload Extensions tells it.
            ReloadExtensionsPage.ReloadExtensions();
        }

        // This runs even when no extension matched, so an unknown name closes the modal silently
        // without an error.
        this.CloseModalWindow();
    }
}
