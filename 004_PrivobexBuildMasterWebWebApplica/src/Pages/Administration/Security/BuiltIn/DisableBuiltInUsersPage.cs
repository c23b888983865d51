/*
 * Renders a modal page that turns off sign-on through the built-in user directory, but only after
 * proving that another directory can sign in an administrator. It stops early on a Free license or
 * when built-in is the only directory. Otherwise it shows a username and password form. The
 * postback handler tries the credentials against each active directory in turn until one accepts
 * them. It then makes sure the matched user can manage security, granting the "Administer" role if
 * needed, disables the built-in directory, clears the security cache, and signs that user in
 * before closing the modal.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn;

[ModalPage, SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity), PageTitle("Disable Built-in User Sign-On"), CanonicalUrl("/administration/security/disable-builtin-users")]
internal sealed class DisableBuiltInUsersPage : BuildMasterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DisableBuiltInUsersPage>();

    protected override void CreateChildControls()
    {
        // Both guards return before any form controls are created, so these cases show only a
        // warning with a close button.
        if (LicensingInformation.Current.LicenseKey.LicenseType == BuildMasterLicenseType.Free)
        {
            this.MainContent.Add(
                InfoBox.Warning(new P("BuildMaster Free does not support disabling Built-in User Sign-on."), new ActionButtonContainer(new CloseModalButtonLink()))
            );
            return;
        }
        else if (WebSecurity.UsingOnlyBuiltIn)
        {
            this.MainContent.Add(
                InfoBox.Warning(new P("You must first enable another user directory before disabling Built-in Sign-on."), new ActionButtonContainer(new CloseModalButtonLink()))
            );
            return;
        }

        var txtUserName = new AhTextInput
        {
            Required = true,
            Placeholder = "a username in one of the configured directories",

        };
        var txtPassword = new AhPasswordInput
        {
            Placeholder = "a password for one of the configured directories",
        };
        // Stays hidden until the postback handler finds a problem and fills it with a message.
        var ctlErrorBox = new InfoBox(InfoBoxType.Error)
        {
            Visible = false
        };

        // The steps run in this order so the built-in directory is disabled only once a user from
        // another directory is confirmed to hold the security task; otherwise the admin could be
        // locked out.
        var disableButton = new PostBackButtonLink("Disable Built-in User Sign-on", async () =>
        {
            IUserDirectoryUser? user = null;
            foreach (var directory in WebSecurity.ActiveUserDirectories)
            {
                // The assignment inside the condition keeps the first non-null match, and the loop
                // stops at the first directory that validates the credentials.
                if ((user = await directory.TryGetAndValidateUserAsync(txtUserName.Value, AH.Unprotect(txtPassword.Password))) != null)
                {
                    break;
                }
            }

            if (user == null)
            {
                ctlErrorBox.Visible = true;
                ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect."));
                return;
            }

            // If the user lacks the task, the role named "Administer" (matched case-insensitively)
            // is granted to them; if no such role exists, nothing is added.
            if (!new TaskChecker().CanPerformTask(user, BuildMasterSecuredTask.Admin_ManageSecurity))
            {
                var role = DB.Security_GetRoles(Array_Roles_Tid: null)
                    .FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                if (role != null)
                {
                    DB.Security_AddPrivilege(null, user.Name, "U", role.Role_Id, null, null, null, "G");
                }
            }

            // Checked again after the grant attempt; if the user still lacks the task, the page
            // shows an error and the built-in directory stays enabled.
            if (!new TaskChecker().CanPerformTask(user, BuildMasterSecuredTask.Admin_ManageSecurity))
            {
                ctlErrorBox.Visible = true;
                ctlErrorBox.Controls.Add(
                    new P($"User {user.Name} does not have permission to perform the {BuildMasterSecuredTask.Admin_ManageSecurity} task attribute, and the \"Administer\" task could not be automatically assigned."),
                    new P(["Before disabling Built-in User Sign-on, you'll need ", new A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, "."])
                );
                return;
            }

            DB.UserDirectories_SetEnabled(WebSecurity.BuiltInDirectoryId, false);
            // The cache is cleared so later security lookups see the disabled directory, and the
            // cookie is reissued so the session continues as the validated user.
            WebSecurity.ClearCache();
            AhAuthentication.SetAuthCookie(user.Name, persistCookie: false);

            // Closes the modal and directs the parent window to the user directory management
            // page.
            this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
        });

        this.MainContent.Add(
            InfoBox.Warning(
                new P("After disabling Built-in User Sign-on , users will no longer be able to sign in using the usernames/passwords configured in BuildMaster. ", "To make sure the switch works, log-in using a different username/password now."),
                new P(["Note that \"Administer\" privilege will automatically be applied to the account, but you can change it later on the ", new A(TasksPage.BuildUrl(), "assign privileges") { Target = "_top" }, " page."])
            ),
            ctlErrorBox,
            new SlimFormField("User name:", txtUserName),
            new SlimFormField("Password:", txtPassword),
            new ActionButtonContainer(disableButton, new CloseModalButtonLink())
        );
    }
}
