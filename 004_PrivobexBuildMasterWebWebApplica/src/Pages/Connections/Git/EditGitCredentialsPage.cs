/*
 * Shows a modal form that creates or edits one stored Git service credential. With a CredentialId
 * it loads that record, checks privileges against the record's own application and environment,
 * deserializes the stored GitServiceCredentials and gets the matching GitService from their
 * runtime type; without one it builds the GitService from the ServiceInfoType query argument. The
 * service's display names and flags set the labels and decide which inputs go under General or
 * Advanced. Local functions read the inputs back: GetGitCredentials builds the credential object,
 * which validation and saving share, and CreateNewCredentials stores it and returns its id for the
 * postback handlers.
 */
using System.Diagnostics.CodeAnalysis;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;

[CanonicalUrl("/connections/git/edit-credentials")]
[ModalPage(MinimumWidth = 600, MinimumHeight = 500)]
internal sealed class EditGitCredentialsPage() : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// When present the page is in edit mode, and the record it names supplies the application,
    /// environment and service type.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? CredentialId { get; set; }
    /// <summary>
    /// Left at default when the credential is not tied to an application; a non-default value on a
    /// new credential switches the page to the onboarding layout with a redirect to repository
    /// selection.
    /// </summary>
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }
    /// <summary>
    /// Required whenever CredentialId is absent, and must be a GitService subtype with a public
    /// parameterless constructor.
    /// </summary>
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? ServiceInfoType {  get; set; }

    /// <summary>
    /// URL for creating a credential for the given service, optionally within an application.
    /// </summary>
    public static string BuildUrl(Type serviceInfoType, ApplicationId applicationId)
    {
        return BuildUrlBase<EditGitCredentialsPage>(Arg("ServiceInfoType", serviceInfoType), Arg("ApplicationId", applicationId));
    }
    /// <summary>
    /// URL for editing an existing credential.
    /// </summary>
    public static string BuildUrl(int credentialId)
    {
        return BuildUrlBase<EditGitCredentialsPage>(Arg("CredentialId", credentialId));
    }

    protected override void CreateChildControls()
    {
        Credentials_Extended? credentialInfo;
        GitService serviceInfo;
        GitServiceCredentials? credentials;

        if (this.CredentialId != null)
        {
            credentialInfo = DB.Credentials_GetCredential(this.CredentialId) ?? throw new ArgumentException($"Credential not found (ID={this.CredentialId}).");
            // Privileges are checked against the stored credential's application and environment,
            // not the query string, so a caller cannot widen them by changing ApplicationId.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: credentialInfo.Application_Id, environmentId: credentialInfo.Environment_Id);
            credentials = Persistence.DeserializeFromPersistedObjectXml<GitServiceCredentials>(credentialInfo.Configuration_Xml);
            // The service is found from the runtime type of the stored credentials.
            serviceInfo = GitConnection.GetServiceFromType(credentials.GetType()) ?? throw new InvalidOperationException("Unexpected error: type is not GitService");
            this.Title = $"Edit {credentialInfo.Credential_Name} Credentials";
        }
        else
        {
            if (this.ServiceInfoType == null) throw new ArgumentNullException(nameof(ServiceInfoType));
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId);
            credentialInfo = null;
            credentials = null;
            // The type is checked against GitService before the cast, so other types throw the
            // same error rather than an invalid cast.
            serviceInfo = typeof(GitService).IsAssignableFrom(this.ServiceInfoType) ? (GitService)Activator.CreateInstance(this.ServiceInfoType)! : throw new InvalidOperationException("Unexpected error: type is not GitService");

            // Only the plain create case sets a title; the onboarding case shows a welcome box
            // instead.
            if (this.ApplicationId == default)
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
                        [new P($"If you're not sure where to find your {serviceInfo.ServiceName} credentials, check out our ", PrivobexDocsLink.GitServices(serviceInfo.ServiceName, "Git Services Documentation"), ".")]
                    )
                );
            }
        }

        // The placeholder doubles as the default name: CreateNewCredentials falls back to it when
        // the field is left blank.
        var txtCredentialName = new AhTextInput
        {
            Placeholder = serviceInfo.ServiceName ?? "",
            Value = credentialInfo?.Credential_Name
        };
        var txtApiUrl = new AhTextInput
        {
            Required = !serviceInfo.HasDefaultApiUrl,
            Placeholder = serviceInfo.ApiUrlPlaceholderText,
            Value = credentials?.ServiceUrl
        };
        var txtUsername = new AhTextInput
        {
            Required = true,
            Value = credentials?.UserName
        };
        // A password is required only for a new credential; when editing, the stored one is
        // prefilled and the placeholder reads "unchanged".
        var txtPassword = new AhPasswordInput
        {
            Required = credentials == null,
            Placeholder = credentials == null ? "" : "unchanged",
            Password = credentials?.Password
        };
        // The empty-string option stands for no environment restriction.
        var ddlEnvironment = new Select(
            new Option("(allow in all environments)", string.Empty)
        );
        // Lists only environments where the user may manage credentials for this credential's
        // application, or the query application when creating.
        ddlEnvironment.Items.AddRange(
            DB.Environments_GetEnvironments()
                .Where(e =>
                    UserContext.Current.CanPerformTask(
                        BuildMasterSecuredTask.Credentials_ManageCredentials,
                        applicationId: credentialInfo?.Application_Id ?? this.ApplicationId,
                        environmentId: e.Environment_Id
                    )
                )
                .Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString()))
        );
        if (credentialInfo?.Environment_Id != null)
            ddlEnvironment.SelectedValue = credentialInfo.Environment_Id.ToString();
        var chkAllowFunctionAccess = new AhCheckboxInput
        {
            Checked = credentialInfo?.AllowFunctionAccess_Indicator ?? false,
            LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function"
        };
        // Checked for new credentials and for existing global ones, since a missing record gives a
        // null application id.
        var chkShared = new AhCheckboxInput("Shared credentials (create as global)")
        {
            Checked = credentialInfo?.Application_Id is null
        };
        var chkIgnoreCerts = new AhCheckboxInput("Ignore certificate check errors (not recommended)")
        {
            Checked = credentials?.IgnoreCertificateCheck == true
        };
        // Excludes the credential being edited so keeping its own name is not reported as a
        // duplicate.
        var allOtherCredentials = DB.Credentials_GetCredentials().Where(c => c.Credential_Id != this.CredentialId).ToList();
        txtCredentialName.ServerValidate = v =>
            !CheckForDuplicateName(v)
                ? new ValidationResults(true)
                : new ValidationResults(false, "A credential with this name already exists");

        // Validation runs even on an empty username because it checks the whole credential set
        // against the service.
        txtUsername.ServerValidateIfNullOrEmpty = true;
        // Builds credentials from the current input values and lets the credential type validate
        // them asynchronously with the request's cancellation token.
        txtUsername.ServerValidateAsync = async v =>
        {
            var creds = GetGitCredentials();
            var innerResult = await creds.ValidateAsync(Context.CancellationToken);
            return innerResult;
        };

        if (credentialInfo != null && credentialInfo.Application_Id == null)
        {
            this.MainContent.Add(
                InfoBox.Warning("This is a shared (global) credential; updating will impact all repositories that use this.")
            );
        }

        // Without a default API URL the URL is required and shown under General; otherwise it
        // moves under Advanced further down.
        if (!serviceInfo.HasDefaultApiUrl)
        {
            this.MainContent.Add(
                new SlimFormField($"{serviceInfo.ApiUrlDisplayName}:", txtApiUrl)
                { Category = "General" }
            );
        }

        this.MainContent.AddRange(
            new SlimFormField($"{serviceInfo.UsernameDisplayName}:", txtUsername)
            { Category = "General" },
            new SlimFormField($"{serviceInfo.PasswordDisplayName}:", txtPassword)
            { Category = "General" }
        );

        if (serviceInfo.HasDefaultApiUrl)
        {
            this.MainContent.Add(
                new SlimFormField($"{serviceInfo.ApiUrlDisplayName}:", txtApiUrl)
                { Category = "Advanced" }
            );
        }

        // The name field moves to General only when the effective name already clashes, so the
        // user sees the conflict; otherwise the default name is kept out of the way.
        this.MainContent.AddRange(
            new SlimFormField("Credential name:", txtCredentialName) { Category = CheckForDuplicateName() ? "General" : "Advanced" },
            new SlimFormField("Restrict to environment:", ddlEnvironment) { Category = "Advanced" },
            new SlimFormField(
                "Options:",
                new Div(chkShared),
                new Div(chkAllowFunctionAccess),
                new Div(chkIgnoreCerts)
            ) { Category = "Advanced" },
            this.CredentialId is null && this.ApplicationId != default
                ? new ActionButtonContainer(
                    new CloseNewApplicationModalButtonLink(this.ApplicationId, "Cancel"),
                    new PostBackButtonLink(
                        $"Select {serviceInfo.ServiceName} {serviceInfo.RepositoryDisplayName} »",
                        () => this.Context.Response.Redirect(CreateGitRepositoryPage.BuildUrl(CreateNewCredentials(), this.ApplicationId))
                    )
                )
                : new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new PostBackButtonLink(
                            "Test...",
                            () =>
                            {
                                // Saves before testing, since the verification page checks a
                                // stored credential and returns to this page's URL; the button
                                // only shows when editing.
                                CreateNewCredentials();
                                this.Context.Response.Redirect(VerifySecureCredentialsPage.BuildUrl(this.CredentialId.GetValueOrDefault(), this.Context.Request.RawUrl));
                            })
                        { Visible = this.CredentialId != null, Solid = false, Color = ButtonColor.Gray }
                    ),
                    new PostBackButtonLink(
                        "Save Changes",
                        () =>
                        {
                            // Saves and closes the modal with a true result.
                            CreateNewCredentials();
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
        );

        // A name clashes only within its scope: shared credentials are compared with other global
        // ones, others with credentials of the same application. Example: with Shared unchecked
        // and application 5, a global "GitHub" does not clash but a "github" in application 5
        // does, since case is ignored.
        bool CheckForDuplicateName(string? val = null)
        {
            // Falls back from the value passed in to the current text value and then to the
            // service name.
            var nameToCheck = AH.CoalesceString(val, txtCredentialName.Value, serviceInfo.ServiceName);
            return allOtherCredentials.Any(c =>
                c.Credential_Name.Equals(nameToCheck, StringComparison.OrdinalIgnoreCase) &&
                (chkShared.Checked && c.Application_Id == null || !chkShared.Checked && c.Application_Id == (credentialInfo?.Application_Id ?? this.ApplicationId))
            );
        }

        // Creates when CredentialId is null and updates otherwise; the id returned is 0 if the
        // data call returns null.
        int CreateNewCredentials()
        {
            int? credentialId = this.CredentialId;
            return DB.Credentials_CreateOrUpdateCredential(
                credentialName: AH.CoalesceString(txtCredentialName.Value, txtCredentialName.Placeholder),
                environmentId: AH.ParseInt(ddlEnvironment.SelectedValue),
                applicationId: chkShared.Checked ? null : (credentialInfo?.Application_Id ?? this.ApplicationId),
                credentialType: null,
                configurationXml: Persistence.SerializeToPersistedObjectXml(GetGitCredentials()),
                allowFunctionAccess: chkAllowFunctionAccess.Checked,
                credentialId: credentialId
            ).GetValueOrDefault();
        }

        // Editing starts from the stored object so any properties not on this form are kept; a new
        // credential is created from the service's CredentialType.
        GitServiceCredentials GetGitCredentials()
        {
            GitServiceCredentials credentials;
            if (credentialInfo != null)
            {
                credentials = Persistence.DeserializeFromPersistedObjectXml<GitServiceCredentials>(credentialInfo.Configuration_Xml);
            }
            else
            {
                credentials = Activator.CreateInstance(serviceInfo.CredentialType) as GitServiceCredentials ?? throw new InvalidOperationException("Unexpected CredentialType" + serviceInfo.CredentialType.FullName);
            }
            // These four inputs overwrite the matching properties on every call, so both
            // validation and saving see the values as they stand.
            credentials.UserName = txtUsername.Value;
            credentials.Password = txtPassword.Password;
            credentials.ServiceUrl = txtApiUrl.Value;
            credentials.IgnoreCertificateCheck = chkIgnoreCerts.Checked;
            return credentials;
        }
    }

    /// <summary>
    /// Left empty because the page checks Credentials_ManageCredentials itself in CreateChildControls, once it
    /// knows the credential's application and environment.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
