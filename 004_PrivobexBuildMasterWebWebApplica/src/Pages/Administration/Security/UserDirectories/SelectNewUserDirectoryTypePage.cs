using System.Linq;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;

/// <summary>
/// Lists the kinds of user directory that can be added (the built-in one exists already); each opens the editor for a
/// new directory of that kind.
/// </summary>
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
[ModalPage]
[PageTitle("Add User Directory")]
[CanonicalUrl("/administration/security/create-new-directory")]
internal sealed class SelectNewUserDirectoryTypePage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectNewUserDirectoryTypePage>();

    protected override void CreateChildControls()
    {
        var types = ExtensionsManager.GetComponentsByBaseClass<UserDirectory>()
            .Where(c => c.ComponentType != typeof(BuiltInDirectory))
            .OrderBy(c => c.Name);

        this.MainContent.Add(
            new PickList(types.Select(c => new PickListItem(CreateOrEditUserDirectoryPage.BuildUrl(c.ComponentType), c.Name, c.Description))),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
