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

namespace Privobex.BuildMaster.WebApplication.Controls
{
    /// <summary>
    /// The application id is read from the user context once, when the bar is built.
    /// </summary>
    internal sealed class TopNavigationBar : Div
    {
        private ApplicationId? ApplicationId { get; } = WebUserContext.ActiveApplicationId;

        /// <summary>
        /// The badge shows only for users who can manage server configuration and only when at
        /// least one notification comes back.
        /// </summary>
        private static bool ShowAdminBadge()
        {
            return WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)
                && DB.Notifications_GetNotifications(1, false).Count > 0;
        }
    }
}
