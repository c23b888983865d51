/*
 * Shows a modal form for creating or editing a secure resource. If an id is given, the stored
 * record is loaded and its configuration XML is deserialized into a typed instance. Otherwise the
 * resource type comes from the query string. The page builds name, description, application and
 * credential inputs plus a type-specific editor. Saving rechecks permissions, copies the editor's
 * values into the instance and persists it, then redirects to a local return URL or closes the
 * modal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensibility.SecureResources;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;

[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
[CanonicalUrl("/secure-resources/edit")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ViewCredentials)]
[PageTitle("Create Secure Resource")]
internal sealed class EditSecureResourcePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    [QueryStringArgument(IsOptional = true)]
    public int? SecureResourceId { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public BuildMaster.ApplicationId ApplicationId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }

    /// <summary>
    /// Exposes the page's application to the application-scoped security check. This relies on a
    /// conversion from ApplicationId to int?.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

    public static string BuildUrl(int secureResourceId) => BuildUrlBase<EditSecureResourcePage>(Arg("SecureResourceId", secureResourceId));

    /// <summary>
    /// Accepts only site-relative paths. For example, "/apps" passes, while "//x" and "/\x" fail
    /// because browsers can read them as host-relative. Any control character also makes the path
    /// fail.
    /// </summary>
    private static bool IsLocalPath(string url)
    {
        if (string.IsNullOrEmpty(url) || url[0] != '/')
            return false;
        if (url.Length > 1 && (url[1] == '/' || url[1] == '\\'))
            return false;
        return !url.Any(char.IsControl);
    }

    public static string BuildUrl(Type type, BuildMaster.ApplicationId applicationId, string returnUrl = null)
    {
        return BuildUrlBase<EditSecureResourcePage>(
            Arg("Type", type),
            Arg("ApplicationId", applicationId),
            Arg("ReturnUrl", returnUrl)
        );
    }

    protected override void CreateChildControls()
    {
        BuildMaster.Data.Tables.SecureResources secureResource = null;
        // If an id is given but no matching record exists, the modal closes and nothing is built.
        // When the record is found, its application replaces the query-string value, so credential
        // resolution and the credentials link use the stored application.
        if (this.SecureResourceId != null)
        {
            secureResource = DB.SecureResources_GetSecureResource(this.SecureResourceId);
            if (secureResource == null)
            {
                this.CloseModalWindow(true, null, null);
                return;
            }
            this.Title = "Edit " + secureResource.SecureResource_Name + " Secure Resource";
            this.ApplicationId = (ApplicationId)secureResource.Application_Id;
        }

        // A stored resource's own deserialized type takes precedence over the Type query argument.
        // With neither an instance nor a Type, the page closes.
        var instance = secureResource == null ? null : Persistence.DeserializeFromPersistedObjectXml<SecureResource>(secureResource.Configuration_Xml, true);
        var type = instance?.GetType() ?? this.Type;

        if (type == null)
        {
            this.CloseModalWindow(true, null, null);
            return;
        }

        // The display name also feeds the name placeholder with its spaces removed, so "Build
        // Server" gives "e.g. MyBuildServer".
        var typeName = type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;

        var txtName = new AhTextInput
        {
            Placeholder = "e.g. My" + typeName.Replace(" ", ""),
            Required = true,
            Value = secureResource?.SecureResource_Name,
            ServerValidate = CommonNameValidator.ValidateSecureResource
        };
        var txtDescription = new AhTextArea
        {
            Placeholder = "how to use the resource, how it might differ from others of same type, etc.",
            Value = secureResource?.SecureResource_Description,
            Rows = 4
        };

        var ddlApplications = new Select();
        // The empty-valued "(global)" option appears only for users who can manage credentials
        // without an application scope.
        if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, null, null, null, null))
            ddlApplications.Items.Add(new Option("(global)", ""));

        // Lists only applications where the user can manage credentials.
        ddlApplications.Items.AddRange(
            from a in BuildMaster.ApplicationCache.GetApplications()
            where WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: a.Application_Id)
            select new Option(a.Application_Name, a.Application_Id.ToString())
        );
        // Preselects the stored application when one exists, otherwise the page's application.
        ddlApplications.SelectedValue = ((secureResource == null ? null : secureResource.Application_Id) ?? (int?)this.ApplicationId)?.ToString();

        var resolutionContext = new Privobex.Extensibility.Credentials.CredentialResolutionContext((int?)this.ApplicationId, null);
        // Keeps non-legacy credentials whose instance type is assignable to at least one of the
        // resource type's compatible credential types. For a new resource, a default instance is
        // created through the parameterless constructor just to read that list.
        var ddlCredentials = new Select(
            from info in SDK.GetCredentials(resolutionContext)
            where info.LegacyResourceCredentialTypeName == null
            let instanceForGetCredentialTypes = instance ?? (SecureResource)Activator.CreateInstance(type)
            where (from t in instanceForGetCredentialTypes.CompatibleCredentials where t.IsAssignableFrom(info.InstanceType) select t).Any()
            select new Option(info.QualifiedName, info.QualifiedName));

        // The empty "(anonymous)" value is stored as null on save.
        ddlCredentials.Items.Insert(0, new Option("(anonymous)", ""));
        ddlCredentials.SelectedValue = secureResource?.Credential_Name;

        // The editor receives a callback rather than a value, so it reads whichever credential is
        // selected when it runs.
        var editor = SecureResourceEditor.GetEditor(type, () => ddlCredentials.SelectedValue);
        if (instance != null)
            editor.BindToInstance(instance);

        editor.EditorContext = new Privobex.Extensibility.Credentials.CredentialResolutionContext((int?)this.ApplicationId, null);

        var btnSave = new PostBackButtonLink(
            "Save Resource",
            () =>
            {
                // Users with unscoped manage rights choose the application from the dropdown.
                // Everyone else is pinned to the page's application.
                int? applicationId = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, null, null, null, null)
                    ? ddlApplications.SelectedValue.ParseInt()
                    : this.ApplicationId.Id;

                // Rechecks rights for the chosen application. If the check fails, the click
                // returns without saving or any message.
                if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: applicationId))
                    return;

                // Reusing the deserialized instance keeps any stored settings the editor does not
                // write. A new resource starts from a default instance.
                var res = instance ?? (SecureResource)Activator.CreateInstance(type);
                editor.WriteToInstance(res);

                // Passes the page's id, which is null when the resource is being created.
                DB.SecureResources_CreateOrUpdateSecureResource(
                    txtName.Value,
                    txtDescription.Value.NullIf(""),
                    applicationId,
                    BuildMaster.Data.Domains.SecureResourceTypeCode.FromType(res.GetType()),
                    res.SerializeToPersistedObjectXml(),
                    ddlCredentials.SelectedValue.NullIf(""),
                    this.SecureResourceId
                );

                // The return URL is followed only when it passes the local-path check. Otherwise
                // the modal just closes.
                if (IsLocalPath(this.ReturnUrl))
                    this.Context.Response.Redirect(this.ReturnUrl);
                else
                    this.CloseModalWindow(false, null, null);
            }
        );

        // The "create..." link passes a return URL that is either the given one or this page
        // again. For a new resource that is the same type and application, and for an existing one
        // it is the same id, so the user comes back here after creating a credential.
        this.MainContent.Add(
            new SlimFormField("Type:", typeName),
            new SlimFormField("Name:", txtName),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Use in application:", ddlApplications),
            editor.EditorControl,
            new SlimFormField(
                "Credentials:",
                new Div(ddlCredentials) { Style = "width: 80%; display: inline-block;" },
                " ",
                new A(SelectSecureCredentialsTypePage.BuildUrlForResource(this.ApplicationId, type, this.ReturnUrl ?? (!this.SecureResourceId.HasValue ? BuildUrl(type, this.ApplicationId, null) : BuildUrl(this.SecureResourceId.Value))), "create...")
            ),
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );
    }
}
