/*
 * Shows, read-only, a stored Docker repository resource and a link to delete it. The resource is
 * loaded by SecureResourceId. A missing resource, or one that is not a DockerRepository, throws
 * ArgumentOutOfRangeException. ProGet repositories show their feed and repository name. Other
 * repositories resolve their repository and credentials in the context of the resource's
 * application.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Docker;

[PageTitle("Docker Repository Connection")]
[ModalPage]
[CanonicalUrl("/connections/docker/repository")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class DockerRepositoryInfoPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int SecureResourceId { get; set; }
    public static string BuildUrl(int secureResourceId) => BuildUrlBase<DockerRepositoryInfoPage>(Arg("SecureResourceId", secureResourceId));

    protected override void CreateChildControls()
    {
        // A missing resource and a non-Docker resource both surface as the same
        // ArgumentOutOfRangeException.
        var resource = Data.DB.SecureResources_GetSecureResource(SecureResourceId) ?? throw new ArgumentOutOfRangeException(nameof(SecureResourceId));
        if(resource.Resource is not DockerRepository dr)
            throw new ArgumentOutOfRangeException(nameof(SecureResourceId));

        this.MainContent.Add(new SlimFormField("Resource name:", resource.SecureResource_Name));

        if(dr is ProGetDockerRepository pdr)
        {
            // The title becomes "ProGet Docker Repository Connection".
            Title = "ProGet " + Title;
            MainContent.Add(
                new SlimFormField("Feed:", pdr.FeedName),
                new SlimFormField("Repository:", pdr.RepositoryName)
            );
        }
        else
        {
            // Both lookups use the resource's application with no further context. Null
            // credentials are shown as "none (Anonymous)", and otherwise the credential name is
            // followed by its description.
            var credentials = dr.GetDockerCredentials(new CredentialResolutionContext(resource.Application_Id, null));
            MainContent.Add(
                new SlimFormField("Repository:", dr.GetRepository(new CredentialResolutionContext(resource.Application_Id, null))),
                new SlimFormField("Credentials:", credentials is not null ? resource.Resource.CredentialName + " (" + credentials.GetDescription() + ")" : "none (Anonymous)")
                );
        }

        MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteConnectionPage.BuildUrl(SecureResourceId), "Delete...") { Color = ButtonColor.Red, Solid = false }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
