/*
 * Renders the page shown when a user directory fails to load, using the directory's Id and Name
 * from the query string. It tells an administrator how to reset the built-in directory from the
 * server console. It also offers an Ajax link that restarts the web process and redirects to the
 * root. The page is marked as needing no license and skipping integrated authentication, and its
 * privilege validator has an empty body, so it adds no privilege check of its own.
 */
using System;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Security;
using Privobex.Licensing;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Error;

[CanonicalUrl("/errors/directory")]
[LicenseNotRequired]
[SkipIntegratedAuthentication]
internal sealed class UserDirectoryErrorPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Id and Name are written as query arguments under the same names that the two properties
    /// below read back.
    /// </summary>
    public static string BuildUrl(int id, string name) => HttpArgumentProvider.BuildUrl<UserDirectoryErrorPage>(Arg("Id", id), Arg("Name", name));

    /// <summary>
    /// Both arguments are optional, so the page still renders when they are missing and
    /// interpolates empty values into the message.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? Id { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string Name { get; set; }

    protected override void CreateChildControls()
    {
        var content = this.MainContent;

        content.Add(
            new Banner("User Directory Error"),
            new ContentContainer(
                InfoBox.Error(
                    new P($"There was an error attempting to load the user directory '{this.Name}' (ID={this.Id}). This is likely ",
                    "a result of the PrivobexCore extension failing to load, or some other custom user directory load failure."
                    )
                ),

                new P(
                    $"If fixing the extension load error does not resolve the problem, a {PrivobexLib.ApplicationName} system administrator ",
                    $"can re-enable the built-in directory and Admin account by logging into the {PrivobexLib.ApplicationName} server (i.e. {Environment.MachineName}) ",
                    "and executing the following command:"
                ),
                new Element("code", $"({PrivobexLib.ApplicationName.ToLower()}-installation-directory)\\Service> .\\bmservice.exe resetadminpassword") { Class = "console" },
                new P(
                    $"Once the user directory is reset, the {PrivobexLib.ApplicationName} web application must be restarted ",
                    "which can be done by clicking here: ",
                    new A(Privobex.Web.Handlers.Ajax.GetUrl(RestartWeb), "Restart Web Application")
                ),
                new P($"It is also recommended that all users clear their cookies before attempting to visit {PrivobexLib.ApplicationName} again.")
            )
        );
    }

    /// <summary>
    /// Exposed as an Ajax endpoint; the restart link in the page is built from this method through
    /// Ajax.GetUrl.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    private static void RestartWeb(AhHttpContext c)
    {
        // The restart is requested before the redirect is written, so the redirect depends on the
        // current request finishing first.
        RestartMan.RestartProcess();

        c.Response.Redirect("/");

        //prevent response race from restarting before response
        //to reduce chance of unhandled error screen.
        System.Threading.Thread.Sleep(1000);
    }

    /// <summary>
    /// Left empty; the explicit interface implementation performs no check.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
