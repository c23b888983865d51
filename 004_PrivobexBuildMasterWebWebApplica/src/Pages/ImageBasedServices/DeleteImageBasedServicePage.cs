/*
 * Confirms and performs deletion of a stored image-based service, named by the required `Name`
 * query argument, in a modal. The delete link on the edit page opens it. The Delete postback
 * removes the record by its `Id` and closes the modal.
 */
using Privobex.BuildMaster.Docker;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ImageBasedServices;

[ModalPage]
[CanonicalUrl("/administration/ibs/delete")]
[PageTitle("Delete Image-based Service")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class DeleteImageBasedServicePage : BuildMasterSimplePage
{
    [QueryStringArgument]
    public string Name { get; set; }

    public static string BuildUrl(string name)
    {
        return HttpArgumentProvider.BuildUrl<DeleteImageBasedServicePage>(
            Arg(nameof(Name), name)
        );
    }

    protected override void CreateChildControls()
    {
        // When no service is found, or the found one has no `Id`, the page adds no content, so
        // nothing can be deleted.
        if (!BuildMaster.Docker.ImageBasedService.TryGetImageBasedService(this.Name, out var ibs) || ibs.Id == null)
            return;

        this.MainContent.Add(
                InfoBox.Warning("Are you sure you want to delete custom " + (ibs.OverridesBuiltIn ? "values on" : "service") + " ", new B(ibs.Name), "?"),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete", () =>
                    {
                        // Deletes by the `Id` captured when the page was built, not by name.
                        Privobex.BuildMaster.Data.DB.ImageBasedServices_DeleteImageBasedService(ibs.Id);
                        this.CloseModalWindow();
                    }),
                    new CloseModalButtonLink()
                )
            );
    }
}
