/*
 * Renders a modal whose button turns username/password login on or off. It shows an information
 * box when the feature is off and a warning when it is on. The postback flips the flag, clears the
 * web security and configuration caches and closes the modal, without signing out or restarting.
 */
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage(MinimumHeight = 250)]
    [PageTitle("Toggle Username/Password Authentication")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [CanonicalUrl("/administration/security/toggle-username-password-authentication")]
    internal sealed class ToggleUserNamePasswordAuthenticationPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ToggleUserNamePasswordAuthenticationPage>();
        protected override void CreateChildControls()
        {
            // The label is picked from the flag's value when the page renders: "Disable" when the
            // feature is on, "Enable" when it is off.
            var btn = new PostBackButtonLink(BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled ? "Disable" : "Enable", 
                () =>
                {
                    BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled = !BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled;
                    // Both caches are cleared after the write so that cached security and
                    // configuration data do not keep the old setting.
                    WebSecurity.ClearCache();
                    BuildMasterConfig.InvalidateCache();
                    this.CloseModalWindow();
                });

            btn.Color = BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled ? ButtonColor.Red : ButtonColor.Green;
            btn.Solid = true;
            
            // Both boxes are always added, and their Visible settings make sure only the one
            // matching the current flag shows.
            this.MainContent.Add(
                new InfoBox(InfoBoxType.Information,
                    new P("Enabling Username/Password authentication allows users to login with their username and password.")
                ) { Visible = !BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled },
                new InfoBox(InfoBoxType.Warning,
                    new P("Disabling Username/Password authentication will prevent users from logging in with a username and password, and they will only be able to login with Integrated Windows Authentication or SAML.")
                ) { Visible = BuildMasterConfig.Web.UsernamePasswordAuthenticationEnabled },
                new ActionButtonContainer(btn, new CloseModalButtonLink()));
        }
    }
}
