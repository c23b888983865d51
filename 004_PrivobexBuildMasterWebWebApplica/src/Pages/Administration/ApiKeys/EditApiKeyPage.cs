/*
 * Runs as a modal that loads an API key row by its optional id and deserializes the row's stored
 * configuration into an ApiKey. It binds the key's text, description, impersonated user and API
 * flags to inputs, then on Save writes them back in one database call. Without an id it starts
 * from a new ApiKey and a random key text. With an id whose row no longer exists it closes itself
 * and refreshes the parent. Only holders of the security-management task reach it.
 */
using System;
using System.Security.Cryptography;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    /// <summary>
    /// Modal that creates an API key (no id) or edits one: its text, description, the user it acts as and the APIs it
    /// may call.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/api-keys/edit")]
    [PageTitle("Edit API Key")]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class EditApiKeyPage : BuildMasterSimplePage
    {
        public static string BuildUrl(int? apiKeyId) => BuildUrl<EditApiKeyPage>(Arg("ApiKeyId", apiKeyId));

        [QueryStringArgument(IsOptional = true)]
        public int? ApiKeyId { get; set; }

        protected override void CreateChildControls()
        {
            var row = this.ApiKeyId == null ? null : DB.ApiKeys_GetApiKey(this.ApiKeyId.Value);
            // An id with no row means the key is gone; the return stops the page from building a
            // create form bound to that id.
            if (this.ApiKeyId != null && row == null)
            {
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            this.Title = row == null ? "Create API Key" : "Edit API Key";
            // A configuration that deserializes to null falls back to a new ApiKey, so the form
            // still has an object to bind and save.
            var key = row == null ? new ApiKey() : Persistence.DeserializeFromPersistedObjectXml<ApiKey>(row.ApiKey_Configuration, true) ?? new ApiKey();

            // A new key gets a random text; it can be replaced by one of the user's own.
            var txtKey = new AhTextInput { Required = true, Value = row?.ApiKey_Text ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() };
            // Looks the entered text up among all keys: it passes when no key has it or the match
            // is this key, so saving an unchanged key is accepted; on create ApiKeyId is null, so
            // any match fails.
            txtKey.ServerValidate = value =>
            {
                var other = DB.ApiKeys_GetApiKeyByName(value);
                return other == null || other.ApiKey_Id == this.ApiKeyId ? true : new ValidationResults(false, "Another API key has this text.");
            };
            var txtDescription = new AhTextInput { Value = row?.ApiKey_Description };
            var txtUser = new AhTextInput { Value = key.ImpersonateUser, Placeholder = "(the API key user)" };
            var chkNative = new AhCheckboxInput("Native API") { Checked = key.AllowNativeApi };
            var chkDeploy = new AhCheckboxInput("Release & Build Deployment API") { Checked = key.AllowReleaseAndPackageDeploymentApi };
            var chkApplications = new AhCheckboxInput("Application Management API") { Checked = key.AllowApplicationManagementApi };
            var chkVariables = new AhCheckboxInput("Variables API") { Checked = key.AllowVariablesManagementApi };
            var chkViewInfrastructure = new AhCheckboxInput("Infrastructure API (view)") { Checked = key.CanViewInfrastructure };
            var chkUpdateInfrastructure = new AhCheckboxInput("Infrastructure API (update)") { Checked = key.CanUpdateInfrastructure };
            var chkBadge = new AhCheckboxInput("CI Badge API") { Checked = key.AllowCIBadgeApi };

            this.MainContent.Add(
                new SlimFormField("Key:", txtKey),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Impersonate user:", txtUser),
                new SlimFormField("APIs:", chkNative, chkDeploy, chkApplications, chkVariables, chkViewInfrastructure, chkUpdateInfrastructure, chkBadge),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // IsValid covers the required key text and the uniqueness check above;
                        // when either fails nothing is saved and the modal stays open.
                        if (!this.IsValid)
                            return;

                        // Blank or whitespace-only input is trimmed to empty and stored as null,
                        // meaning no impersonated user.
                        key.ImpersonateUser = AH.NullIf(txtUser.Value?.Trim(), string.Empty);
                        key.AllowNativeApi = chkNative.Checked;
                        key.AllowReleaseAndPackageDeploymentApi = chkDeploy.Checked;
                        key.AllowApplicationManagementApi = chkApplications.Checked;
                        key.AllowVariablesManagementApi = chkVariables.Checked;
                        key.CanViewInfrastructure = chkViewInfrastructure.Checked;
                        key.CanUpdateInfrastructure = chkUpdateInfrastructure.Checked;
                        key.AllowCIBadgeApi = chkBadge.Checked;

                        // A null ApiKeyId creates a key, otherwise that key is updated. The text
                        // is trimmed and an empty description is stored as null. The configuration
                        // is serialized only after every flag above is assigned, so that order
                        // must hold.
                        DB.ApiKeys_CreateOrUpdateApiKey(this.ApiKeyId, txtKey.Value.Trim(), AH.NullIf(txtDescription.Value, string.Empty), key.SerializeToPersistedObjectXml());
                        // Refreshing the parent lets the key list show the created or changed key.
                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }
    }
}
