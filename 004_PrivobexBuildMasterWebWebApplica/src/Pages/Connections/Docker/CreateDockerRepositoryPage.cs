/*
 * Builds a modal form that registers a Docker repository as a secure resource of one application.
 * The repository is either a feed on a ProGet server or a generic repository reached with
 * username/password credentials. Stored credentials fill both dropdowns, and ProGet feeds are
 * listed live through each ProGet credential's client. Every validator first reads the
 * repository-type selection, so only the fields of the visible section are required. On save, the
 * chosen resource is serialized and stored with its credential name. The page then goes to a local
 * ReturnUrl or closes.
 */
using System.Net.Http.Headers;
using System.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.SecureResources;
using Privobex.Extensibility.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Collections.Concurrent;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Docker;
[ModalPage]
[CanonicalUrl("/connections/docker/new-repository")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[PageTitle("Connect to Docker Repository")]
internal sealed class CreateDockerRepositoryPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }
    /// <summary>
    /// ReturnUrl is optional and is not set by this builder.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<CreateDockerRepositoryPage>(Arg("ApplicationId", applicationId));

    protected override async Task CreateChildControlsAsync()
    {
        var ddlRepositoryType = new Select(
            new Option("ProGet-hosted Docker Repository", "ProGet"),
            new Option("Generic Docker Repository", "Generic")
        );

        // The blank first option gives an empty value. ServerValidateIfNullOrEmpty lets the
        // validator run on it, but it fails only when its own repository type is selected.
        var ddlProGetFeed = new Select(new Option()) { ServerValidateIfNullOrEmpty = true, ServerValidate = val => ddlRepositoryType.SelectedValue == "ProGet" && string.IsNullOrEmpty(val) ? new ValidationResults(false, "Required") : true };
        var ddlGenericCredentials = new Select(new Option()) { ServerValidateIfNullOrEmpty = true, ServerValidate = val => ddlRepositoryType.SelectedValue == "Generic" && string.IsNullOrEmpty(val) ? new ValidationResults(false, "Required") : true };
        
        foreach( var credentialInfo in Data.DB.Credentials_GetCredentials() )
        {
            // Credentials of any other type add no option to either list.
            if(credentialInfo.SecureCredentials is UsernamePasswordCredentials)
            {
                ddlGenericCredentials.Items.Add(new Option(credentialInfo.QualifiedName, credentialInfo.QualifiedName));
            }
            else if(credentialInfo.SecureCredentials is ProGetServiceCredentials progetCredentials)
            {
                // If listing feeds for a credential throws, that credential adds no options and
                // the page still renders.
                try
                {
                    var client = progetCredentials.GetClient();
                    await foreach(var feed in client.ListDockerFeedsAsync(default))
                    {
                        // The value is always "credentialName/feedName", for example
                        // "app::Docker/images". The visible text is "feed::images" only when the
                        // credential is named "global::ProGet", ignoring case.
                        ddlProGetFeed.Items.Add(new(string.Equals("global::ProGet", credentialInfo.QualifiedName, StringComparison.OrdinalIgnoreCase) ? "feed::" + feed.Name : credentialInfo.QualifiedName + "/" + feed.Name, credentialInfo.QualifiedName + "/" + feed.Name));
                    }
                }
                catch{ }
            }
        }

        var txtProGetRepositoryName = new AhTextInput
        {
            Placeholder = "note: don't include feed prefix",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v => ddlRepositoryType.SelectedValue != "ProGet" ? true : (!string.IsNullOrEmpty(ddlProGetFeed.SelectedValue) ? (!string.IsNullOrEmpty(v) ? CommonNameValidator.DockerRepository(v) : new ValidationResults(false, "Required")) : new ValidationResults(false, "ProGet Feed is Required"))
        };
        var txtGenericRepositoryName = new AhTextInput
        {
            Placeholder = "e.g. cr.mycompany.local:8855/mycompany/myrepo",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v => ddlRepositoryType.SelectedValue != "Generic" ? true : (!string.IsNullOrEmpty(v) ? CommonNameValidator.DockerRepository(v) : new ValidationResults(false, "Required"))
        };
        // The default resource name comes from here. A generic repository
        // "cr.example.local:8855/team/myrepo" yields "myrepo", while ProGet uses the typed name as
        // is.
        string getRepositoryName() => ddlRepositoryType.SelectedValue == "ProGet" ? txtProGetRepositoryName.Value : txtGenericRepositoryName.Value.Split("/").Last();
        var txtResourceName = new AhTextInput
        {
            Placeholder = "default (based on repository name)",
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v =>
            {
                // An empty resource name falls back to the repository name, the same fallback the
                // save step uses.
                v = AH.CoalesceString(v, getRepositoryName());
                // If the name already resolves to a Docker repository in this application's
                // context, the name is rejected as a duplicate.
                return SecureResource.TryCreate(SecureResourceType.DockerRepository, v, new ResourceResolutionContext(ApplicationId)) is not null 
                    ? new ValidationResults(false, "A resource with this name already exists")
                    : CommonNameValidator.ValidateSecureResource(v);
            }
        };


        var createButton = new PostBackButtonLink("Save Repository", async () =>
        {
            SecureResource resource;
            string credentialName;
            if(ddlRepositoryType.SelectedValue == "ProGet")
            {
                // The feed value splits into credential and feed. For example,
                // "global::ProGet/images" gives credential "global::ProGet" and feed "images".
                var parts = ddlProGetFeed.SelectedValue.Split('/');
                resource = new ProGetDockerRepository { FeedName = parts[1], RepositoryName = txtProGetRepositoryName.Value };
                credentialName = parts[0];
            }
            else
            {
                resource = new GenericDockerRepository { Repository = txtGenericRepositoryName.Value };
                credentialName = ddlGenericCredentials.SelectedValue;
            }
            
            // The resource is stored as persisted-object XML together with the credential name
            // chosen above.
            await Data.DB.SecureResources_CreateOrUpdateSecureResourceAsync(
                AH.CoalesceString(txtResourceName.Value, getRepositoryName()),
                null,
                ApplicationId,
                "D",
                Persistence.SerializeToPersistedObjectXml(resource),
                credentialName
            );

            // ReturnUrl is followed only when it is a local path starting with a single '/'. Otherwise the modal just closes.
            if(WUtil.IsLocalUrl(ReturnUrl))
                Context.Response.Redirect(ReturnUrl);
            else
                CloseModalWindow();
        });

        // ShowIf toggles each section on the type dropdown. The "create..." link returns to
        // ReturnUrl, or to this page when ReturnUrl is null.
        this.MainContent.Add(
            new SlimFormField("Repository type:", ddlRepositoryType),
            new Hideable(new Div(new SlimFormField("Docker Feed:", ddlProGetFeed), new SlimFormField("Repository name:", txtProGetRepositoryName))) 
                { Hideable.ShowIf(ddlRepositoryType, "ProGet") },
                
            new Hideable(new Div(new SlimFormField("Credentials:", new Div(ddlGenericCredentials) { Style = "width: 80%; display: inline-block;" }, " ", new A(EditSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials), ApplicationId, ReturnUrl ?? BuildUrl(ApplicationId)), "create...")), new SlimFormField("Repository name:", txtGenericRepositoryName)))
                { Hideable.ShowIf(ddlRepositoryType, "Generic") },
            new SlimFormField("Resource name", txtResourceName),
            new ActionButtonContainer(createButton, new CloseModalButtonLink())
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
