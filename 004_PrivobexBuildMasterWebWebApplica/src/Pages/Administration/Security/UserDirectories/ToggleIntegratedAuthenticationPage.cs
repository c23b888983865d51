/*
 * Renders a modal that turns Windows integrated authentication on or off. On Linux it shows only
 * an error and a close button. When the feature is off, it reads the logon user the server
 * recorded for this request and checks that this user resolves to a directory user holding the
 * admin task. If the user is found but lacks that task, a postback grants the "Administer" role
 * first, so enabling does not lock out the administrator. The Enable/Disable postback flips the
 * config flag, signs the session out and restarts the process before closing the modal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage(MinimumHeight = 325)]
    [PageTitle("Toggle Integrated Authentication")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [CanonicalUrl("/administration/security/toggle-integrated-authentication")]
    internal sealed class ToggleIntegratedAuthenticationPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleIntegratedAuthenticationPage>();
        protected override void CreateChildControls()
        {
            // Checked first and returns early, so none of the logon checks or the toggle button
            // are built on Linux.
            if (OperatingSystem.IsLinux())
            {
                this.MainContent.Add(InfoBox.Error(new H2("Windows Server Hosting is Required"), new P("Windows Integrated Authentication allows users to log in to BuildMaster without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. Microsoft only supports this on Windows-based networks.")), new ActionButtonContainer(new CloseModalButtonLink()));
                return;
            }

            // The item may be absent; the null-conditional call then yields a null name rather
            // than throwing.
            string currentLogonUser = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();

            // The logon checks run only before enabling; when the feature is already on, only a
            // warning about disabling is shown.
            if(!BuildMasterConfig.Web.IntegratedAuthenticationEnabled)
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new H2("Microsoft is Discontinuing Windows Integrated Authentication"),
                        new P("Windows Integrated Authentication was a technology that allowed users to log in to BuildMaster without needing to enter a username or password by automatically \ntransmitting and verifying their workstation credentials through an Active Directory."),
                        new P("We do not recommend using this feature in new environments or architectures. See our,", PrivobexDocsLink.IntegratedWindowsAuthentication("Integrated Windows Authentication"), " documentation to learn more.")
                    )
                );
                IUserDirectoryUser parsedLogon = null;
                // Any exception while parsing is swallowed and leaves parsedLogon null, so it is
                // reported the same way as a user that was not found.
                try
                {
                    parsedLogon = WebSecurity.TryParseLogonUser(currentLogonUser);
                }
                catch (Exception) { }

                // A missing user only produces a warning; the Enable button is still added below.
                if(parsedLogon == null)
                {
                    this.MainContent.Add(InfoBox.Warning(new H2("User Not Found"),
                        new P("Your browser was able to successfully authenticate with the server as ", new B(currentLogonUser), ", but BuildMaster can't find a user with that name. If you've already connected a domain, then this ",
                        "most likely means that BuildMaster is unable to automatically determine which domain the alias ", new B(GetDomainAlias(currentLogonUser)), " is referring to. To work-around this, you can set ", PrivobexDocsLink.AdvancedLdap("NETBIOS alias mapping in your Active Directory configuration"), "."),
                        new P("You can still enable this feature, but you won't be able to login with Windows Integrated Authentication.")
                        )
                   );
                }
                else if (!new TaskChecker().CanPerformTask(parsedLogon, BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                {
                    this.MainContent.Add(
                        InfoBox.Warning(new H2("User Not an Administrator"),
                        new P("Your browser was able to successfully authenticate with the server as ", new B(currentLogonUser), ", and BuildMaster could user with that name. However, that user is not a BuildMaster administrator. This may caused you to get locked out."),
                        new ActionButtonContainer(new PostBackButtonLink(
                            "Add \"Administer\" Permission", 
                            () => 
                            {
                                // The role is matched by name ignoring case, so "administer" would
                                // also match.
                                var role = DB.Security_GetRoles().FirstOrDefault(r => string.Equals(r.Role_Name, "Administer", StringComparison.OrdinalIgnoreCase));
                                if (role == null)
                                {
                                    this.MainContent.Add(InfoBox.Error("The \"Administer\" task could not be found."));
                                    return;
                                }

                                // Adds a privilege that links the parsed user's name to the role
                                // found above.
                                DB.Security_AddPrivilege(null, parsedLogon.Name, "U", role.Role_Id, null, null, null, "G");

                                // Re-runs the same task check after the grant, to confirm the new
                                // privilege actually gives the admin task rather than assuming it
                                // does.
                                if (!new TaskChecker().CanPerformTask(parsedLogon, BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                                {
                                    this.MainContent.Add(InfoBox.Error("User cannot perform Admin_ConfigureBuildMaster despite having \"Administer\" task."));
                                    return;
                                }
                            }
                        ))
                    ));
                }
                else
                {
                    this.MainContent.Add(
                        InfoBox.Info(new P("Windows Integrated Authentication allows users to log in to BuildMaster without needing to enter a username or password by automatically transmitting and verifying their workstation credentials through an Active Directory. "),
                        new P("Your browser was able to successfully authenticate with the server as ", new B(currentLogonUser), ", and BuildMaster was able to verify that user is an administrator."))
                    );
                }
            }
            else
            {
                this.MainContent.Add(InfoBox.Warning(new P("Disabling Windows Integrated Authentication will require users to login to BuildMaster using Username/Password or SAML authentication.")));
            }

            // The label and the color below are read once, when the page renders, so they reflect
            // the flag's state before any click.
            var btn = new PostBackButtonLink(BuildMasterConfig.Web.IntegratedAuthenticationEnabled ? "Disable" : "Enable", 
                async () =>
                {
                    // Inverts the stored flag rather than setting a fixed value, so the click
                    // always moves the flag to the opposite of its current state.
                    BuildMasterConfig.Web.IntegratedAuthenticationEnabled = !BuildMasterConfig.Web.IntegratedAuthenticationEnabled;
                
                    // The current session is signed out before the process restart.
                    AhAuthentication.SignOut();

                    RestartMan.RestartProcess();
                    // The modal closes only after this one-second delay that follows the restart
                    // call.
                    await Task.Delay(1000);

                    // Closes the modal, passing the user directories page URL.
                    this.CloseModalWindow(ManageUserDirectoriesPage.BuildUrl());
                });

            btn.Color = BuildMasterConfig.Web.IntegratedAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green;
            btn.Solid = true;

            this.MainContent.Add(new ActionButtonContainer(btn, new CloseModalButtonLink()));
        }

        private static string GetDomainAlias(string logonUser)
        {
            if (string.IsNullOrEmpty(logonUser))
                return string.Empty;

            int slashLoc = logonUser.IndexOf('\\');
            // A name with no backslash (-1) or one that starts with a backslash (0) has no alias,
            // and an empty string is returned.
            if (slashLoc <= 0)
                return string.Empty;

            return logonUser.Substring(0, slashLoc);
        }
    }
}
