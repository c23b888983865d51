/*
 * Shows a modal confirmation that marks one build, chosen by query string, as deployed. The build
 * is loaded once through a Lazy field. Both the application-based security check and the page
 * controls read it, so the database is hit only on first access. Confirming marks the build
 * deployed, starts the event listener dispatcher, and closes the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds;

[ModalPage]
[CanonicalUrl("/builds/release-build")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_DeployBuild)]
internal sealed class DeployBuildPage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    private readonly Lazy<Builds_Extended?> getBuild;

    public DeployBuildPage()
    {
        // The lambda reads BuildId when first evaluated, not at construction, so query-string
        // binding must have happened before any access.
        this.getBuild = new(() => DB.Builds_GetBuildById(this.BuildId));
    }

    [QueryStringArgument]
    public int BuildId { get; set; }

    /// <summary>
    /// Evaluates to null when no build matches BuildId, which leaves the security shim with no
    /// application.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.getBuild.Value?.Application_Id;

    public static string BuildUrl(int buildId) => HttpArgumentProvider.BuildUrl<DeployBuildPage>(Arg(nameof(BuildId), buildId));

    protected override void CreateChildControls()
    {
        // The null-forgiving operator assumes the build exists; a missing build would fail on the
        // next line.
        var build = this.getBuild.Value!;
        this.Title = "Mark Build " + build.Build_Number + " as Deployed";

        var deployButton = new PostBackButtonLink
        {
            InnerText = "Deploy Build",
            Click = async () =>
            {
                // The build is marked deployed before the dispatcher is run, so the dispatcher can
                // act on the state this call sets.
                await BuildModel.SetDeployedAsync(this.getBuild.Value!);
                BuildMasterServiceMessenger.RunExecuter("Event Listener Dispatcher");
                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Warning,
                new P("Are you sure you want to mark build " + build.Build_Number + " as deployed?"),
                new P("You will not be able to create a new build for this release once it is deployed unless its release status is changed back to active. However, you will still be able to re-execute existing promotions to roll back to a previous version.")
            ),
            new ActionButtonContainer(deployButton, new CloseModalButtonLink())
        );
    }
}
