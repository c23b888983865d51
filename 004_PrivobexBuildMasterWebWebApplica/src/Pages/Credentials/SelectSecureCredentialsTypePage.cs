/*
 * Shows a modal list of installed secure-credentials components, filtered by the query string, and
 * sends the user on to the right page for creating the chosen kind. Filters are applied in a fixed
 * order of precedence: the Sshhhhh flag first, then a given resource type's compatible
 * credentials, then the Filter keyword. With none of these set, the page lists only kinds that no
 * connection page already covers. Each item's link is resolved by type: private-key, ProGet,
 * Azure, CI and Git credentials have dedicated pages, and anything else goes to the generic
 * credentials editor. When a resource type leaves exactly one choice, the list is skipped with a
 * redirect.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Data;
using Privobex.Web.Controls.Layout;
using Privobex.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Azure;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;

[CanonicalUrl("/secure-credentials/select-type")]
[PageTitle("Select Secure Credentials Type")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
[ModalPage]
internal sealed class SelectSecureCredentialsTypePage : BuildMasterSimplePage
{
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId? ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Filter { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type ResourceType { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public bool Sshhhhh { get; set; }

    /// <summary>
    /// All three public builders go through the private overload; any argument a caller does not
    /// supply is passed as null, or as false for the flag.
    /// </summary>
    public static string BuildUrl(ApplicationId? applicationId, string filter = null) => BuildUrl(false, applicationId, null, null, filter);
    public static string BuildUrlForSshhhhh(string returnUrl) => BuildUrl(true, null, null, returnUrl, null);
    public static string BuildUrlForResource(ApplicationId? applicationId, Type resourceType, string returnUrl) => BuildUrl(false, applicationId, resourceType, returnUrl, null);

    private static string BuildUrl(bool sshhhhh, ApplicationId? applicationId, Type resourceType, string returnUrl, string filter) =>
        HttpArgumentProvider.BuildUrl<SelectSecureCredentialsTypePage>(
            Arg(nameof(ApplicationId), applicationId),
            Arg(nameof(ResourceType), resourceType),
            Arg(nameof(ReturnUrl), returnUrl),
            Arg(nameof(Sshhhhh), sshhhhh),
            Arg(nameof(Filter), filter)
        );

    protected override void CreateChildControls()
    {
        // A resource instance is created only when the type derives from SecureResource, so that
        // its CompatibleCredentials can be read. Any other type yields null, and filtering then
        // falls through to the Filter keyword.
        var resource = this.ResourceType == null || !typeof(SecureResource).IsAssignableFrom(this.ResourceType) ? null : Activator.CreateInstance(this.ResourceType) as SecureResource;

        // Each pick item uses the component's display name when it has one, and the CLR type name
        // otherwise.
        var picker = new PickList(
            from c in ExtensionsManager.GetComponentsByBaseClass<SecureCredentials>()
            let t = c.ComponentType
            where IsCompatible(t)
            select new PickListItem(BuildCreateUrl(t), c.Name ?? t.Name, c.Description)
        );

        // For example, if a resource type allows only one credentials kind, the user is redirected
        // straight to that kind's create page. Returning here keeps the list from also being added
        // to a page that is already redirecting.
        if (picker.Items.Count == 1 && this.ResourceType != null)
        {
            // skip picker if there's no point in showing it
            this.Context.Response.Redirect(picker.Items[0].Href);
            return;
        }

        this.MainContent.Add(
            picker,
            new ActionButtonContainer(new CloseModalButtonLink())
        );

        bool IsCompatible(Type typ)
        {
            // This flag overrides everything else: only username/password and private-key
            // credentials are listed, even when a resource type is given.
            if (this.Sshhhhh)
            {
                return typ == typeof(UsernamePasswordCredentials) || typ == typeof(PrivateKeyCredentials);
            }
            // A credentials type qualifies when it derives from any type the resource lists as
            // compatible.
            if (resource != null)
            {
                return resource.CompatibleCredentials.Any(t => t.IsAssignableFrom(typ));
            }

            // The keyword is compared case-sensitively with ==, so only the exact lowercase value
            // matches.
            if (this.Filter == "git")
            {
                return typ.IsAssignableTo(typeof(GitServiceCredentials));
            }
            if (this.Filter == "ci")
            {
                return typ.IsAssignableTo(typeof(CIServiceCredentials));
            }
            // These two credentials types are matched by full name string, so no type reference to
            // them is needed.
            if (this.Filter == "croud")
            {
                return typ.FullName == "Privobex.Extensions.AWS.Credentials.AwsSecureCredentials"
                    || typ.FullName == "Privobex.Extensions.Azure.Credentials.AzureServicePrincipal";
            }

            // The default view lists the remainder. It excludes the basic username, key and token
            // kinds, the Azure and AWS kinds, and every Git and CI credentials type, since
            // connection pages create those.
            return typ != typeof(UsernamePasswordCredentials)
                && typ != typeof(PrivateKeyCredentials)
                && typ != typeof(TokenCredentials)
                && typ.FullName != "Privobex.Extensions.Azure.Credentials.AzureServicePrincipal"

                // Connections created provide support for these providers and credentials
                && typ.FullName != "Privobex.Extensions.AWS.Credentials.AwsSecureCredentials"
                && !typ.IsAssignableTo(typeof(GitServiceCredentials))
                && !typ.IsAssignableTo(typeof(CIServiceCredentials));
        }

        string BuildCreateUrl(Type typ)
        {
            // Checks run in order and the first match wins, so a type that fits more than one
            // branch takes the earliest one.
            if (typ == typeof(PrivateKeyCredentials))
            {
                // Only this branch and the generic fallback forward ReturnUrl.
                return EditSecureCredentialsPage.BuildUrl(typeof(PrivateKeyCredentials), this.ApplicationId ?? default, this.ReturnUrl);
            }
            if (typ.IsAssignableTo(typeof(ProGetServiceCredentials)))
            {
                return EditProGetConnectionPage.BuildUrl();
            }
            if (typ.FullName == "Privobex.Extensions.Azure.Credentials.AzureServicePrincipal")
            {
                return CreateNewAzureConnectionPage.BuildUrl(this.ApplicationId ?? default);
            }

            // For CI or Git credentials, the owning service is looked up from the credentials
            // type, and the link opens that service's credentials editor. If no service is found,
            // or the lookup throws, the code falls through to the generic editor.
            try
            {
                if (typ.IsAssignableTo(typeof(CIServiceCredentials)))
                {
                    var ciService = CIServerConnection.GetServiceFromType(typ);
                    if (ciService != null)
                    {
                        return EditCICredentialsPage.BuildUrl(ciService.GetType(), ApplicationId ?? default);
                    }
                }
                if (typ.IsAssignableTo(typeof(GitServiceCredentials)))
                {
                    var gitService = GitConnection.GetServiceFromType(typ);
                    if (gitService != null)
                    {
                        return EditGitCredentialsPage.BuildUrl(gitService.GetType(), ApplicationId ?? default);
                    }
                }
            }
            catch
            {
                // ignore any errors when creating creds, we'll assume service not installed
            }

            // This fallback also covers types that match none of the branches above.
            return EditSecureCredentialsPage.BuildUrl(typ, ApplicationId ?? default, this.ReturnUrl);
        }
    }
}
