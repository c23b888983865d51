/*
 * Shows a modal that switches the web application's active user directory to the one named by the
 * query string. It loads the target directory's record and builds a directory instance from it. It
 * stops early with an error and a close or back button in three cases: the instance cannot be
 * built, the license lacks the LDAP feature and the target is not the built-in directory, or the
 * target has no privileges assigned. Otherwise it renders a warning and a credential form. Its
 * postback handler checks the entered account against the new directory before writing the new
 * directory into the web configuration.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    [ModalPage]
    [CanonicalUrl("/administration/security/change-directory")]
    internal sealed class ChangeUserDirectoryPage : BuildMasterSimplePage
    {
        private const BuildMasterLicenseType FreeLicenseType = BuildMasterLicenseType.Free;
        /// <summary>
        /// Shown in the deserialization error so an administrator can still reset directories and
        /// the Admin account when a directory cannot be loaded.
        /// </summary>
        internal const string ResetCommand = "bmservice.exe resetadminpassword";

        /// <summary>
        /// Bound from the query string; this is the directory being switched to, while the
        /// directory in use is read from BuildMasterConfig.Web.UserDirectoryId.
        /// </summary>
        [QueryStringArgument]
        public int DirectoryId { get; set; }

        public static string BuildUrl(int directoryId)
        {
            // Sets the DirectoryId argument in the page URL, so BuildUrl(3) opens this modal for
            // the directory whose UserDirectory_Id is 3.
            return HttpArgumentProvider.BuildUrl<ChangeUserDirectoryPage>(Arg(nameof(DirectoryId), directoryId));
        }

        protected override void CreateChildControls()
        {
            // The target directory's record feeds the factory and the title, and the current
            // directory's record supplies the name shown in the warning text.
            var info = Data.DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == this.DirectoryId);
            var selectedInfo = Data.DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == BuildMasterConfig.Web.UserDirectoryId);

            UserDirectory directory;
            try
            {
                // Any exception from building the directory is caught below and turned into an
                // error message, so a directory that fails to load never breaks the page.
                directory = Factory.CreateUserDirectory(info);
            }
            catch (Exception ex)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ",
                        "User directories and the default Admin account can be reset by running: " + ResetCommand),
                        new P("The underlying error was: ", ex.Message)
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }


            // Express mode is decided by the license key's Ldap flag, not by the license type.
            bool free = !LicensingInformation.Current.LicenseKey.Ldap;
            this.Title = "Switch to " + info.UserDirectory_Name + " Directory";

            // Under an Express license only a BuiltInDirectory may become the active directory.
            if (free && !(directory is BuiltInDirectory))
            {
                this.MainContent.Add(
                    InfoBox.Error(new P("The Express (free) edition only supports using the built-in user directory.")),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // A directory with no privilege rows would leave no account able to manage security
            // after the switch, so the switch is refused and a link to assign privileges is
            // offered instead.
            if (!Data.DB.Security_GetPrivileges(this.DirectoryId, null).Any())
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("There are no privileges assigned for the specified user directory."),
                        new P(
                            "Go to the ",
                            new A(TasksPage.BuildUrl(this.DirectoryId), "assign privileges") { Target = "_top" },
                            " page to add some."
                        )
                    ),
                    new ActionButtonContainer(new ButtonLink(SelectUserDirectoryPage.BuildUrl(), "Back"))
                );
                return;
            }

            var txtUserName = new AhTextInput { Required = true };
            var txtPassword = new AhPasswordInput { Required = true };
            // Stays hidden until the postback handler finds bad credentials or a missing
            // privilege.
            var ctlErrorBox = new InfoBox(InfoBoxType.Error) { Visible = false };

            var ctlSwitchLink = new PostBackButtonLink(
                "Switch to " + info.UserDirectory_Name,
                () =>
                {
                    // Credentials are validated against the target directory, not the current one,
                    // because the user must be able to sign in there after the switch.
                    var user = directory.TryGetAndValidateUser(txtUserName.Value, txtPassword.PasswordValue);
                    if (user == null)
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(new LiteralHtml("Invalid credentials. The user name or password is incorrect."));
                        return;
                    }

                    var checker = TaskChecker.Create(this.DirectoryId);
                    // Requires a system-wide Admin_ManageSecurity grant (all scopes null) in the
                    // new directory's privileges; a value of zero or less means no grant, so the
                    // switch cannot lock out every administrator.
                    if (checker.FindPrivilege(user, new ScopedTask(BuildMasterSecuredTask.Admin_ManageSecurity, null, null, null)) <= 0)
                    {
                        ctlErrorBox.Visible = true;
                        ctlErrorBox.Controls.Add(new LiteralHtml($"User {user.Name} does not have permission to perform the the {BuildMasterSecuredTask.Admin_ManageSecurity} task.", true));
                        return;
                    }

                    // Order matters: the config is written first, then the modal is closed, the
                    // sign-in cookie is dropped and the cached directories are reloaded so the new
                    // directory takes effect on the next request.
                    BuildMasterConfig.Web.UserDirectoryId = this.DirectoryId;
                    // Integrated authentication is turned off on every switch, whatever directory
                    // is chosen.
                    BuildMasterConfig.Web.IntegratedAuthenticationEnabled = false;
                    this.CloseModalWindow(true);
                    Privobex.Web.Security.AhAuthentication.SignOut();
                    WebSecurity.ClearCache();
                }
            );

            // The user is warned that sign-in through the current directory stops working once the
            // switch is made.
            this.MainContent.Add(
                InfoBox.Warning(
                    new P("When you change user directories, you will no longer be able to sign in using the current directory (", selectedInfo.UserDirectory_Name, "). Provide credentials for an account in the new directory that has the " + BuildMasterSecuredTask.Admin_ManageSecurity.ToString() + " task to proceed."),
                    new P(
                        "To configure privileges for this directory, go to the ",
                        new A(TasksPage.BuildUrl(this.DirectoryId), "assign privileges") { Target = "_top" },
                        " page."
                    )
                ),
                new SlimFormField("User name:", txtUserName),
                new SlimFormField("Password:", txtPassword),
                ctlErrorBox,
                new ActionButtonContainer(ctlSwitchLink, new CloseModalButtonLink())
            );
        }
    }
}
