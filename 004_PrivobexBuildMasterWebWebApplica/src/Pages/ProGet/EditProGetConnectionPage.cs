/*
 * Builds a modal page that creates or edits a ProGet connection credential, plus a nested modal
 * page that deletes one. In edit mode the stored credential's XML configuration is deserialized to
 * fill in the form. The authentication-type dropdown decides which input group is shown and which
 * validators demand a value. The local nextCredentials function turns the current form state into
 * a credentials object, which URL validation uses to test the connection and the save handler
 * serializes and stores. Users allowed to view passwords also get a read-only tab listing the
 * existing credential's secret fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ProGet
{
    [PageTitle("Create ProGet Connection")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
    [CanonicalUrl("/proget/edit-connection")]
    [ModalPage]
    internal sealed class EditProGetConnectionPage : BuildMasterSimplePage
    {
        /// <summary>
        /// A null value puts the page in create mode, and a value puts it in edit mode for that
        /// credential.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? CredentialId { get; set; }

        public static string BuildUrl(int? credentialId = null) => BuildUrlBase<EditProGetConnectionPage>(Arg(nameof(EditProGetConnectionPage.CredentialId), credentialId));

        protected override void CreateChildControls()
        {
            // The permission is read once here and later gates the "Secret Fields" tab, together
            // with the page being in edit mode.
            bool showSecretsTab = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewPasswords);

            Credentials_Extended cred = null;
            ProGetServiceCredentials credentials = null;
            if (this.CredentialId != null)
            {
                // An unknown id throws instead of falling back to create mode. Only edit mode
                // overrides the title; otherwise the PageTitle attribute's create title stays.
                cred = DB.Credentials_GetCredential(this.CredentialId) ?? throw new ArgumentException($"(ID={this.CredentialId}) not found.");
                credentials = Persistence.DeserializeFromPersistedObjectXml<ProGetServiceCredentials>(cred.Configuration_Xml);
                this.Title = "Edit ProGet Connection";
            }

            var ddlAuthenticationType = new SimpleHtml.Select(
                new Option("API Key", "api"),
                new Option("User name & Password", "username"),
                new Option("None (anonymous)", "anon"));

            // A new credential defaults to "api". A stored APIKey, or a user name of exactly
            // "api", also selects "api". Otherwise any user name selects "username", and a
            // credential with neither selects "anon".
            if (credentials == null || credentials?.APIKey != null || credentials?.UserName == "api")
                ddlAuthenticationType.SelectedValue = "api";
            else if (credentials?.UserName != null)
                ddlAuthenticationType.SelectedValue = "username";
            else
                ddlAuthenticationType.SelectedValue = "anon";

            // The placeholder reads "unchanged" only when a key is stored. The validator requires
            // a value only while "api" is selected, so a hidden, empty key box never blocks a save
            // in another mode.
            var txtApiKey = new AhPasswordInput
            {
                Placeholder = string.IsNullOrWhiteSpace(credentials?.APIKey) ? "" : "unchanged",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue != "api" || !string.IsNullOrWhiteSpace(val) ? (ValidationResults)true : new ValidationResults(false, "Required"),
                PasswordValue = credentials?.APIKey
            };

            // Like the key box, this is required only while "username" is selected.
            var txtUsername = new AhTextInput
            {
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue != "username" || !string.IsNullOrWhiteSpace(val) ? (ValidationResults)true : new ValidationResults(false, "Required"),
                Value = credentials?.UserName
            };

            var txtPassword = new AhPasswordInput
            {
                Placeholder = string.IsNullOrWhiteSpace(credentials?.Password) ? "" : "Unchanged",
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => ddlAuthenticationType.SelectedValue != "username" || !string.IsNullOrWhiteSpace(val) ? (ValidationResults)true : new ValidationResults(false, "Required"),
                PasswordValue = credentials?.Password
            };

            var txtProGetBaseUrl = new AhTextInput
            {
                Required = true,
                Placeholder = "e.g. https://proget.mycorp.local/",
                Value = credentials?.ServiceUrl
            };

            // Reads the controls at call time, so it reflects the posted values. Only the fields
            // of the selected mode are copied, so switching to "anon" drops any stored key, user
            // name or password. An unexpected dropdown value throws.
            ProGetServiceCredentials nextCredentials()
            {
                return ddlAuthenticationType.SelectedValue switch
                {
                    "api" => new ProGetServiceCredentials { ServiceUrl = txtProGetBaseUrl.Value, APIKey = txtApiKey.PasswordValue },
                    "username" => new ProGetServiceCredentials { ServiceUrl = txtProGetBaseUrl.Value, UserName = txtUsername.Value, Password = txtPassword.PasswordValue },
                    "anon" => new ProGetServiceCredentials { ServiceUrl = txtProGetBaseUrl.Value },
                    _ => throw new ArgumentOutOfRangeException()
                };
            }

            txtProGetBaseUrl.ServerValidateAsync = async val =>
            {
                if (!Uri.TryCreate(val, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https") || uri.PathAndQuery != "/")
                    return new ValidationResults(false, "Invalid format; expected absolute url like https://proget.mycorp.local/");

                return await nextCredentials().ValidateConnectionAsync();
            };

            // Collects the names of other global credentials, meaning those with neither an
            // application nor an environment. The comparison ignores case. The credential being
            // edited is excluded, so keeping its own name is not a conflict.
            var credNames = DB.Credentials_GetCredentials()
                .Where(c => c.Credential_Id != this.CredentialId)
                .Where(c => c.Application_Id == null && c.Environment_Id == null)
                .Select(c => c.Credential_Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // When "ProGet" is free, the name stays optional and its placeholder "ProGet" becomes
            // the saved name if the box is left blank. When it is taken, the placeholder is empty
            // and a name is required.
            var hasCredName = credNames.Contains("ProGet");

            var txtCredentialName = new AhTextInput
            {
                Placeholder = !hasCredName ? "ProGet" : string.Empty,
                ServerValidate = val =>
                {
                    // The common name rules are checked before uniqueness. Because the set ignores
                    // case, "proget" conflicts with an existing "ProGet".
                    var nameResult = CommonNameValidator.ValidateCredential(val);
                    if (!nameResult)
                        return nameResult;

                    if (!credNames.Contains(val))
                        return true;

                    return new ValidationResults(false, "A connection with this name already exists");
                },
                Value = cred?.Credential_Name,
                Required = hasCredName
            };

            var ddlEnvironment = new SimpleHtml.Select();
            // The empty value stands for no environment restriction.
            ddlEnvironment.Items.Add(new Option("(allow in all environments)", string.Empty));
            ddlEnvironment.Items.AddRange(DB.Environments_GetEnvironments().Select(
                e => new Option(e.Environment_Name, e.Environment_Id.ToString())));
            // A credential without an environment has no id string, so the first option stays
            // shown.
            ddlEnvironment.SelectedValue = cred?.Environment_Id?.ToString();

            var ddlApplications = new SimpleHtml.Select();
            ddlApplications.Items.Add(new Option("(usable in all applications)", ""));
            // Only applications where the user may manage credentials are offered.
            ddlApplications.Items.AddRange(ApplicationCache.GetApplications(false)
                .Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, null, a.Application_Id, null, null))
                .Select(a => new Option(a.Application_Name, a.Application_Id.ToString())));
            ddlApplications.SelectedValue = cred?.Application_Id?.ToString();

            var chkAllowFunctionAccess = new AhCheckboxInput
            {
                Checked = cred?.AllowFunctionAccess_Indicator == true,
                LabelText = "Allow Password/ApiKey fields to be accessed in OtterScript using the $CredentialProperty() function"
            };

            var chkIsShared = new AhCheckboxInput("Shared credentials (create as global)") { Checked = cred?.Application_Id == null };

            // The API key field is shown only while the dropdown holds "api"; the user name and
            // password group follows the same pattern for "username".
            var hideApiKey = new Hideable(
                new SlimFormField("API key:", txtApiKey) { Category = "General" });
            hideApiKey.Add(Hideable.ShowIf(ddlAuthenticationType, "api"));

            var hideUserNamePassword = new Hideable(
                new Div(
                    new SlimFormField("User name:", txtUsername) { Category = "General" },
                    new SlimFormField("Password:", txtPassword) { Category = "General" }
                ));
            hideUserNamePassword.Add(Hideable.ShowIf(ddlAuthenticationType, "username"));

            // Categories group the fields into tabs. The name field moves to General when the
            // default name is taken, because it must be filled in.
            this.MainContent.Add(
                new SlimFormField("ProGet server URL:", txtProGetBaseUrl) { Category = "General" },
                new SlimFormField("Authentication type:", ddlAuthenticationType) { Category = "General" },
                hideApiKey,
                hideUserNamePassword,
                new SlimFormField("Credential name:", txtCredentialName) { Category = hasCredName ? "General" : "Advanced" },
                new SlimFormField("Restrict to environment:", ddlEnvironment) { Category = "Advanced" },
                new SlimFormField("Restrict to application:", ddlApplications) { Category = "Advanced" },
                new SlimFormField("Options:", new Div(chkAllowFunctionAccess)) { Category = "Advanced" }
            );

            // The tab needs both a stored credential and the view-passwords permission.
            if (credentials != null && showSecretsTab)
            {
                this.HeadContent.Add(new StyleBlock(".slim-form-field.note { border-bottom: 0; } .slim-form-field.note .label { display:none } .slim-form-field.note .content { width: auto; } "));

                this.MainContent.Add(new SlimFormField("Note:", new InfoBlock("This tab is visible to you because you have Credentials_ViewPasswords permissions.") { BlockType = InfoBlockType.Warning, Solid = false }) { Category = "Secret Fields", Class = "slim-form-field note" });

                foreach (var prop in Persistence.GetPersistentProperties(credentials.GetType()))
                {
                    // A property is listed if it is persisted encrypted, is a SecureString, or is
                    // edited as a password.
                    if ((prop.GetCustomAttribute<PersistentAttribute>()?.Encrypted == true || prop.PropertyType == typeof(SecureString))
                        || ((prop.GetCustomAttribute<FieldEditModeAttribute>()?.EditMode == FieldEditMode.Password)))
                    {
                        var val = prop.GetValue(credentials);
                        // Turns the raw value into displayable text. A SecureString is
                        // unprotected, a byte array is decoded as UTF-8, and anything else uses
                        // ToString, with null becoming empty.
                        object propValue = val switch
                        {
                            SecureString ss => AH.Unprotect(ss),
                            byte[] ba => PrivobexLib.UTF8Encoding.GetString(ba),
                            _ => val?.ToString() ?? string.Empty
                        };

                        // Empty values are shown as an italic "not set" instead of a blank cell.
                        if (string.IsNullOrEmpty(propValue.ToString()))
                            propValue = new I("not set");

                        // The property's DisplayName attribute is preferred, with the property
                        // name as the fallback.
                        string displayName = prop.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? prop.Name;

                        this.MainContent.Add(new SlimFormField(displayName + ":", propValue) { Category = "Secret Fields" });
                    }
                }
            }

            // The delete button is hidden in create mode. The 0 id in its URL is used only then,
            // so it is never reachable.
            this.MainContent.Add(new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(DeleteProGetConnectionPage.BuildUrl(cred?.Credential_Id ?? 0), "Delete...") { Visible = cred != null, Color = ButtonColor.Red, Solid = false }),
                new CloseModalButtonLink(),
                new PostBackButtonLink("Save Connection", () =>
                {
                    // A blank name falls back to the placeholder, which is "ProGet" only when that
                    // name is free. A null credentialId here makes the call create a new
                    // credential; otherwise it updates the existing one. The configuration comes
                    // from nextCredentials, so only the selected mode's secrets are stored.
                    DB.Credentials_CreateOrUpdateCredential(
                        credentialName: AH.CoalesceString(txtCredentialName.Value, txtCredentialName.Placeholder),
                        environmentId: AH.ParseInt(ddlEnvironment.SelectedValue),
                        applicationId: AH.ParseInt(ddlApplications.SelectedValue),
                        credentialType: null,
                        configurationXml: Persistence.SerializeToPersistedObjectXml(nextCredentials()),
                        allowFunctionAccess: chkAllowFunctionAccess.Checked,
                        credentialId: this.CredentialId
                    );

                    // The modal closes only after the save call returns; a throwing save leaves
                    // the dialog open.
                    this.CloseModalWindow();
                })
            ));
        }

        /// <summary>
        /// A confirmation dialog for deleting a connection. It needs the same manage-credentials
        /// permission as the edit page.
        /// </summary>
        [PageTitle("Delete ProGet Connection")]
        [SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
        [CanonicalUrl("/proget/delete-connection")]
        [ModalPage]
        internal sealed class DeleteProGetConnectionPage : BuildMasterSimplePage
        {
            /// <summary>
            /// Unlike the edit page, the id is required here.
            /// </summary>
            [QueryStringArgument]
            public int CredentialId { get; set; }

            public static string BuildUrl(int credentialId) => BuildUrlBase<DeleteProGetConnectionPage>(Arg(nameof(DeleteProGetConnectionPage.CredentialId), credentialId));

            protected override void CreateChildControls()
            {
                // A missing credential throws before any confirmation is shown.
                var cred = DB.Credentials_GetCredential(this.CredentialId) ?? throw new ArgumentException(nameof(CredentialId));

                this.MainContent.Add(
                    InfoBox.Error(
                        new P(new B("Are you sure you want to delete this connection?")),
                        new P("Deleting the \"" + cred.Credential_Name + "\" connection cannot be undone, and may cause build and deployment scripts to break."
                            + " However, you can create a new connection with the same name later.")
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink(),
                         new PostBackButtonLink("Delete Connection", () =>
                        {
                            // The deletion runs only on the confirming postback, and the modal
                            // closes afterwards.
                            DB.Credentials_DeleteCredential(this.CredentialId);
                            this.CloseModalWindow();
                        }) { Color = ButtonColor.Red }
                    )
                );

                // The base implementation runs after this page's content has been added.
                base.CreateChildControls();
            }
        }
    }
}
