/*
 * Renders a modal form for creating or editing the stored credentials of a CI service. It works in
 * edit mode when CredentialId is given, loading the stored record and deserializing its
 * configuration XML to find the service. Otherwise it works in create mode, where it instantiates
 * the service from ServiceInfoType. The local functions inside CreateChildControls capture the
 * form controls, so validators and postback handlers read the submitted values. Each button saves
 * by building credentials from the form, serializing them and calling the database's
 * create-or-update. Afterwards it closes the modal or redirects to the verify or project page.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.CI; 

[ModalPage(MinimumWidth = 600, MinimumHeight = 550)]
[CanonicalUrl("/connections/ci/edit-credentials")]
internal sealed class EditCICredentialsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// When set, the page edits this credential and ServiceInfoType is ignored; when absent,
    /// ServiceInfoType is required.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? CredentialId { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? ServiceInfoType { get; set; }

    /// <summary>
    /// Create-mode URL; a non-null application switches the page to its onboarding variant with the
    /// info box and project-selection button.
    /// </summary>
    public static string BuildUrl(Type serviceInfoType, ApplicationId applicationId) => BuildUrlBase<EditCICredentialsPage>(Arg(nameof(ServiceInfoType), serviceInfoType), Arg(nameof(ApplicationId), applicationId));
    public static string BuildUrl(int credentialId) => BuildUrlBase<EditCICredentialsPage>(Arg(nameof(CredentialId), credentialId));

    protected override void CreateChildControls()
    {
        // Excludes the credential being edited, so keeping its own name is not a conflict; in
        // create mode the null comparison is true for every row, so all credentials are kept.
        var allOtherCredentials = DB.Credentials_GetCredentials().Where(c => c.Credential_Id != this.CredentialId).ToList();
        Credentials_Extended? credentialInfo;
        CIService serviceInfo;
        CIServiceCredentials? credentials;

        if (this.CredentialId is { } credentialId)
        {
            // Privileges are checked against the stored record's application and environment
            // rather than the query string.
            credentialInfo = DB.Credentials_GetCredential(credentialId) ?? throw new ArgumentException($"Credential not found (ID={credentialId}).");
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ManageConnections, default, credentialInfo.Application_Id, credentialInfo.Environment_Id);
            credentials = Persistence.DeserializeFromPersistedObjectXml<CIServiceCredentials>(credentialInfo.Configuration_Xml);
            // The service is resolved from the runtime type of the deserialized credentials, so an
            // edited credential always keeps its original service.
            serviceInfo = CIServerConnection.GetServiceFromType(credentials.GetType()) ?? throw new InvalidOperationException("Unexpected error: type is not CIService");
            this.Title = $"Edit {credentialInfo.Credential_Name} Credentials";
        }
        else
        {
            // Create mode cannot work out which service to use without this argument.
            if (this.ServiceInfoType is null)
                throw new ArgumentNullException(nameof(this.ServiceInfoType));

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Connections_ManageConnections, default, (int?)this.ApplicationId);
            credentialInfo = null;
            credentials = null;
            // The type is checked before Activator runs, so a query string naming some other type
            // fails with InvalidOperationException instead of a bad cast.
            serviceInfo = typeof(CIService).IsAssignableFrom(this.ServiceInfoType) ? (CIService)Activator.CreateInstance(this.ServiceInfoType)! : throw new InvalidOperationException("Unexpected error: type is not CIService");
            // Without an application only the title changes; with one, the onboarding info box is
            // shown and the title is left as is.
            if (this.ApplicationId == null)
            {
                this.Title = $"Create {serviceInfo.ServiceName} Credentials";
            }
            else
            {
                this.MainContent.Add(
                    new CuteInfoBox(
                        $"Let's connect to {serviceInfo.ServiceName}",
                        $"This connection will be shared across all of your applications by default, so you'll only need to enter your credentials once. Note that your {serviceInfo.PasswordDisplayName} will be securely stored.",
                        "create-connection.svg",
                        new P($"If you're not sure where to find your {serviceInfo.ServiceName} credentials, check out our ", PrivobexDocsLink.CIServices(serviceInfo.ServiceName, "CI Services Documentation"), ".")
                    ));
            }
        }

        var txtCredentialName = new AhTextInput { Placeholder = serviceInfo.ServiceName ?? "", Value = credentialInfo?.Credential_Name };
        var txtApiUrl = new AhTextInput { Value = credentials?.ServiceUrl };
        var txtUsername = new AhTextInput { Required = true, Value = credentials?.UserName };
        // The password is required only when creating; when editing, the placeholder reads
        // "unchanged" and the stored password is prefilled.
        var txtPassword = new AhPasswordInput { Required = credentials == null, Placeholder = credentials == null ? "" : "unchanged", Password = credentials?.Password };
        // The first option has an empty value and means no environment restriction.
        var ddlEnvironment = new Select(new Option("(allow in all environments)", string.Empty));
        // Lists only the environments where the user may manage connections for the credential's
        // application, or for the query-string application when creating.
        ddlEnvironment.Items.AddRange(
            from e in DB.Environments_GetEnvironments().AsEnumerable()
            where UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Connections_ManageConnections, default, credentialInfo?.Application_Id ?? (int?)this.ApplicationId, e.Environment_Id)
            select new Option(e.Environment_Name, e.Environment_Id.ToString())
        );
        if (credentialInfo?.Environment_Id != null)
            ddlEnvironment.SelectedValue = credentialInfo.Environment_Id.ToString();
        var chkEncrypted = new AhCheckboxInput { Checked = credentialInfo?.AllowFunctionAccess_Indicator ?? false, LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function" };
        // New credentials and existing ones with no application start as shared.
        var chkShared = new AhCheckboxInput("Shared credentials (create as global)") { Checked = credentialInfo == null || credentialInfo.Application_Id == null };

        txtCredentialName.ServerValidate = val =>
        {
            return CredentialNameExists(val) ? new ValidationResults(false, "A credential with this name already exists") : new ValidationResults(true);
        };
        // Validating even an empty URL lets the service reject a missing address itself.
        txtApiUrl.ServerValidateIfNullOrEmpty = true;
        // Validates a whole credentials object built from the current username, password and URL,
        // not just the URL text.
        txtApiUrl.ServerValidateAsync = async val =>
        {
            var credentials = GetCredentials();
            return await credentials.ValidateAsync(this.Context.CancellationToken);
        };

        // Credentials with no application are global, so the user is warned that changes reach
        // every user of them.
        if (credentialInfo != null && credentialInfo.Application_Id == null)
        {
            this.MainContent.Add(InfoBox.Warning("This is a shared (global) credential; updating will impact all repositories that use this."));
        }

        this.MainContent.Add(new SlimFormField($"{serviceInfo.ApiUrlDisplayName}:", txtApiUrl) { Category = "General" });
        if (serviceInfo.UsernameDisplayName != null)
            this.MainContent.Add(new SlimFormField($"{serviceInfo.UsernameDisplayName}:", txtUsername) { Category = "General" });
        this.MainContent.Add(new SlimFormField($"{serviceInfo.PasswordDisplayName}:", txtPassword) { Category = "General" });
        // The name field moves into General when the current or default name already clashes. For
        // example, a new credential with an empty name falls back to the service name, and if that
        // name is taken the user sees the field.
        this.MainContent.Add(
            new SlimFormField("Credential name:", txtCredentialName) { Category = CredentialNameExists() ? "General" : "Advanced" },
            new SlimFormField("Restrict to environment:", ddlEnvironment) { Category = "Advanced" },
            new SlimFormField("Options:", new Div(chkShared), new Div(chkEncrypted)) { Category = "Advanced" },
            this.CredentialId != null || this.ApplicationId == null
            ? new ActionButtonContainer(
                new LeftAlignedButtonContainer(new PostBackButtonLink("Test...", TestCredential) { Solid = false, Color = ButtonColor.Light, Visible = this.CredentialId != null }),
                new PostBackButtonLink("Save Changes", SaveChanges),
                new CloseModalButtonLink()
            )
            : new ActionButtonContainer(
                new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel"),
                new PostBackButtonLink($"Select {serviceInfo.ServiceName} {serviceInfo.ProjectDisplayName} »", ProceedToProjectPage)
            )
        );
        
        void TestCredential()
        {
            // Saves before redirecting, so the verify page checks the values just submitted; the
            // raw URL is passed so the user can return here.
            SaveCredential();
            this.Context.Response.Redirect(Pages.Credentials.VerifySecureCredentialsPage.BuildUrl(this.CredentialId.GetValueOrDefault(), this.Context.Request.RawUrl));
        }
        void SaveChanges()
        {
            SaveCredential();
            this.CloseModalWindow();
        }
        void ProceedToProjectPage()
        {
            // The id returned by the create-or-update call is passed on to the project page.
            var projectId = SaveCredential();
            this.Context.Response.Redirect(CreateCIProjectPage.BuildUrl(projectId, this.ApplicationId));
        }
        CIServiceCredentials GetCredentials()
        {
            // When editing, the stored XML is deserialized again so properties this form does not
            // show are kept; only the three fields below are overwritten.
            var credentials = credentialInfo == null
                ? Activator.CreateInstance(serviceInfo.CredentialType) as CIServiceCredentials ?? throw new InvalidOperationException("Unexpected CredentialType" + serviceInfo.CredentialType.FullName)
                : Persistence.DeserializeFromPersistedObjectXml<CIServiceCredentials>(credentialInfo.Configuration_Xml);
            credentials.UserName = txtUsername.Value;
            credentials.Password = txtPassword.Password;
            credentials.ServiceUrl = txtApiUrl.Value;
            return credentials;
        }
        int SaveCredential()
        {
            var sourceCredentialId = this.CredentialId;
            // A blank name falls back to the placeholder, which is the service name.
            var name = AH.CoalesceString(txtCredentialName.Value, txtCredentialName.Placeholder);
            var envId = AH.ParseInt(ddlEnvironment.SelectedValue);
            // Shared credentials are stored with no application; otherwise the stored application
            // wins over the query-string one.
            var appId = chkShared.Checked ? null : credentialInfo?.Application_Id ?? (int?)this.ApplicationId;
            var projectId = DB.Credentials_CreateOrUpdateCredential(name, envId, appId, null, Persistence.SerializeToPersistedObjectXml(GetCredentials()), chkEncrypted.Checked ? YNIndicator.Yes : YNIndicator.No, sourceCredentialId);
            // A null result from the database becomes 0.
            return projectId.GetValueOrDefault();
        }
        bool CredentialNameExists(string? val = null)
        {
            // Checks the given value, then the text box, then the service name, matching the
            // fallback used when saving.
            var valToCheck = AH.CoalesceString(val, txtCredentialName.Value, serviceInfo.ServiceName);
            // Names clash case-insensitively and only within the same scope: among global
            // credentials when shared is checked, otherwise among credentials of the same
            // application.
            return allOtherCredentials.Any(c => c.Credential_Name.Equals(valToCheck, StringComparison.OrdinalIgnoreCase)
                && (chkShared.Checked
                    ? c.Application_Id == null
                    : c.Application_Id == (credentialInfo?.Application_Id ?? (int?)this.ApplicationId)));
        }
    }

    /// <summary>
    /// Left empty because privileges are validated inside CreateChildControls, once the target
    /// application and environment are known.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
