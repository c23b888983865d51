/*
 * Modal that takes a required user name and an optional password. On Test it queries each active
 * user directory in turn and adds one result line per directory to a list that stays hidden until
 * the first test. A typed password makes each directory validate the credentials; an empty one
 * only looks the user up.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;

/// <summary>
/// Tries a user name, and a password when one is typed, against each enabled user directory in order and tells what
/// each answered.
/// </summary>
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
[ModalPage]
[PageTitle("Test User Directories")]
[CanonicalUrl("/administration/security/test-user-directories")]
internal sealed class TestUserDirectoriesPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<TestUserDirectoriesPage>();

    protected override void CreateChildControls()
    {
        var txtUserName = new AhTextInput { Required = true };
        var txtPassword = new AhPasswordInput();
        // Hidden on first load so no empty list shows before a test.
        var ctlResults = new Ul { Visible = false };

        this.MainContent.Add(
            new SlimFormField("User name:", txtUserName),
            new SlimFormField("Password:", txtPassword),
            ctlResults,
            new ActionButtonContainer(
                new PostBackButtonLink("Test", () =>
                {
                    ctlResults.Visible = true;
                    // Null or empty password selects lookup only, so no directory is asked to
                    // check a password.
                    var checkPassword = !string.IsNullOrEmpty(txtPassword.PasswordValue);
                    foreach (var directory in WebSecurity.ActiveUserDirectories)
                    {
                        // The lookup-only path is asynchronous, but the handler is synchronous, so
                        // it blocks until the task finishes. The order of the lines follows the
                        // order of ActiveUserDirectories.
                        var user = checkPassword
                            ? directory.TryGetAndValidateUser(txtUserName.Value, txtPassword.PasswordValue)
                            : directory.TryGetUserAsync(txtUserName.Value).AsTask().GetAwaiter().GetResult();
                        var name = directory.GetDescription().ToString();
                        // A null user covers both an unknown name and a wrong password when a
                        // password was checked; the message cannot tell them apart. A found user
                        // is shown with its name and display name.
                        ctlResults.Controls.Add(new Li(user == null
                            ? $"{name}: {(checkPassword ? "user not found or password wrong" : "user not found")}"
                            : $"{name}: found {user.Name} ({user.DisplayName})"));
                    }
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
