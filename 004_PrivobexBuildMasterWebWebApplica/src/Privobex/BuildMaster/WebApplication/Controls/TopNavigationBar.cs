/*
 * Builds the page-top navigation bar as a div of child controls when it is constructed. It holds
 * the logo link, a tab for the user's active application, and a list of section links whose
 * visibility depends on the current user. The administration link appears only to users who may
 * configure BuildMaster, and it gains a "!" badge when the notifications query returns any record.
 * Signed-in users see Notifications and Log Off, while anonymous users get a Log In link.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Microsoft.AspNetCore.Http;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Notifications;

namespace Privobex.BuildMaster.WebApplication.Controls
{
    internal sealed class TopNavigationBar : Div
    {
        /// <summary>
        /// Read from the user context once, when the bar is created, and handed to the application
        /// tab.
        /// </summary>
        private ApplicationId? ApplicationId { get; } = WebUserContext.ActiveApplicationId;

        /// <summary>
        /// The bar at the top of every page: the home link, the application search, the main
        /// sections and signing in or out.
        /// </summary>
        public TopNavigationBar(AhHttpContext context)
        {
            this.Classes.Add("top-navigation-bar");

            var admin = new A(AdministrationOverviewPage.BuildUrl(), "Administration");
            if (ShowAdminBadge())
                admin.Controls.Add(new Span("!") { Class = "badge" });

            // The Log In link passes the current path and query into the login page's URL.
            this.Controls.Add(
                new A(BuildMasterOverviewPage.BuildUrl(), "BuildMaster") { Class = "logo" },
                new HeaderApplicationTab(this.ApplicationId),
                new Ul(
                    new Li(new A(AllApplicationsPage.BuildUrl(), "Applications")),
                    new Li(admin) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster) },
                    new Li(new A(NotificationsOverviewPage.BuildUrl(), "Notifications")) { Visible = !WebUserContext.IsAnonymous },
                    WebUserContext.IsAnonymous
                        ? new Li(new A(LogInPage.BuildUrl(context.Request.Url.PathAndQuery), "Log In"))
                        : new Li(new A(LogOffPage.BuildUrl(), "Log Off"))
                )
            );
        }

        private static bool ShowAdminBadge()
        {
            // Permission is checked first, so the notifications query runs only for users who
            // could see the badge.
            return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)
                && DB.Notifications_GetNotifications(1, false).Count > 0;
        }
    }
}
