/*
 * Modal page that lists the CI server connections for the current application, each as a pick-list
 * item linking to ImportCiBuildPage with that connection's secure resource id, plus a close
 * button.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.CI;

[ModalPage, PageTitle("Select CI Project"), CanonicalUrl("/builds/ci/import/select-project")]
[SecuredTaskRequired(BuildMasterSecuredTask.Builds_CreateBuild)]
internal sealed class SelectCIProjectPage : CreateBuildPageBase
{
    /// <summary>
    /// Only the application id is carried here, because the connection is chosen on this page.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<SelectCIProjectPage>(Arg(nameof(ApplicationId), applicationId));

    protected override void CreateChildControls()
    {
        // With no connections the list is empty. Each description joins the service name and the
        // project display name, so "Foo" and "Project" read "A Foo Project.".
        MainContent.Add(
            new PickList2(CIServerConnection.GetConnections(this.ApplicationId).Select(c =>
                new PickListItem2(
                    ImportCiBuildPage.BuildUrl(this.ApplicationId, c.ResourceInfo.SecureResource_Id),
                    c.ConnectionName,
                    $"A {c.Service.ServiceName} {c.Service.ProjectDisplayName}."
                )
                {
                    IconUrl = c.GetIconUrl()
                }
            )),
            new ActionButtonContainer(new CloseModalButtonLink())
        );
    }
}
