/*
 * Tells the user that a signed-in user name could not be loaded and offers two ways out. A
 * postback button discards the forms authentication cookie, signs out and returns to the site
 * root. A link restarts the web process through an Ajax method. The user name arrives as a query
 * argument built by BuildUrl and is only echoed in the message. The page also shows the server's
 * machine name and the console command for resetting the built-in directory and Admin account.
 */
using System;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Error;

[CanonicalUrl("/errors/user-not-found")]
[LicenseNotRequired]
internal sealed class UserNotFoundErrorPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(string userName) => HttpArgumentProvider.BuildUrl<UserNotFoundErrorPage>(
        Arg(nameof(UserName), userName)
    );

    [QueryStringArgument(IsOptional = true)]
    public string UserName { get; set; }

    protected override void CreateChildControls()
    {
        var logoutButton = new PostBackButtonLink("Clear Authentication Cookies", () =>
        {
            // A cookie with the forms cookie name and no value replaces the browser's existing
            // authentication cookie in the response, so the stale user name is not sent again.
            this.Context.Response.Cookies.Add(
                new AhHttpCookie(
                    AhAuthentication.FormsCookieName,
                    null
                )
            );

            AhAuthentication.SignOut();

            // Redirecting to the root makes the next request start without the cleared identity.
            this.Context.Response.Redirect("/");
        });

        this.MainContent.Add(
            new Banner("User Not Found"),
            new ContentContainer(
                InfoBox.Error(
                    new P("There was an error attempting to load the user '" + this.UserName + "'. ", "This can be caused by an invalid user name or if cookies are not cleared after switching directory providers."),
                    new ActionButtonContainer(
                        logoutButton
                    )
                ),
                new P(
                    "If the user exists and clearing cookies does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator ",
                    $"can re-enable the built-in directory and Admin account by logging into the {PrivobexLib.ApplicationName} server (i.e. {Environment.MachineName}) ",
                    "and executing the following command:"
                ),
                new Element("code", "(" + PrivobexLib.ApplicationName.ToLower() + "-installation-directory)\\Service> .\\BuildMaster.Service.exe resetadminpassword")
                {
                    Class = "console"
                },
                new P(
                    "Once the user directory is reset, the " + PrivobexLib.ApplicationName + " web application must be restarted ",
                    "which can be done by clicking here: ",
                    new A(Ajax.GetUrl(RestartWeb), "Restart Web Application")
                ),
                new P("It is also recommended that all users clear their cookies before attempting to visit " + PrivobexLib.ApplicationName + " again.")
            )
        );
    }

    /// <summary>
    /// Reached from the "Restart Web Application" link through Ajax.GetUrl; it is static and
    /// receives the request context as its parameter.
    /// </summary>
    [AjaxMethod]
    private static void RestartWeb(AhHttpContext c)
    {
        RestartMan.RestartProcess();
        // The redirect sends the browser back to the root once the restart has been requested.
        c.Response.Redirect("/");
        System.Threading.Thread.Sleep(1000);
    }

    /// <summary>
    /// No privilege check is made here, so a user whose account cannot be loaded can still reach
    /// the page.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
