/*
 * Renders a two-step modal form that creates an Azure service principal credential. With no tenant
 * ID in the query string, the first step asks for one and redirects back to this page carrying it,
 * along with the current application ID and return URL. With a tenant ID present, the second step
 * collects the client ID, secret, name, environment and options. Server validation checks the name
 * against existing credentials and tries the credentials against Azure. The create button stores
 * an instance of the service principal component found among loaded extensions, serialized to
 * persisted XML.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Data;
using Privobex.Extensibility.Azure;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Azure;

/// <summary>
/// Opens as a modal of at least 780 by 680 and requires the task for managing credentials.
/// </summary>
[ModalPage(MinimumWidth = 780, MinimumHeight = 680)]
[CanonicalUrl("/secure-credentials/create-azure-service-credentials")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
internal sealed class CreateNewAzureConnectionPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Scopes the environment permission check, the name collision check for non-shared
    /// credentials, and the owner of a non-shared credential.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }
    /// <summary>
    /// Whether this is blank decides which step renders; its value becomes the credentials'
    /// ServiceUrl.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string TenantId { get; set; }

    /// <summary>
    /// Each argument falls back to the page's current value, so the redirect keeps ApplicationId
    /// and ReturnUrl while only swapping in the entered tenant.
    /// </summary>
    private string BuildUrl(string tenantId = null, string returnUrl = null)
        => HttpArgumentProvider.BuildUrl<CreateNewAzureConnectionPage>(Arg(nameof(ApplicationId), ApplicationId), Arg(nameof(TenantId), tenantId ?? this.TenantId), Arg(nameof(ReturnUrl), returnUrl ?? this.ReturnUrl));
    /// <summary>
    /// Leaves TenantId out, so the resulting URL lands on the tenant step; the "[change]" link uses
    /// this to restart from that step.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, string returnUrl = null)
        => HttpArgumentProvider.BuildUrl<CreateNewAzureConnectionPage>(Arg("ReturnUrl", returnUrl), Arg(nameof(ApplicationId), applicationId));

    protected override void CreateChildControls()
    {
        // Loaded once per build and reused by every name check below.
        var allOtherCredentials = DB.Credentials_GetCredentials();
        // Single throws unless exactly one loaded secure-credential component has this full type
        // name.
        var servicePrincipalType = ExtensionsManager.GetComponentsByBaseClass<Privobex.Extensibility.Credentials.SecureCredentials>()
            .Where(sc => sc.ComponentType.FullName == "Privobex.Extensions.Azure.Credentials.AzureServicePrincipal")
            .Single();

        // First step: nothing is saved here.
        if (string.IsNullOrWhiteSpace(this.TenantId))
        {
            var txtTenantId = new AhTextInput { Required = true };

            // The continue button's postback only redirects with the typed tenant ID, so the next
            // request renders the second step.
            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Connect to Azure",
                    "After connecting to Azure, you will be able to deploy Azure Web Apps and control other Azure-based infrastructure. ",
                    "create-connection-azure.svg",
                    new P("First, specify the Azure tenant that you'd like to use."),
                    new Ol(
                        new Li("Sign into your ", new A("https://portal.azure.com", "Azure Portal")),
                        new Li("Navigate to \"Microsoft Entra ID\""),
                        new Li("Click on Properties tab"),
                        new Li("Scroll down to the Tenant ID section"),
                        new Li("Copy the tenant ID and paste in box below")
                    )
                ),
                new SlimFormField("Tenant ID:", txtTenantId),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Enter Azure Service Principal »",
                        () => this.Context.Response.Redirect(this.BuildUrl(tenantId: txtTenantId.Value))
                    ),
                    new CloseModalButtonLink("Cancel")
                )
            );

            // Returning here keeps the second step's controls from being built on the tenant step.
            return;
        }

        // The placeholder doubles as the default name when the field is left empty, both in the
        // collision check and when saving.
        var txtCredentialName = new AhTextInput
        {
            Placeholder = "Azure"
        };

        var txtApplicationId = new AhTextInput
        {
            Required = true
        };

        var txtSecret = new AhPasswordInput
        {
            Required = true,
            Placeholder = ""
        };
        // The empty-valued first option stands for no environment restriction.
        var ddlEnvironment = new Select(
            new Option("(allow in all environments)", string.Empty)
         );
        // Offers only environments where the user may manage credentials for this application.
        ddlEnvironment.Items.AddRange(
            DB.Environments_GetEnvironments()
            .Where(e => UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: ApplicationId, environmentId: e.Environment_Id))
            .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
        );
        var chkAllowFunctionAccess = new AhCheckboxInput
        {
            LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function"
        };

        // Checked by default; a shared credential is saved with no application ID and checked for
        // name collisions only against other global credentials.
        var chkShared = new AhCheckboxInput("Shared credentials (create as global)") 
        { 
            Checked = true 
        };

        // The name falls back from the validated value to the typed value to the placeholder, then
        // is matched case-insensitively within the same scope. Example: with both values empty the
        // name is "Azure", and an existing global "AZURE" counts as in use while Shared is
        // checked.
        bool IsNameInUse(string val)
        {
            var name = AH.CoalesceString(val, txtCredentialName.Value, txtCredentialName.Placeholder);
            return allOtherCredentials.Any(c => c.Credential_Name.Equals(name, StringComparison.OrdinalIgnoreCase) && (chkShared.Checked ? !c.Application_Id.HasValue : (ApplicationId)c.Application_Id == this.ApplicationId));
        }

        // Validation runs even on an empty value, so a collision with the default placeholder name
        // is still reported.
        txtCredentialName.ServerValidateIfNullOrEmpty = true;
        // A collision is reported first; the naming rule applies only to a non-empty value, so an
        // empty field passes when the default is free.
        txtCredentialName.ServerValidate = val =>
        {
            if (IsNameInUse(val))
                return new ValidationResults(false, "A credential with this name already exists");
            else if (!string.IsNullOrEmpty(val))
                return CommonNameValidator.ValidateSecureResource(val);

            return true;
        };

        // Attached to the application ID field but builds credentials from the tenant, client ID
        // and secret together, then awaits a live Azure check that is cancelled with the request.
        txtApplicationId.ServerValidateAsync = async val =>
        {
            // A fresh instance per validation, separate from the one built at save.
            var credentials = (AzureServiceCredentials)Activator.CreateInstance(servicePrincipalType.ComponentType);
            credentials.ServiceUrl = this.TenantId;
            credentials.ApplicationId = txtApplicationId.Value;
            credentials.Secret = txtSecret.Password;

            var result = await credentials.ValidateAsync(this.Context.CancellationToken);

            if (result)
                return true;
            else
                return new ValidationResults(false, "Cannot connect to Azure using the provided credentials.");
        };

        this.MainContent.Add(
            new CuteInfoBox(
                "Enter an Azure Service Principal",
                new SimplePageControl(
                    new P(
                        "Enter an ",
                        new A("https://learn.microsoft.com/en-us/azure/active-directory/develop/howto-create-service-principal-portal", "Azure Service Principal"),
                        " that BuildMaster will use to communicate with your Azure tenant. You can create a new Azure Service Principal for BuildMaster as well."
                    ),
                    new Ol(
                        new Li("Sign into your ", new A("https://portal.azure.com", "Azure Portal") { Target = "_blank" }),
                        new Li("Select Azure Active Directory > App registrations > New registration"),
                        new Li("Enter a name, select a supported account type and click \"Register\""),
                        new Li("Copy the Application ID and paste in the \"Application ID\" box below"),
                        new Li("Navigate to \"Certificates & secrets\" and add a new client secret"),
                        new Li("Copy the secret's Value and paste in the \"Secret\" box below"),
                        new Li("Navigate to your Azure Subscription > Access control (IAM) and add a new role assignment"),
                        new Li("Select the Contributor role and click Next."),
                        new Li("Click \"Select members\" and select your App Registration, then click \"Review + assign\"")
                    )
                ),
                "create-connection-azure.svg"
            )
        );
        // The tenant is shown as plain text, followed by a link back to the first step.
        this.MainContent.Add(
            new SlimFormField("Tenant:", [TenantId ," ", new A(BuildUrl(this.ApplicationId, this.ReturnUrl), "[change]")]),
            new SlimFormField("Application (client) ID:", txtApplicationId),
            new SlimFormField("Client Secret:", txtSecret),
            new SlimFormField("Credential name:", txtCredentialName)
            {
                Category = IsNameInUse(null) ? "General" : "Advanced"
            },
            new SlimFormField("Restrict to environment:", ddlEnvironment)
            {
                Category = "Advanced"
            },
            new SlimFormField(
                "Options:",
                new Div(
                    chkShared
                ),
                new Div(
                    chkAllowFunctionAccess
                )
            )
            {
                Category = "Advanced"
            },
            new ActionButtonContainer(
                new PostBackButtonLink(
                    "Create Azure Service Principal",
                        () =>
                        {
                            // Rebuilt from the posted values rather than reusing the instance from
                            // validation.
                            var credentials = (AzureServiceCredentials)Activator.CreateInstance(servicePrincipalType.ComponentType);
                            credentials.ServiceUrl = this.TenantId;
                            credentials.ApplicationId = txtApplicationId.Value;
                            credentials.Secret = txtSecret.Password;

                            // The name falls back to the placeholder, the environment comes from
                            // the selected value, and the application ID is null when Shared is
                            // checked.
                            DB.Credentials_CreateOrUpdateCredential(
                                AH.CoalesceString(txtCredentialName.Value, txtCredentialName.Placeholder),
                                AH.ParseInt(ddlEnvironment.SelectedValue),
                                chkShared.Checked ? null : (int?)this.ApplicationId,
                                null,
                                Persistence.SerializeToPersistedObjectXml(credentials),
                                chkAllowFunctionAccess.Checked ? YNIndicator.Yes : YNIndicator.No
                            );

                            // Redirects only to return URLs beginning with a single "/". Any other value,
                            // or none, closes the modal instead.
                            if (WUtil.IsLocalUrl(this.ReturnUrl))
                                this.Context.Response.Redirect(this.ReturnUrl);
                            else
                                this.CloseModalWindow(true);
                        }),
                    new CloseModalButtonLink("Cancel")
            )
        );
    }
}
