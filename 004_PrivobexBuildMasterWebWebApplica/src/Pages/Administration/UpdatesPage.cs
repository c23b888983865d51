/*
 * Shows a modal form for choosing the update-checking policy. The select is preselected from
 * BuildMasterConfig.Updates.CheckPolicy, and Save writes the chosen value back, then closes the
 * modal and refreshes the parent page.
 */
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration;

[ModalPage]
[PageTitle("BuildMaster Updates and Notification Settings")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[CanonicalUrl("/administration/updates")]
internal sealed class UpdatesPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UpdatesPage>();

    protected override async Task CreateChildControlsAsync()
    {
        // The second argument of each Option is the value that gets stored. For example, "All
        // Releases" stores "Maintenance".
        var ddlPolicy = new Select(
            new Option("All Releases", "Maintenance"),
            new Option("Major Releases", "Major"),
            new Option("Disabled", "Disabled")
        )
        {
            SelectedValue = BuildMasterConfig.Updates.CheckPolicy
        };

        this.MainContent.Add(
            new SlimFormField("Update checking:", ddlPolicy),
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Save",
                    () =>
                    {
                        // The stored value is the option value, one of "Maintenance", "Major" or
                        // "Disabled", not the label.
                        BuildMasterConfig.Updates.CheckPolicy = ddlPolicy.SelectedValue;
                        this.CloseModalWindow(refreshParent: true);
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }
}
