using Privobex.Licensing;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages
{
    /// <summary>
    /// Ends the session: removes the sign-in cookie and sends the browser to the log-in page.
    /// </summary>
    [LicenseNotRequired]
    [PageTitle("Log Off")]
    [CanonicalUrl("/log-off")]
    [AuthenticationNotRequired]
    internal sealed class LogOffPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<LogOffPage>();

        protected override void CreateChildControls()
        {
            AhAuthentication.SignOut();
            this.Context.Response.Redirect(LogInPage.BuildUrl(false));
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
