/*
 * Renders a modal page that creates or edits a stored secure credential and saves it on postback.
 * On load, CreateChildControls reads the query-string properties. If CredentialId is present, it
 * loads and deserializes the stored row, and its application and environment replace the ones from
 * the query string. After privilege validation, the page builds the type-specific editor, name,
 * application and environment selectors and an optional read-only tab of decrypted secrets. The
 * save button's callback shares those local controls and the instance, then serializes the
 * credential and writes it back through DB.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using static Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    [ModalPage(MinimumHeight = 400, MinimumWidth = 600), CanonicalUrl("/secure-credentials/edit"), SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
    internal sealed class EditSecureCredentialsPage : BuildMasterSimplePage,IPrivilegesValidator
    {
        /// <summary>
        /// Context application. When an existing credential is loaded, this is overwritten with
        /// that credential's application.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        /// <summary>
        /// Overwritten by the stored environment when editing, and null means no environment
        /// restriction.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? CredentialId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// Link for editing an existing credential. Application and type are then taken from the
        /// stored row.
        /// </summary>
        public static string BuildUrl(int credentialId)
        {
            return BuildUrlBase<EditSecureCredentialsPage>(Arg("CredentialId", credentialId));
        }
        /// <summary>
        /// Link for creating a credential of the given type, optionally scoped to an application
        /// and with a return address.
        /// </summary>
        public static string BuildUrl(Type type, ApplicationId applicationId = default, string returnUrl = null)
        {
            return BuildUrlBase<EditSecureCredentialsPage>(Arg("Type", type), Arg("ApplicationId", applicationId), Arg("ReturnUrl", returnUrl));
        }

        protected override void CreateChildControls()
        {
            var appIdInContext = this.ApplicationId;
           
            Credentials_Extended rowCred = null;
            SecureCredentials instance = null;

            // Edit mode: the stored row supplies the instance, application and environment.
            if (CredentialId != null)
            {
                rowCred = DB.Credentials_GetCredential(CredentialId) ?? throw new ArgumentException($"SecureCredential (ID={CredentialId}) not found.");
                instance = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(rowCred.Configuration_Xml, true);
                // A non-global context application must match the one stored on the credential, so
                // an application-scoped link can't open another application's credential.
                if (!appIdInContext.IsGlobal &&
                    appIdInContext != rowCred.Application_Id)
                {
                    throw new InvalidOperationException($"Unexpected ApplicationId ({appIdInContext} != {rowCred.Application_Id})");
                }

                // Later privilege checks and dropdown filtering use the credential's real scope
                // rather than the query string.
                this.ApplicationId = (ApplicationId)rowCred.Application_Id;
                EnvironmentId = rowCred.Environment_Id;
            }

            // Runs only after edit-mode scope is known, so permissions are checked against the
            // stored application and environment.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId, environmentId: EnvironmentId);

            // The type comes from the deserialized instance when editing, otherwise from the Type
            // argument. With neither, the page throws.
            var type = instance?.GetType() ?? this.Type ?? throw new ArgumentNullException(nameof(this.Type));
            var credTypeName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;

            // For example, editing "Deploy" of a ServiceCredentials subtype gives "Edit Deploy
            // Service/Credentials", and creating a plain type gives "Create Secure Credentials".
            this.Title = $"{(rowCred == null ? "Create " : $"Edit {rowCred.Credential_Name} ")}{(type.IsAssignableTo(typeof(ServiceCredentials)) ? "Service/Credentials" : "Secure Credentials")}";

            var canSeePasswords = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewPasswords, applicationId: this.ApplicationId, environmentId: EnvironmentId);
            var canManageGlobal = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials);

            // Spaces are stripped from the type's display name, so "Foo Bar" yields the
            // placeholder "e.g. MyFooBar".
            var txtName = new AhTextInput
            {
                Placeholder = $"e.g. My{credTypeName.Replace(" ", "")}",
                Required = true,
                Value = rowCred?.Credential_Name,
                ServerValidate = CommonNameValidator.ValidateSecureResource
            };
            var chkAllowFunctionAccess = new AhCheckboxInput
            {
                Checked = rowCred?.AllowFunctionAccess_Indicator ?? false,
                LabelText = "Allow encrypted properties to be accessed in OtterScript using the $CredentialProperty() function"
            };

            var ddlApplications = new Select();
            // The empty value stands for global, and only users with unscoped manage rights get
            // it.
            if (canManageGlobal)
                ddlApplications.Items.Add(new Option("(global)", ""));
            // From a global context, the list holds every application the user may manage
            // credentials in. From an application context, it holds just that application,
            // preselected.
            if (appIdInContext.IsGlobal)
            {
                ddlApplications.Items.AddRange(ApplicationCache.GetApplications(false).Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: a.Application_Id)).Select(a => new Option(a.Application_Name, a.Application_Id.ToString())));
                ddlApplications.SelectedValue = rowCred?.Application_Id?.ToString();
            }
            else
            {
                ddlApplications.Items.Add(new Option(appIdInContext.Name, $"{appIdInContext.Id}", selected: true));
            }

            var ddlEnvironment = new Select();
            // "(any)" is offered only when the user can manage credentials for the application
            // without naming an environment.
            if (UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId))
                ddlEnvironment.Items.Add(new Option("(any)", string.Empty));
            ddlEnvironment.Items.AddRange(
                from e in DB.Environments_GetEnvironments()
                where UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId, environmentId: e.Environment_Id)
                select new Option(e.Environment_Name, e.Environment_Id.ToString())
            );
            // A null EnvironmentId formats as an empty string, which selects "(any)".
            ddlEnvironment.SelectedValue = EnvironmentId.ToString();

            var editor = CredentialsEditor.GetEditor(type);
            if (instance != null)
                editor.BindToInstance(instance);

            // Runs on postback, reusing the instance and editor captured above. A new instance of
            // the resolved type is created only when nothing was loaded.
            var btnPrimary = new PostBackButtonLink("Save Credential", () =>
            {
                var credential = instance ?? (SecureCredentials)Activator.CreateInstance(type);
                editor.WriteToInstance(credential);

                // The dropdown choice is honoured only from a global context or for users with
                // global rights. Otherwise the page's own application is forced.
                var applicationId = (appIdInContext.IsGlobal || canManageGlobal) ? (int?)AH.ParseInt(ddlApplications.SelectedValue) : this.ApplicationId.Id;
                var environmentId = (int?)AH.ParseInt(ddlEnvironment.SelectedValue);
                var credName = txtName.Value;

                // When the user can't view passwords in the target scope, null is passed instead
                // of the checkbox value.
                var canRestrict = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewPasswords, applicationId: applicationId, environmentId: environmentId);

                // CredentialId is null when creating and holds the loaded row's ID when editing.
                DB.Credentials_CreateOrUpdateCredential(credName, environmentId, applicationId, null, Persistence.SerializeToPersistedObjectXml(credential), canRestrict ? chkAllowFunctionAccess.Checked : null, CredentialId);

                // Only a local return address is followed, otherwise the modal just closes.
                if (WUtil.IsLocalUrl(ReturnUrl))
                {
                    this.Context.Response.Redirect(ReturnUrl);
                }
                else
                {
                    this.CloseModalWindow();
                }

            });

            // When editing, name and type move to the "Advanced" category, and renaming carries a
            // warning because scripts refer to credentials by name.
            this.MainContent.AddRange(
                editor.EditorControl,
                new SlimFormField("Credential name:", txtName) { Category = CredentialId != null ? "Advanced" : "General", HelpText = CredentialId != null ? "Credential names are used in OtterScript; be careful renaming." : default },
                new SlimFormField("Credential type:", credTypeName) { Category = CredentialId != null ? "Advanced" : "General" },
                new SlimFormField("Environment:", ddlEnvironment) { Category = "Advanced", HelpText = "Selecting an environment for this credential will restrict its use to the specified environment. If selected, an error will be generated at run time if the environment in context does not match the selected environment." },
                new SlimFormField("Application:", ddlApplications) { Category = "Advanced", Visible = canManageGlobal, HelpText = "Selecting an application for this credential will restrict its use to the specified application. If selected, an error will be generated at run time if the application in context does not match the selected application." },
                new SlimFormField("OtterScript usage:", chkAllowFunctionAccess) { Category = "Advanced", Visible = canSeePasswords, HelpText = "This option should generally remain unchecked. The primary use case for enabling this option is integrating with third-party tools that only accept credentials as text, or other scenarios where access to clear text access is necessary such as writing out environment-restricted values to configuration files. " }
            );

            // The "Secret Fields" tab appears only for an existing credential and a user allowed
            // to view passwords in its scope.
            if (instance != null && canSeePasswords)
            {
                // Hides the label and bottom border of the note row so the info block spans the
                // field.
                HeadContent.Add(
                    new StyleBlock(".slim-form-field.note { border-bottom: 0; } .slim-form-field.note .label { display:none } .slim-form-field.note .content { width: auto; } ")
                );

                this.MainContent.Add(new SlimFormField("Note:", new InfoBlock("This tab is visible to you because you have Credentials_ViewPasswords permissions.") { BlockType = InfoBlockType.Information, Solid = false }) { Category = "Secret Fields", Class = "slim-form-field note" });

                foreach (var prop in Persistence.GetPersistentProperties(instance.GetType(), false))
                {
                    // A property counts as secret when it is persisted encrypted, is a
                    // SecureString, or is edited in encrypted mode.
                    if ((prop.GetCustomAttribute<PersistentAttribute>()?.Encrypted ?? false) || prop.PropertyType == typeof(SecureString) || prop.GetCustomAttribute<FieldEditModeAttribute>()?.EditMode == FieldEditMode.Encrypted)
                    {
                        object secretValue = prop.GetValue(instance);

                        // Converts each kind of stored value to text: SecureString is unprotected,
                        // byte arrays are decoded as UTF-8 and anything else uses ToString. A null
                        // value becomes an empty string.
                        if (secretValue is SecureString ss)
                            secretValue = AH.Unprotect(ss);
                        else if (secretValue is byte[] bytes)
                            secretValue = UTF8Encoding.GetString(bytes);
                        else
                            secretValue = secretValue?.ToString() ?? String.Empty;

                        // Empty secrets are shown as a "not set" placeholder rather than a blank
                        // field.
                        if (string.IsNullOrEmpty(secretValue.ToString()))
                            secretValue = new I("not set");

                        var name = prop.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? prop.Name;
                        this.MainContent.Add(
                            new SlimFormField(name + ":", secretValue) { Category = "Secret Fields" }
                        );
                    }
                }
            }

            // The Test link is visible only for a loaded ServiceCredentials instance, so it never
            // appears when creating. It passes the current path and query as the return address.
            this.MainContent.Add(
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(VerifySecureCredentialsPage.BuildUrl(CredentialId ?? 0, Context.Request.Url.PathAndQuery), "Test...") { Solid = false, Color = ButtonColor.Blue, Visible = instance is ServiceCredentials }
                    ),
                    btnPrimary,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Does nothing. This page's privilege check is made in CreateChildControls once the
        /// credential's scope is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
