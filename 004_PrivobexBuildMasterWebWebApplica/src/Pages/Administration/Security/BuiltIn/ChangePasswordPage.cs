/*
 * Serves a modal form that lets a signed-in user of the built-in user directory change their own
 * password. CreateChildControls stops early, showing an error box and a close button, for
 * anonymous visitors and for users the built-in directory does not know. Otherwise the save
 * button's postback handler first checks the current password, then checks that the two new
 * entries match. Only when both pass does it write the new password, clear the web security cache
 * and close the modal.
 */
using System.Linq;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.BuiltIn
{
    [ModalPage]
    [PageTitle("Change Password")]
    [CanonicalUrl("/administration/security/built-in/change-password")]
    internal sealed class ChangePasswordPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangePasswordPage>();

        protected override void CreateChildControls()
        {
            // Anonymous visitors have no user name to look up, so the page shows only an error and
            // a close button and builds no password fields.
            if (WebUserContext.IsAnonymous)
            {
                AhControls.Add(
                    this.MainContent,
                    InfoBox.Error("You are not currently logged in."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            // Looking the name up without a password only tests whether the account is in the
            // built-in directory. A null result means the account comes from another directory,
            // and this page does not set passwords there.
            var currentUser = BuiltInDirectory.GetUser(WebSecurity.UserInfo.Name);

            if (currentUser == null)
            {
                AhControls.Add(
                    this.MainContent,
                    InfoBox.Error("You can only change your password from BuildMaster when using the built in user directory."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                return;
            }

            var txtCurrentPassword = new AhPasswordInput
            {
                Required = true,
                ValueValidationMessage = "invalid current password"
            };
            var txtNewPassword = new AhPasswordInput
            {
                Required = true
            };
            var txtConfirmNewPassword = new AhPasswordInput
            {
                Required = true,
                ValueValidationMessage = "does not match"
            };
            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };
            var ctlSaveButton = new PostBackButtonLink
            (
                "Change Password",
                () =>
                {
                    // Passing the current password makes this lookup an authentication check: a
                    // null result means the name and password did not match, and nothing is
                    // changed. This check runs first, so a wrong current password is reported even
                    // when the two new entries also differ.
                    if (BuiltInDirectory.GetUser(WebSecurity.UserInfo.Name, AH.Unprotect(txtCurrentPassword.Password)) == null)
                    {
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new LiteralHtml("The current password is incorrect."));
                        return;
                    }

                    if (AH.Unprotect(txtNewPassword.Password) != AH.Unprotect(txtConfirmNewPassword.Password))
                    {
                        ctlError.Visible = true;
                        ctlError.Controls.Add(new LiteralHtml("New passwords do not match."));
                        return;
                    }

                    // Reached only when both checks pass. The cache is cleared right after the
                    // write and before the modal closes.
                    BuiltInDirectory.SetPassword(WebSecurity.UserInfo.Name, AH.Unprotect(txtNewPassword.Password), null);
                    WebSecurity.ClearCache();
                    CloseModalWindow(true);
                }
            );
            AhControls.Add(
                this.MainContent,
                ctlError,
                new SlimFormField("User:", WebSecurity.UserInfo.Name),
                new SlimFormField("Current password:", txtCurrentPassword),
                new SlimFormField("New password:", txtNewPassword),
                new SlimFormField("Confirm password:", txtConfirmNewPassword),
                new ActionButtonContainer(ctlSaveButton, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// The empty body adds no privilege requirement of its own, unlike the secured-task
        /// attribute on the other two pages. Access is limited instead by the anonymous and
        /// directory checks in CreateChildControls.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
